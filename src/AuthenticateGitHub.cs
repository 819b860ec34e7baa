using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Windows;

namespace DefinitionLibrary.UI
{
	/// <summary>
	/// Interaction logic for AuthenticateGitHub.xaml
	/// </summary>
	public partial class AuthenticateGitHub : Window
	{
		private AuthenticateGitHubViewModel viewModel;
		public IFileLogger Logger { get; }
		/// <summary>
		/// Reflects whether sign-in produced details the caller should persist; read it after the
		/// window has closed.
		/// </summary>
		public bool NeedsSaving { get { return viewModel.NeedsSaving; } }

		public AuthenticateGitHub(IAuthenticationContext authContext, List<IRemoteStorageLocation> locations, string label)
		{
			InitializeComponent();

			//need this for editing in designer to function properly
			new global::Microsoft.Xaml.Behaviors.DefaultTriggerAttribute(typeof(System.Windows.Trigger), typeof(global::Microsoft.Xaml.Behaviors.TriggerBase), null);

			// The view model sets the context's log callback in its constructor, so a later window
			// on the same context takes the callback over.
			viewModel = new AuthenticateGitHubViewModel(authContext, locations, label);

			//always set this last or no bindings will work
			this.DataContext = viewModel;

			this.Loaded += AuthenticateGitHub_Loaded;
		}

		private void AuthenticateGitHub_Loaded(object sender, RoutedEventArgs e)
		{
			AuthenticateGitHubViewModel viewModel = this.DataContext as AuthenticateGitHubViewModel;
			if (viewModel != null)
			{
				// Close is wired before Load starts, because Load may close the window itself once
				// sign-in succeeds.
				viewModel.Close += () => { this.Close(); };

				// Load is async void and returns at its first await; the window stays open while
				// sign-in runs.
				viewModel.Load();
			}
		}
	}
}
