/*
 * Backs one group of remote storage locations that share a single authentication context. Most
 * labels, button texts and visibilities are computed on each read from that context's state, from
 * showClientId (fixed in the constructor) and from isCollapsed (toggled by a command). Commands do
 * not change storage themselves: they raise an event for the host, or ask the user before calling
 * removeGroupCallback. The host calls back into AddNewConnections or RemoveConnection, which write
 * through rsm and then rebuild Locations from what rsm returns. Properties that depend on
 * authentication state are refreshed only when the code raises notifications for them.
 */
using DefinitionLibrary.Shared;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public class ConnectionGroupViewModel : BaseViewModel
    {
        /// <summary>
        /// Read by RemoveLocationEnabled and handed to the host by RemoveLocation; null means no
        /// row is selected.
        /// </summary>
        private IRemoteStorageLocation selectedLocation;
        private string locationLabel;
        /// <summary>
        /// When true, every Visibility property below reports Collapsed, whatever the other flags
        /// are.
        /// </summary>
        private bool isCollapsed;
        /// <summary>
        /// Set once in the constructor: false when the context's runtime type name contains
        /// "FileSystem", true otherwise.
        /// </summary>
        private bool showClientId;

        private IRemoteStorageManager rsm;
        private IAuthenticationContext authContext;
        /// <summary>
        /// Invoked with this group and its context only after the user answers Yes in RemoveGroup.
        /// </summary>
        private Action<ConnectionGroupViewModel, IAuthenticationContext> removeGroupCallback;

        /// <summary>
        /// These events are raised with ?. so a command with no subscriber does nothing.
        /// </summary>
        internal event EventHandler<AddNewUrlWindowArgs> OnAddNewLocation;
        internal event EventHandler<DiscoverLocationsWindowArgs> OnDiscoverLocations;
        internal event EventHandler<RemoveLocationWindowArgs> OnRemoveLocation;
        internal event EventHandler<AuthenticateWindowArgs> OnAuthenticate;

        public string GroupType => authContext.AuthenticationContextType;
        public string ClientId => authContext?.ClientId;
        /// <summary>
        /// Null for any context that does not implement IAuthenticationContextWithTenantId.
        /// </summary>
        public string TenantId => authContext is IAuthenticationContextWithTenantId withTenantId ? withTenantId.TenantId : null;
        public string DisplayClientIdLabel => authContext?.UsePat == true ? "Auth Method" : "Client ID";
        /// <summary>
        /// For a PAT context, the text is "PAT", then " (read-only)" when the token lacks write
        /// access, then " — " and the login when a login is known. Example: read-only with no login
        /// gives "PAT (read-only)". Otherwise it shows "(Default)" when the client ID matches the
        /// context's default, else the raw client ID.
        /// </summary>
        public string DisplayClientId
        {
            get
            {
                if (authContext?.UsePat == true)
                {
                    string login = authContext?.UserInfo?.Login;
                    return "PAT" + (authContext.PatHasWriteAccess ? "" : " (read-only)")
                         + (login != null ? " — " + login : "");
                }
                return (clientIdMatchesDefault) ? "(Default)" : authContext?.ClientId;
            }
        }
        public string Login => authContext?.UserInfo.Login;
        public ObservableCollection<IRemoteStorageLocation> Locations { get; set; } = new ObservableCollection<IRemoteStorageLocation>();

        public IRemoteStorageLocation SelectedLocation
        {
            get
            {
                return selectedLocation;
            }
            set
            {
                // The notification is raised only on a real change, but RemoveLocationEnabled
                // below is re-raised on every assignment.
                if (selectedLocation != value)
                {
                    selectedLocation = value;
                    OnPropertyChanged(nameof(SelectedLocation));
                }

                OnPropertyChanged(nameof(RemoveLocationEnabled));
            }
        }

        public bool RemoveLocationEnabled { get { return selectedLocation != null; } }

        public bool AddNewLocationEnabled
        {
            get
            {
                // File-system contexts may add locations at any time; every other context type
                // must be Authenticated first. With no context it is false.
                return authContext != null && (authContext.AuthenticationContextType.Eq(UIHelper.contextTypeFileSystem) || authContext.State == AuthState.Authenticated);
            }
        }

        public string LocationLabel
        {
            get
            {
                return locationLabel;
            }
            // Each assignment is written straight through to rsm for this context, even when the
            // value is unchanged; no change notification is raised here.
            set
            {
                locationLabel = value;
                rsm.SetLabel(authContext, locationLabel);
            }
        }

        public bool ClientIdEnabled => !clientIdMatchesDefault;

        /// <summary>
        /// False when there is no context or no client ID, so such a group shows the raw (null) ID
        /// rather than "(Default)".
        /// </summary>
        private bool clientIdMatchesDefault => authContext?.ClientId?.Eq(authContext?.DefaultClientId) ?? false;

        /// <summary>
        /// With no context it gives "Not authenticated"; otherwise UIHelper builds the text from
        /// the state and the login, if any.
        /// </summary>
        public string AuthenticationStatusText => (authContext != null) ? UIHelper.AuthenticationStatusText(authContext.State, authContext?.UserInfo?.Login) : "Not authenticated";
        public string AuthenticationButtonText => (authContext.State == AuthState.Authenticated) ? "Reset" : "Authenticate";

        public string CollapseExpandText => (isCollapsed) ? "Expand +" : "Collapse -";
        public string ResourceName => "Locations";

        public Visibility ClientIdVisibility => (showClientId && !isCollapsed) ? Visibility.Visible : Visibility.Collapsed;
        public Visibility NotClientIdVisibility => (!showClientId && !isCollapsed) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Shown only for groups that display a client ID, while expanded and not yet
        /// authenticated.
        /// </summary>
        public Visibility AuthenticateButtonVisibility => (showClientId && !isCollapsed && authContext.State != AuthState.Authenticated) ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Reset shows whenever authenticate is hidden in an expanded group, but only for groups
        /// that show a client ID.
        /// </summary>
        public Visibility ResetAuthButtonVisibility => (AuthenticateButtonVisibility != Visibility.Visible && showClientId && !isCollapsed) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility DiscoverVisibility => (authContext.HasDiscoverableLocations && !isCollapsed) ? Visibility.Visible : Visibility.Collapsed;

        public Visibility GeneralVisibility => (!isCollapsed) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Pluralised by count: 1 gives "1 location", while 0 or a null collection gives "0
        /// locations".
        /// </summary>
        public string LocationsSummaryText => $"{(Locations?.Count ?? 0)} location{((Locations?.Count ?? 0) == 1 ? "" : "s")}";

        public ICommand AuthenticateCommand { get; }
        public ICommand ResetAuthCommand { get; }
        public ICommand DiscoverCommand { get; }
        public ICommand AddNewLocationCommand { get; }
        public ICommand RemoveConnectionCommand { get; }
        public ICommand RemoveLocationCommand { get; }
        public ICommand CollapseExpandGroupCommand { get; }

        /// <summary>
        /// True only for the file-system context type.
        /// </summary>
        internal bool MultipleAllowed => authContext.AuthenticationContextType.Eq(UIHelper.contextTypeFileSystem);
        public bool IsAuthenticated => authContext.State == AuthState.Authenticated;
        /// <summary>
        /// The command fields are assigned before any notification is raised. Locations keeps its
        /// empty initial collection when rsm returns null for this context.
        /// </summary>
        public ConnectionGroupViewModel(IRemoteStorageManager rsm, IAuthenticationContext ac, Action<ConnectionGroupViewModel, IAuthenticationContext> removeGroupCallback, string locationLabel = null)
        {
            this.rsm = rsm;
            authContext = ac;
            this.removeGroupCallback = removeGroupCallback;
            this.locationLabel = locationLabel;

            AuthenticateCommand = new RelayCommand(Authenticate);
            ResetAuthCommand = new RelayCommand(ResetAuth);
            DiscoverCommand = new RelayCommand(DiscoverConnections);
            AddNewLocationCommand = new RelayCommand(AddNewConnection);
            RemoveConnectionCommand = new RelayCommand(RemoveGroup);
            RemoveLocationCommand = new RelayCommand(RemoveLocation);
            CollapseExpandGroupCommand = new RelayCommand(CollapseExpandGroup);

            string contextTypeName = ac.GetType().Name;

            // The type name is matched as a substring, so any context class whose name contains
            // "FileSystem" hides the client ID row.
            showClientId = !contextTypeName.Contains("FileSystem");

            List<IRemoteStorageLocation> locations = rsm.GetRemoteStorageLocations(ac);
            if (locations != null)
            {
                Locations = new ObservableCollection<IRemoteStorageLocation>(locations);
            }

            // These notifications refresh bindings that may already be attached to the initial
            // property values.
            OnPropertyChanged(nameof(LocationLabel));
            OnPropertyChanged(nameof(ClientIdVisibility));
            OnPropertyChanged(nameof(NotClientIdVisibility));
            OnPropertyChanged(nameof(DisplayClientIdLabel));
            OnPropertyChanged(nameof(DisplayClientId));
            OnPropertyChanged(nameof(DiscoverVisibility));
            OnPropertyChanged(nameof(RemoveLocationEnabled));
            OnPropertyChanged(nameof(AuthenticateButtonVisibility));
            OnPropertyChanged(nameof(ResetAuthButtonVisibility));
            OnPropertyChanged(nameof(AuthenticationStatusText));
        }

        /// <summary>
        /// Flips the collapsed state and refreshes the properties that depend on it.
        /// </summary>
        private void CollapseExpandGroup()
        {
            isCollapsed = !isCollapsed;
            OnPropertyChanged(nameof(GeneralVisibility));
            OnPropertyChanged(nameof(CollapseExpandText));
            OnPropertyChanged(nameof(DiscoverVisibility));
        }

        /// <summary>
        /// The event is raised synchronously, so the property notifications below run only after
        /// every handler returns and pick up whatever state the handler left.
        /// </summary>
        private void Authenticate()
        {
            //ResetAuth resets the AuthenticationInfo such that the authentication processes think that a fresh authentication attempt is being made.
            authContext.ResetAuth();
            // The host receives the current locations from rsm, not the Locations collection,
            // together with a null third argument.
            OnAuthenticate?.Invoke(this, new AuthenticateWindowArgs(authContext, rsm.GetRemoteStorageLocations(authContext), null));
            OnPropertyChanged(nameof(AuthenticateButtonVisibility));
            OnPropertyChanged(nameof(ResetAuthButtonVisibility));
            OnPropertyChanged(nameof(AuthenticationStatusText));
            OnPropertyChanged(nameof(AddNewLocationEnabled));
            OnPropertyChanged(nameof(AuthenticationButtonText));
        }

        /// <summary>
        /// Runs the same reset, event and refresh steps as Authenticate.
        /// </summary>
        private void ResetAuth()
        {
            authContext.ResetAuth();
            OnAuthenticate?.Invoke(this, new AuthenticateWindowArgs(authContext, rsm.GetRemoteStorageLocations(authContext), null));
            OnPropertyChanged(nameof(AuthenticateButtonVisibility));
            OnPropertyChanged(nameof(ResetAuthButtonVisibility));
            OnPropertyChanged(nameof(AuthenticationStatusText));
            OnPropertyChanged(nameof(AddNewLocationEnabled));
            OnPropertyChanged(nameof(AuthenticationButtonText));
        }

        /// <summary>
        /// Chooses a prompt text from the context's runtime type name. GitHub is checked before
        /// Graph; any other type keeps "URL" with no tooltip.
        /// </summary>
        private void DiscoverConnections()
        {
            string addNewUrlDescriptor = "URL";
            string toolTip = null;

            string contextTypeName = authContext.GetType().Name;

            if (contextTypeName.Contains("GitHub"))
            {
                addNewUrlDescriptor = "GitHub repository URL";
            }
            else if (contextTypeName.Contains("Graph"))
            {
                addNewUrlDescriptor = "URL";
                toolTip = "Shared folder (OneDrive) or document library (SharePoint)";
            }

            OnDiscoverLocations?.Invoke(this, new DiscoverLocationsWindowArgs(
                authContext,
                addNewUrlDescriptor,
                toolTip,
                Locations.Select(c => c.LocationId).ToList()
            ));
        }

        /// <summary>
        /// Same type-name dispatch as DiscoverConnections, with a longer Graph tooltip and a
        /// FileSystem case. The checks run in order and the first match wins.
        /// </summary>
        private void AddNewConnection()
        {
            string addNewUrlDescriptor = "URL";
            string toolTip = null;

            string contextTypeName = authContext.GetType().Name;

            if (contextTypeName.Contains("GitHub"))
            {
                addNewUrlDescriptor = "GitHub repository URL";
            }
            else if (contextTypeName.Contains("Graph"))
            {
                addNewUrlDescriptor = "URL";
                toolTip = "The URLs can either be SharePoint site URLs like https://__.sharepoint.com/sites/__/__ or OneDrive (business) share URLs like https://__-my.sharepoint.com/:f:/g/personal/__/__?e=__ or OneDrive (personal) share URLs like  https://onedrive.live.com/cid=__&id=__ or https://1drv.ms/f/s!__?e=__";
            }
            else if (contextTypeName.Contains("FileSystem"))
            {
                addNewUrlDescriptor = "local/network path";
            }

            OnAddNewLocation?.Invoke(this, new AddNewUrlWindowArgs(authContext, addNewUrlDescriptor, toolTip));
        }

        internal void AddNewConnections(params IRemoteStorageLocation[] newConnections)
        {
            // A null array returns without touching rsm or Locations.
            if (newConnections == null)
            {
                return;
            }

            rsm.Add(authContext, newConnections);

            // Locations is rebuilt from rsm rather than appended to, so it mirrors whatever rsm
            // stored, including its ordering and any duplicates it dropped. A new collection
            // instance replaces the old one, so Locations must be re-notified.
            Locations = new ObservableCollection<IRemoteStorageLocation>(rsm.GetRemoteStorageLocations(authContext));
            OnPropertyChanged(nameof(Locations));
            OnPropertyChanged(nameof(LocationsSummaryText));
        }

        private void RemoveGroup()
        {
            // Names the group by its label when one is set, otherwise by its client ID. Example:
            // label "Shared" gives "'Shared'".
            string descriptor = String.IsNullOrEmpty(locationLabel) ? "the group with Client ID of " + authContext.ClientId : "'" + locationLabel + "'";
            // Modal Yes/No box; any answer other than Yes leaves the group untouched.
            var result = System.Windows.MessageBox.Show($"This will remove all the connections in {descriptor} from the library.\n\nThis will not affect any logic but a (no connection) label will be displayed above any affected clusters or Hops components.\n\nAre you sure you want to proceed?", "Remove Definition", System.Windows.MessageBoxButton.YesNo);
            if (result == System.Windows.MessageBoxResult.Yes)
            {
                removeGroupCallback?.Invoke(this, authContext);
            }
        }

        /// <summary>
        /// Removes one location through rsm, then reloads the list. If rsm returns null, the old
        /// collection is kept, but both notifications are still raised.
        /// </summary>
        internal void RemoveConnection(IRemoteStorageLocation location)
        {
            rsm.RemoveLocation(authContext, new IRemoteStorageLocation[] { location });
            List<IRemoteStorageLocation> locations = rsm.GetRemoteStorageLocations(authContext);
            if (locations != null)
            {
                Locations = new ObservableCollection<IRemoteStorageLocation>(locations);
            }
            OnPropertyChanged(nameof(Locations));
            OnPropertyChanged(nameof(LocationsSummaryText));
        }

        /// <summary>
        /// Only hands the current selection, possibly null, to the host; storage changes happen in
        /// RemoveConnection.
        /// </summary>
        private void RemoveLocation()
        {
            OnRemoveLocation?.Invoke(this,
                new RemoveLocationWindowArgs
                {
                    Location = selectedLocation
                });
        }
    }
}
