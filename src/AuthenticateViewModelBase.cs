/*
 * Shared flow behind the authentication dialogs. The constructor routes the context's log callback
 * onto the UI thread and into the subclass handler updateLogOnUi. Load stops early when no Client
 * ID is saved. Otherwise it tries the saved token, requests and saves a new token if still not
 * authenticated, and then fetches connection info for each location. It closes the window unless a
 * saved-details message needs to be read. AuthenticationStatus turns the context's state into
 * display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DefinitionLibrary.Shared;
using Eto.Forms;

namespace DefinitionLibrary.UI
{
    public abstract class AuthenticateViewModelBase : BaseViewModelCloseWindows
    {
        public ICommand LoadWindowCommand { get; }

        protected IAuthenticationContext authContext;

        protected List<IRemoteStorageLocation> locations;

        /// <summary>
        /// Set by each derived constructor after this one runs; the callback below reads it only
        /// when a log line arrives.
        /// </summary>
        protected System.Action<string> updateLogOnUi;

        /// <summary>
        /// Becomes true when a new token is saved (or, in the GitHub variant, when a one-time code
        /// appears); windows expose it to their callers.
        /// </summary>
        public bool NeedsSaving { get; protected set; } = false;

        protected string label;

        public virtual string Title
        {
            get
            {
                if (!string.IsNullOrEmpty(label))
                {
                    return "Authenticate " + label;
                }
                else
                {
                    return "Authenticate";
                }
            }
        }

        public AuthenticateViewModelBase(IAuthenticationContext authContext, List<IRemoteStorageLocation> locations, string label)
        {
            this.authContext = authContext;
            this.locations = locations;
            this.label = label;
            LoadWindowCommand = new RelayCommand(Load);

            //set LogCallback on authContext
            //when called, it will want to call something on the UI thread, one of which is to update updateLogOnUi with the passed in log
            this.authContext.AuthLogCallback = new System.Action<string>((l) => 
            {

                // Load runs the context calls inside Task.Run, so log lines can arrive off the UI
                // thread; the update is marshalled before touching bound properties.
                Helper.RunOnUiThread(() => 
                {
                    updateLogOnUi(l);
                });
            });
        }

        /// <summary>
        /// Joins every stored log with the platform newline, e.g. logs "a" and "b" become "a" +
        /// newline + "b".
        /// </summary>
        public string AuthLog => String.Join(Environment.NewLine, authContext.AuthLogs.ToList());

        private Visibility okButtonVisibility = Visibility.Collapsed;
        public Visibility OKButtonVisibility
        {
            get
            {
                return okButtonVisibility;
            }
            set
            {
                if (okButtonVisibility != value)
                {
                    okButtonVisibility = value;
                    OnPropertyChanged("OKButtonVisibility");
                }
            }
        }

        /// <summary>
        /// Unlike the visibility properties, this setter notifies even when the value is unchanged.
        /// </summary>
        private string closeButtonExplanation;
        public string CloseButtonExplanation
        {
            get
            {
                return closeButtonExplanation;
            }
            set
            {
                closeButtonExplanation = value;
                OnPropertyChanged("CloseButtonExplanation");
            }
        }

        public string AuthenticationStatus
        {
            get
            {
                // Any state other than the four listed falls through to "Not Authenticated".
                return authContext.State == AuthState.Authenticated?"Authenticated":
                        authContext.State == AuthState.NotAuthenticated?"Not authenticated yet":
                            authContext.State == AuthState.Errored?"Errored":
                                authContext.State == AuthState.InProgress?"Authentication is in progress":
                                    "Not Authenticated";
            }
        }

        public async void Load()
        {
            // Without a Client ID no network call is made; the OK button and an explanation are
            // shown and the window stays open.
            if(string.IsNullOrEmpty(authContext.ClientId))
            {
                OKButtonVisibility = Visibility.Visible;
                CloseButtonExplanation = "There is no saved Client ID found.  Please go to Settings and enter a Client ID.";
                return;
            }

            // The saved-token attempt runs on a pool thread so the UI stays responsive while it
            // waits.
            await System.Threading.Tasks.Task.Run(async () =>
            {
                await authContext.GetPublicRepoInfoAndTrySavedAuthToken();
            });

            OnPropertyChanged("AuthenticationStatus");

            bool hasExplanationToDisplay = false;
            // A new token is requested only when the state is still NotAuthenticated; Errored or
            // InProgress skip this step.
            if(authContext.State == AuthState.NotAuthenticated)
            {
                OnPropertyChanged("AuthenticationStatus");

                bool savedResult = await System.Threading.Tasks.Task.Run(async () =>
                {
                    bool result = await authContext.GetAndSaveNewTokenToFile();
                    return result;
                });

                // OK is shown whether or not saving succeeded; the explanation and NeedsSaving are
                // set only on success.
                OKButtonVisibility = Visibility.Visible;
                if (savedResult == true)
                {
                    CloseButtonExplanation = "Details have been saved for automatic future authentication.";
                    NeedsSaving = true;
                    hasExplanationToDisplay = true;
                }
                OnPropertyChanged("AuthenticationStatus");
            }
 
            // The state is checked again, so a token obtained in the block above also reaches this
            // branch.
            if(authContext.State == AuthState.Authenticated)
            {
                //see if we can get connection info
                if(locations != null && locations.Any())
                {
                    List<Task> getConnInfoTasks = new List<Task>();
                    // Locations are queried one after another, each awaited before the next
                    // starts.
                    foreach (var location in locations)
                    {
                        await location.GetConnectionInfoForCurrentUser();
                    }

                    await Task.WhenAll(getConnInfoTasks);
                }

                //close if no details explainer needed
                if(hasExplanationToDisplay == false)
                {
                    Close?.Invoke();
                }
            }
        }


        protected override void CloseWindow()
        {
            Close?.Invoke();
        }
    }
}
