using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Windows;

namespace DefinitionLibrary.UI
{
	/// <summary>
	/// Interaction logic for AuthenticateMicrosoftGraph.xaml
	/// </summary>
	public partial class AuthenticateMicrosoftGraph : Window
	{
		private AuthenticateMicrosoftGraphViewModel viewModel;

		/// <summary>
		/// True after a new token was saved; the caller checks it to decide whether settings need
		/// writing.
		/// </summary>
		public bool NeedsSaving { get { return viewModel.NeedsSaving; } }

		public AuthenticateMicrosoftGraph(IAuthenticationContext authContext, List<IRemoteStorageLocation> locations, string label)
		{
			InitializeComponent();

			//need this for editing in designer to function properly
			new global::Microsoft.Xaml.Behaviors.DefaultTriggerAttribute(typeof(System.Windows.Trigger), typeof(global::Microsoft.Xaml.Behaviors.TriggerBase), null);

			// Building the view model replaces the context's AuthLogCallback with one bound to
			// this window.
			viewModel = new AuthenticateMicrosoftGraphViewModel(authContext, locations, label);

			//always set this last or no bindings will work
			this.DataContext = viewModel;

			this.Loaded += AuthenticateMicrosoftGraph_Loaded;
		}

		private void AuthenticateMicrosoftGraph_Loaded(object sender, RoutedEventArgs e)
		{
			AuthenticateMicrosoftGraphViewModel viewModel = this.DataContext as AuthenticateMicrosoftGraphViewModel;
			if (viewModel != null)
			{
				// Must happen before Load, which invokes Close on success with nothing to explain.
				viewModel.Close += () => { this.Close(); };

				viewModel.Load();
			}
		}
	}
}
