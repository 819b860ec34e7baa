/*
 * Shows the About dialog and then the maintainer-change dialog, as a host plug-in would, and
 * reports the pick with its login.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using DefinitionLibrary.UI;

namespace DefinitionLibrary.Example
{
    /// <summary>
    /// Opens two of the library's dialogs as a plug-in would: About, then the dialog that hands a
    /// definition over to another maintainer.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            // The application ends only through the explicit Shutdown call at the end, so closing
            // the About dialog does not end it before the second dialog opens.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            new About("Definition Library", "1.0.0",
                "Publish, import and update Grasshopper definitions in shared libraries.",
                "Definition Library team", "support@example.com",
                "Documentation:", "https://example.com/definition-library").ShowDialog();

            // Keys are display names and values are logins.
            var collaborators = new Dictionary<string, string>
            {
                { "Bob Smith", "bob" },
                { "Carol Jones", "carol" },
            };
            var changeOwner = new ChangeOwner("Facade panel", "Alice Brown", collaborators);
            if (changeOwner.ShowDialog() == true)
            {
                // The chosen name is used as a key into the same dictionary to show its login.
                MessageBox.Show("New maintainer: " + changeOwner.NewMaintainerName + " (" + collaborators[changeOwner.NewMaintainerName] + ")");
            }

            app.Shutdown();
        }
    }
}
