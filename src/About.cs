/*
 * About dialog. The constructor passes seven display strings into an AboutViewModel and wires the
 * Loaded handler. It sets the view model as DataContext last. Once the window loads, the view
 * model's Close action is pointed at the window so its close command can shut it. Hyperlink clicks
 * open the URL with the shell, and fall back to explorer.exe if that launch throws.
 */
using DefinitionLibrary.Shared;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// Same instance that becomes DataContext; the Loaded handler reads it back from
        /// DataContext rather than from this field.
        /// </summary>
        private AboutViewModel viewModel;
        public About(string name, 
            string version, 
            string description, 
            string authorName, 
            string authorContact, 
            string documentUrlExplanation, 
            string documentationUrl)
        {
            InitializeComponent();

            //need this for editing in designer to function properly
            new Microsoft.Xaml.Behaviors.DefaultTriggerAttribute(typeof(System.Windows.Trigger), typeof(Microsoft.Xaml.Behaviors.TriggerBase), null);

            viewModel = new AboutViewModel(name, version, description, authorName, authorContact, documentUrlExplanation, documentationUrl);
            // The handler reads DataContext, which is assigned at the end of this constructor,
            // before the window can load.
            this.Loaded += About_Loaded;

            //always set this last or no bindings will work
            this.DataContext = viewModel;
        }

        private void About_Loaded(object sender, RoutedEventArgs e)
        {
            // If DataContext is null or another type, Close is never wired and the close command
            // does nothing.
            AboutViewModel viewModel = DataContext as AboutViewModel;
            if(viewModel != null)
            {
                // CloseCommand in the base view model invokes Close, so this lambda is what
                // actually closes the window.
                viewModel.Close += () => 
                { 
                    this.Close(); 
                };
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            string url = e.Uri?.AbsoluteUri;
            // A null Uri gives a null url here, so the event returns unhandled.
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            bool handled = false;

            try
            {
                // UseShellExecute hands the URL to the shell, which opens it with the registered
                // handler for its scheme.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                    Verb = "open"
                };
                Process.Start(psi);

                handled = true;
            }
            catch
            {
                handled = false;
            }

            if (!handled)
            {
                try
                {
                    // Second attempt through explorer.exe; the URL is quoted so characters such as
                    // spaces stay in one argument.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"\"{url}\"",
                        CreateNoWindow = true
                    });
                    handled = true;
                }
                catch
                {
                    // ignore and leave handled as set above
                }
            }

            // Handled is set only when one of the two launches did not throw; otherwise the event
            // keeps routing.
            if (handled)
            {
                e.Handled = true;
            }
            // If not handled, let WPF continue with defaults (in case another behavior works).
        }
    }
}
