/*
 * GitHub variant of the authentication dialog. The base class drives the sign-in flow and forwards
 * each log line to updateLogOnUi on the UI thread. The handler set here refreshes AuthLog. When a
 * line mentions a one-time code and the context holds a token, it also reveals the copy button and
 * marks the result as needing saving. The copy command puts the token on the clipboard and swaps
 * the button for a confirmation label.
 */
using System;
using System.Windows;
using System.Windows.Input;
using DefinitionLibrary.Shared;
using Eto.Forms;

namespace DefinitionLibrary.UI
{
    public class AuthenticateGitHubViewModel : AuthenticateViewModelBase
    {
        public ICommand CopyCodeToClipboardCommand { get; }

        /// <summary>
        /// Example: label "work" gives "Authenticate with GitHub (work)"; a null or empty label
        /// gives the plain title.
        /// </summary>
        public override string Title
        {
            get
            {
                if (!string.IsNullOrEmpty(this.label))
                {
                    return "Authenticate with GitHub (" + label + ")";
                }
                else
                {
                    return "Authenticate with GitHub";
                }
            }
        }

        /// <summary>
        /// Same object as the base class's authContext; CopyCodeToClipboard reads the base field.
        /// </summary>
        private readonly IAuthenticationContext gitHubContext;

        public AuthenticateGitHubViewModel(IAuthenticationContext authContext, System.Collections.Generic.List<IRemoteStorageLocation> locations, string label)
        : base(authContext, locations, label)
        {
            gitHubContext = authContext;

            CopyCodeToClipboardCommand = new RelayCommand(CopyCodeToClipboard);

            // Assigned after the base constructor has installed AuthLogCallback; that callback
            // reads this field each time it fires, so later log lines reach this handler.
            updateLogOnUi = new System.Action<string>((l) =>
                {
                    //handler for this is checking if on UI thread, bringing over if not
                    if(l.Contains("one-time code") && !string.IsNullOrEmpty(authContext.OneTimeToken))
                    {
                        // The copy button appears only once a one-time code has been logged and a
                        // token is available.
                        ClipboardButtonVisibility = Visibility.Visible;
						// The owning window exposes this flag through its own NeedsSaving
						// property.
						NeedsSaving = true;
					}

                    // AuthLog is recomputed from every stored log on each read, so one
                    // notification refreshes the whole text.
                    OnPropertyChanged("AuthLog");
                });
        }

        /// <summary>
        /// Starts collapsed; only the log handler above makes it visible.
        /// </summary>
        private Visibility clipboardButtonVisibility = Visibility.Collapsed;
        public Visibility ClipboardButtonVisibility
        {
            get
            {
                return clipboardButtonVisibility;
            }
            set
            {
                // The equality guard avoids raising a notification when the value is unchanged.
                if(clipboardButtonVisibility != value)
                {
                    clipboardButtonVisibility = value;
                    OnPropertyChanged("ClipboardButtonVisibility");
                }
            }
        }

        private Visibility clipboardLabelVisibility = Visibility.Collapsed;
        public Visibility ClipboardLabelVisibility
        {
            get
            {
                return clipboardLabelVisibility;
            }
            set
            {
                if (clipboardLabelVisibility != value)
                {
                    clipboardLabelVisibility = value;
                    OnPropertyChanged("ClipboardLabelVisibility");
                }
            }
        }

        private void CopyCodeToClipboard()
        {
            try
            {
                // An empty token does nothing. Clipboard exceptions are swallowed, leaving both
                // visibilities as they were.
                if (!string.IsNullOrEmpty(authContext.OneTimeToken))
                {
                    System.Windows.Clipboard.SetText(authContext.OneTimeToken);
                    // Shows the confirmation and hides the button so the code is copied at most
                    // once per display.
                    ClipboardLabelVisibility = Visibility.Visible;
                    ClipboardButtonVisibility = Visibility.Collapsed;
                }
            }
            catch
            {

            }
        }
    }
}
