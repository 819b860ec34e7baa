/*
 * Dialog for choosing a new maintainer. It builds a ChangeOwnerViewModel from the name, the
 * current maintainer and a map of other collaborators. On load it wires the view model's
 * CloseAction to set DialogResult and close, then calls Load. After the dialog closes, the caller
 * reads NewMaintainerName.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Interaction logic for ChangeOwner.xaml
    /// </summary>
    public partial class ChangeOwner : Window
    {
        private ChangeOwnerViewModel viewModel;
        public ChangeOwner(string name, string currentMaintainer, Dictionary<string, string> otherCollaborators)
        {
            InitializeComponent();

            viewModel = new ChangeOwnerViewModel(name, currentMaintainer, otherCollaborators);

            //always set this last or no bindings will work
            this.DataContext = viewModel;

            this.Loaded += ChangeOwner_Loaded;
        }

        public void ChangeOwner_Loaded(object sender, RoutedEventArgs e)
        {
            ChangeOwnerViewModel viewModel = this.DataContext as ChangeOwnerViewModel;
            if (viewModel != null)
            {
                // The bool passed in becomes the dialog result: true from the set command when a
                // name is present, false from cancel.
                viewModel.CloseAction += (result) =>
                {
                    this.DialogResult = result;
                    this.Close();
                };

                viewModel.Load();
            }
        }

        /// <summary>
        /// Returns the typed or selected display name, not the login the view model looks up.
        /// </summary>
        public string NewMaintainerName
        {
            get
            {
                return viewModel.CurrentNewMaintainer;
            }
        }


        /// <summary>
        /// on key up, the combobox's trimmed text is set on the view model
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComboBox_KeyUp_Maintainer(object sender, KeyEventArgs e)
        {

            ComboBox cb = (ComboBox)sender;
            // The view model is found through the combo box's Tag; without it, typing changes
            // nothing.
            ChangeOwnerViewModel vm = cb.Tag as ChangeOwnerViewModel;
            if (vm != null)
            {
                string text = cb.Text;
                // Trimmed before lookup, so "  name  " matches the key "name"; the view model
                // compares the result against the collaborator keys.
                vm.CurrentNewMaintainer = text.Trim();
            }
            return;
        }

    }
}
