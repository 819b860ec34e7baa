/*
 * Hosts the add-context dialog; the constructor builds the view model and subscribes to its three
 * events before binding it. Authenticate requests open a GitHub or Graph sign-in window, chosen by
 * the context's runtime type name, placed against the host application window and shown modally.
 * Confirm and cancel set DialogResult and close, after which callers read CreatedContext and
 * LocationLabel straight from the view model.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.UI
{

    /// <summary>
    /// Interaction logic for AddAuthContextWindow.xaml
    /// </summary>
    public partial class AddAuthContextWindow : Window
    {
        public IAuthenticationContext CreatedContext => ((AddAuthContextViewModel)DataContext).NewContext;
        public string LocationLabel => ((AddAuthContextViewModel)DataContext).ConnectionLabel;
        private IntPtr rhinoAppWindowHandle;
        IFileLogger logger;
        public AddAuthContextWindow(bool showFileSystem, Func<string, string, string, string, IAuthenticationContext> authContextFactoryFn, List<AuthClientInfo> existingClientInfo, Dictionary<string, string> contextTypeByListValue, IntPtr rhinoAppWindowHandle, IFileLogger logger)
        {
            InitializeComponent();
            this.rhinoAppWindowHandle = rhinoAppWindowHandle;
            this.logger = logger;
            var viewModel = new AddAuthContextViewModel(showFileSystem, authContextFactoryFn, existingClientInfo, contextTypeByListValue,logger);
            viewModel.OnConfirm += OnConfirm;
            viewModel.OnCancel += OnCancel;
            viewModel.OnAuthenticate += OnAuthenticate;
            DataContext = viewModel;
        }

        private void OnAuthenticate(object sender, AuthenticateWindowArgs e)
        {
            Window window = null;

            var authContextTypeName = e.authContext.GetType().Name;
            // Matched on the runtime type name; a context whose name contains neither word opens
            // no window.
            if (authContextTypeName.Contains("GitHub"))
            {
                window = new AuthenticateGitHub(e.authContext, e.locations, e.label);
            }
            else if (authContextTypeName.Contains("Graph"))
            {
                window = new AuthenticateMicrosoftGraph(e.authContext, e.locations, e.label);
            }

            if (window != null)
            {
                // Places the dialog using the host window handle and this window's bounds before
                // showing it.
                UIHelper.Position(window, rhinoAppWindowHandle, Left, Top, Width, Height, logger);

                window.ShowDialog();
            }
        }

        private void ClientId_KeyUp(object sender, KeyEventArgs e)
        {
            // Sends the whole box text on each key release, so the view model's client ID and the
            // Authenticate button follow typing.
            TextBox textBox = (TextBox)sender;
            if (DataContext is AddAuthContextViewModel viewModel)
            {
                string newClientIdStr = textBox.Text;
                viewModel.ReviewCanAuthenticateCheck(newClientIdStr);
            }
        }


private void OnConfirm(IAuthenticationContext newContext)
        {
            DialogResult = true;
            Close();
        }

        private void OnCancel()
        {
            DialogResult = false;
            Close();
        }
    }
}
