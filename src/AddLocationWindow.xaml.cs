/*
 * Hosts AddLocationViewModel as its data context and turns the view model's confirm and cancel
 * events into a dialog result. On each key release the full address text goes to ReviewCanCheck,
 * which clears the previous check result. A confirmed dialog stores the checked location in
 * NewLocation, and a cancelled one sets it to null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using DefinitionLibrary.Shared;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Interaction logic for AddLocationWindow.xaml
    /// </summary>
    public partial class AddLocationWindow : Window
    {
        public IRemoteStorageLocation NewLocation { get; private set; }

        public AddLocationWindow(IAuthenticationContext authContext, Func<IAuthenticationContext, string, bool, IRemoteStorageLocation> locationFactoryFn, string uriDescriptor, string uriToolTip, IFileLogger logger)
        {
            InitializeComponent();
            var viewModel = new AddLocationViewModel(authContext, locationFactoryFn, uriDescriptor, uriToolTip, logger);
            viewModel.OnConfirm += OnConfirm;
            viewModel.OnCancel += OnCancel;
            DataContext = viewModel;
        }

        private void OnConfirm(IRemoteStorageLocation newStorageLocation)
        {
            DialogResult = true;
            // Callers read this after the dialog returns true; it holds the location produced by
            // the most recent check.
            NewLocation = newStorageLocation;
            Close();
        }

        private void OnCancel()
        {
            DialogResult = false;
            NewLocation = null;
            Close();
        }

        private void Url_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            if (DataContext is AddLocationViewModel viewModel)
            {
                string newUrl = textBox.Text;
                viewModel.ReviewCanCheck(newUrl);
            }
        }
    }
}
