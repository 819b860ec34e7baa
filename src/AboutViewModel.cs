/*
 * Holds the fixed text of the About dialog and exposes it through read-only properties for
 * binding. Values are set once in the constructor and never change, so no change notifications are
 * raised for them. Closing runs through the Close action that the owning window assigns after it
 * loads.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Eto.Forms;

namespace DefinitionLibrary.UI
{
    public class AboutViewModel : BaseViewModelCloseWindows
    {
        #region Fields
        private readonly ICommand OpenDocumentUrlCommand;

        private readonly string name;
        private readonly string version;
        private readonly string description;
        private readonly string authorName;
        private readonly string authorContact;
        private readonly string documentUrlExplanation;
        private readonly string documentationUrl;

        /// <summary>
        /// Expression-bodied getters over readonly fields; bindings read them once, since nothing
        /// ever raises PropertyChanged for these names.
        /// </summary>
        public string Name => name;
        public string Version => version;
        public string Description => description;
        public string AuthorName => authorName;
        public string AuthorContact => authorContact;
        public string DocumentUrlExplanation => documentUrlExplanation;
        public string DocumentationUrl => documentationUrl;
        #endregion
        public AboutViewModel(string name, string version, string description, string authorName, string authorContact, string documentUrlExplanation, string documentationUrl)
        {
            // Wraps OpenDocumentUrl, which passes DocumentationUrl straight to Process.Start.
            OpenDocumentUrlCommand = new RelayCommand(OpenDocumentUrl);

            this.name = name;
            this.version = version;
            this.description = description;
            this.authorName = authorName;
            this.authorContact = authorContact;
            this.documentUrlExplanation = documentUrlExplanation;
            this.documentationUrl = documentationUrl;

        }

        void OpenDocumentUrl()
        {
            Process.Start(DocumentationUrl);
        }

        /// <summary>
        /// Close is null until the window's Loaded handler subscribes, so closing before load does
        /// nothing.
        /// </summary>
        protected override void CloseWindow()
        {
            Close?.Invoke();
        }
    }
}
