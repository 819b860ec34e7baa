/*
 * WPF dialog around DiscoverLocationsViewModel. The constructor builds the view model, subscribes
 * to its confirm and cancel events and makes it the DataContext. Discovery is started once the
 * window has loaded. Confirm or cancel sets DialogResult and NewLocations and then closes the
 * window, and Ctrl+C in the list copies URLs.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Interaction logic for DiscoverLocationsWindow.xaml
    /// </summary>
    public partial class DiscoverLocationsWindow : Window
    {
        /// <summary>
        /// Set to the confirmed locations, or null after cancel; read by the caller once the dialog
        /// has closed.
        /// </summary>
        public List<IRemoteStorageLocation> NewLocations { get; private set; }

        public DiscoverLocationsWindow(IAuthenticationContext authContext, Func<IAuthenticationContext, string, bool, IRemoteStorageLocation> locationFactoryFn,
            string uriDescriptor, string uriToolTip, Func<List<string>> getCurrentUrlsFn, IFileLogger logger)
        {
            InitializeComponent();

            DiscoverLocationsViewModel  context = new DiscoverLocationsViewModel(authContext, locationFactoryFn, uriDescriptor, uriToolTip, getCurrentUrlsFn, logger);

            context.OnConfirm += OnConfirm;
            context.OnCancel += OnCancel;

            this.DataContext = context;

            // Discovery waits for Loaded so it starts after the window's bindings exist.
            this.Loaded += OnLoaded;
        }

        public async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Only runs when the DataContext is still the discovery view model.
            if (this.DataContext is DiscoverLocationsViewModel context)
            {
                await context.Load();
            }
        }

        private void OnConfirm(List<IRemoteStorageLocation> newStorageLocations)
        {
            // Sets the result and the output list before closing, so both are in place when the
            // caller resumes.
            DialogResult = true;
            NewLocations = newStorageLocations;
            Close();
        }

        private void OnCancel()
        {
            DialogResult = false;
            NewLocations = null;
            Close();
        }

        /// <summary>
        /// On Ctrl+C, copies the URL of every selected discovered item to the clipboard, one per
        /// line. The key is marked handled only when at least one URL was copied.
        /// </summary>
        private void SelectedLocations_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ListView listView = sender as ListView;

                // With nothing selected but rows present, the first row is selected so that
                // something is copied.
                if ((listView?.SelectedItems == null || listView.SelectedItems.Count == 0) && listView.Items.Count > 0)
                {
                    listView.SelectedIndex = 0;
                }

                List<string> selectedUrls = new List<string>();

                foreach (var item in listView.SelectedItems)
                {
                    if (item is Shared.IDiscoveredLocation discoveredItem)
                    {
                        selectedUrls.Add(discoveredItem.Url);
                    }
                }

                if (selectedUrls.Any())
                {
                    Clipboard.SetText(String.Join(Environment.NewLine, selectedUrls));
                    e.Handled = true;
                }
            }
        }
    }
}
