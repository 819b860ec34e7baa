using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Windows;

namespace DefinitionLibrary.UI
{
	/// <summary>
	/// Interaction logic for Authenticate2.xaml
	/// </summary>
	public partial class Authenticate2 : Window
	{
		private AuthenticateViewModel2 viewModel;
		public IFileLogger Logger { get; }
		/// <summary>
		/// Reflects whether sign-in produced details the caller should persist; read it after the
		/// window has closed.
		/// </summary>
		public bool NeedsSaving { get { return viewModel.NeedsSaving; } }

		public Authenticate2(IAuthenticationContext authContext, List<IRemoteStorageLocation> locations, string label)
		{
			InitializeComponent();

			//need this for editing in designer to function properly
			new global::Microsoft.Xaml.Behaviors.DefaultTriggerAttribute(typeof(System.Windows.Trigger), typeof(global::Microsoft.Xaml.Behaviors.TriggerBase), null);

			// The view model sets the context's log callback in its constructor, so a later window
			// on the same context takes the callback over.
			viewModel = new AuthenticateViewModel2(authContext, locations, label);

			//always set this last or no bindings will work
			this.DataContext = viewModel;

			this.Loaded += Connections_Loaded;
		}

		private void Connections_Loaded(object sender, RoutedEventArgs e)
		{
			AuthenticateViewModel2 viewModel = this.DataContext as AuthenticateViewModel2;
			if (viewModel != null)
			{
				// Close is wired before Load starts, because Load may close the window itself once
				// sign-in succeeds.
				viewModel.Close = viewModel.Close + new Action(() => { this.Close(); });

				// Load is async void and returns at its first await; the window stays open while
				// sign-in runs.
				viewModel.Load();
			}
		}
	}
}
