/*
 * Drives the dialog for adding an authentication context: the user picks a context type and, for
 * GitHub, an auth method, and the view model works out which rows and buttons show and whether
 * Authenticate, Verify and Confirm are enabled. Many properties have computed getters or private
 * setters that raise nothing on their own, so each setter that changes shared state raises change
 * events by name for every value that depends on it. The Graph and OAuth path builds a context
 * through the injected factory and hands it to the window through OnAuthenticate. The PAT path
 * builds and verifies its context inline, and the file-system path builds its context only at
 * Confirm. Changing the auth method or the Default/Custom choice discards a context that is
 * already signed in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using DefinitionLibrary.Shared;
using Eto.Forms;

namespace DefinitionLibrary.UI
{
    public class AddAuthContextViewModel : BaseViewModel
    {
        /// <summary>
        /// Called with a key from contextTypeByListValue, a client ID, a tenant ID and a fourth
        /// string that every call here passes as null; the returned context becomes NewContext.
        /// </summary>
        private Func<string, string, string, string, IAuthenticationContext> authContextFactoryFn;
        private string selectedType;
        /// <summary>
        /// Null until the user picks a method in the dropdown, and set back to null whenever the
        /// context type changes, so IsOAuthMode and UsePatMode are both false at that point.
        /// </summary>
        private string? selectedAuthMethod;

        /// <summary>Display labels shown to the user for the available authentication methods.</summary>
        public static readonly string AuthMethodOAuth = "OAuth (Device Flow)";
        public static readonly string AuthMethodPat = "Personal Access Token (PAT)";

        /// <summary>
        /// Returns true only when the user explicitly selected "OAuth (Device Flow)" in the dropdown.
        /// Used by visibility and button-state logic that must not react to the initial null or PAT selection.
        /// </summary>
        private bool IsOAuthMode => selectedAuthMethod == AuthMethodOAuth;

        /// <summary>
        /// Returns true when the user has explicitly selected "PAT" in the auth-method dropdown.
        /// </summary>
        private bool UsePatMode => selectedAuthMethod == AuthMethodPat;
        private string patVerificationStatus;

        private bool isDefaultEnabled;

        private string connectionLabel;

        private string clientId;
        private string tenantId;
        private List<AuthClientInfo> existingClientInfo;
        /// <summary>
        /// Maps the display strings in ContextTypes to the type key the factory expects; Confirm
        /// and VerifyPat index it directly, while Authenticate checks for the key first.
        /// </summary>
        private readonly Dictionary<string, string> contextTypeByListValue;
        private bool isDefaultChecked;
        private bool isCustomChecked;
        private readonly IFileLogger logger;

        /// <summary>
        /// Starts with the Graph and GitHub entries; the constructor appends the file-system entry
        /// only when showFileSystem is true.
        /// </summary>
        public ObservableCollection<string> ContextTypes { get; } = new ObservableCollection<string> { UIHelper.contextTypeMicrosoftGraph, UIHelper.contextTypeGitHub };
        public ObservableCollection<string> AuthMethods { get; } = new ObservableCollection<string> { AuthMethodOAuth, AuthMethodPat };
        public IAuthenticationContext NewContext { get; private set; }

        /// <summary>
        /// These setters raise no change event, so every method that assigns them calls
        /// OnPropertyChanged with the name afterwards.
        /// </summary>
        public Visibility AuthMethodRowVisibility { get; private set; } = Visibility.Collapsed;
        public Visibility AuthenticateButtonVisibility { get; private set; } = Visibility.Collapsed;
        public Visibility PatRowVisibility { get; private set; } = Visibility.Collapsed;

        /// <summary>
        /// Raised to the hosting window: OnConfirm and OnCancel close it, and OnAuthenticate opens
        /// a modal sign-in dialog, so code after that invoke runs only once the dialog has closed.
        /// </summary>
        internal event Action<IAuthenticationContext> OnConfirm;
        internal event Action OnCancel;
        internal event EventHandler<AuthenticateWindowArgs> OnAuthenticate;

        public ICommand AuthenticateCommand { get; }
        public ICommand VerifyPatCommand { get; }
        public ICommand ConfirmCommand { get; }
        public ICommand CancelCommand { get; }

        public string SelectedType
        {
            get => selectedType;
            set
            {
                if (selectedType != value)
                {
                    selectedType = value;
                    // Reset auth method when context type changes so the dropdown requires a new explicit selection.
                    selectedAuthMethod = null;
                    IsDefaultEnabled = true;
                    // Both branches give the same result, so Default is preselected exactly when
                    // no client ID has been entered. Assigning through the property also flips
                    // IsCustomChecked and resets a signed-in context, but only when the checked
                    // value changes, because the auth-method field above is set directly and
                    // bypasses the SelectedAuthMethod setter's reset.
                    IsDefaultChecked = DefinitionLibrary.Shared.Extensions.Eq(selectedType, UIHelper.contextTypeGitHub) ? string.IsNullOrEmpty(clientId) : string.IsNullOrEmpty(clientId);
                    DefaultToolTip = DefinitionLibrary.Shared.Extensions.Eq(selectedType, UIHelper.contextTypeGitHub) ? "Default profile available for everyone to use but not suitable for repositories in most GitHub organizations" : "Default profile available for everyone to use";
                    AuthMethodRowVisibility = DefinitionLibrary.Shared.Extensions.Eq(selectedType, UIHelper.contextTypeGitHub) ? Visibility.Visible : Visibility.Collapsed;
                    TenantIdVisibility = DefinitionLibrary.Shared.Extensions.Eq(selectedType, UIHelper.contextTypeMicrosoftGraph) ? Visibility.Visible : Visibility.Collapsed;
                    // Runs after the type and method fields are updated because it reads both;
                    // with the method now null, a GitHub type hides the Authenticate button and
                    // the PAT row until a method is picked.
                    RefreshAuthMethodDependentVisibility();
                    OnPropertyChanged("AuthMethodRowVisibility");
                    OnPropertyChanged("SelectedAuthMethod");
                    OnPropertyChanged("TenantIdVisibility");
                    OnPropertyChanged("CanAuthenticate");
                    OnPropertyChanged("CanConfirm");
                    OnPropertyChanged("IsDefaultChecked");
                    OnPropertyChanged("IsCustomChecked");
                    OnPropertyChanged("DefaultStr");
                    OnPropertyChanged("CustomStr");
                    OnPropertyChanged("IsClientIdTenantIdEnabled");
                    OnPropertyChanged("DefaultToolTip");
                    
                }
            }
        }

        /// <summary>
        /// Fed from the client ID box on every key release; clearing the box clears ClientId.
        /// </summary>
        internal void ReviewCanAuthenticateCheck(string clientIdArg)
        {
            // Null box text is stored as empty so the string checks in CanAuthenticate treat it as
            // no client ID.
            ClientId = clientIdArg ?? string.Empty;
            OnPropertyChanged("CanAuthenticate");
            OnPropertyChanged("AuthenticationStatusText");
        }

        public string? SelectedAuthMethod
        {
            get => selectedAuthMethod;
            set
            {
                // Picking the same method again returns here, so it neither resets a signed-in
                // context nor raises events.
                if (selectedAuthMethod == value)
                {
                    return;
                }

                // Reset any pending authentication when the user changes auth method.
                if (NewContext != null && NewContext.State == AuthState.Authenticated)
                {
                    // Only an authenticated context is reset and dropped; a context in any other
                    // state stays in NewContext.
                    NewContext.ResetAuth();
                    NewContext = null;
                }

                selectedAuthMethod = value;

                RefreshAuthMethodDependentVisibility();

                OnPropertyChanged("SelectedAuthMethod");
                OnPropertyChanged("CanAuthenticate");
                OnPropertyChanged("CanConfirm");
                OnPropertyChanged("AuthenticationStatusText");
            }
        }

        /// <summary>
        /// Central place to (re)compute all UI elements whose visibility
        /// depends on the current context type and auth-method selection.
        /// </summary>
        private void RefreshAuthMethodDependentVisibility()
        {
            // Worked cases: GitHub with OAuth shows profile options and the Authenticate button;
            // GitHub with PAT hides profile options but shows the button and the PAT row; GitHub
            // with no method hides all three; Graph shows profile options and the button; file
            // system hides everything.
            bool isGitHub = DefinitionLibrary.Shared.Extensions.Eq(selectedType, UIHelper.contextTypeGitHub);
            bool hasAuthMethod = selectedAuthMethod != null;

            // Shared profile options (client ID, default profile checkbox) are only useful
            // when the OAuth device-flow is active, or when a non-GitHub context type is selected.
            ProfileOptionsVisibility = (IsOAuthMode && isGitHub) || (!isGitHub && !string.IsNullOrEmpty(selectedType) && !DefinitionLibrary.Shared.Extensions.Eq(selectedType, UIHelper.contextTypeFileSystem))
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The client ID row always follows the profile options row, and CanAuthenticate relies
            // on this for its non-PAT path.
            ClientIdVisibility = ProfileOptionsVisibility;

            // Authenticate button: for GitHub, only visible after the user explicitly selects an auth method.
            AuthenticateButtonVisibility = !string.IsNullOrEmpty(selectedType) && !DefinitionLibrary.Shared.Extensions.Eq(selectedType, UIHelper.contextTypeFileSystem) && (!isGitHub || hasAuthMethod)
                ? Visibility.Visible
                : Visibility.Collapsed;

            PatRowVisibility = UsePatMode ? Visibility.Visible : Visibility.Collapsed;

            OnPropertyChanged("ProfileOptionsVisibility");
            OnPropertyChanged("ClientIdVisibility");
            OnPropertyChanged("AuthenticateButtonVisibility");
            // AuthenticateButtonVisibleForOAuth is computed rather than stored, so its event has
            // to be raised here whenever the button visibility or the method changes.
            OnPropertyChanged("AuthenticateButtonVisibleForOAuth");
            OnPropertyChanged("PatRowVisibility");
            OnPropertyChanged("CanVerifyPat");
            OnPropertyChanged("CanConfirm");
        }

        /// <summary>
        /// Visible when the Authenticate button is visible and PAT mode is not selected.
        /// </summary>
        public Visibility AuthenticateButtonVisibleForOAuth =>
            AuthenticateButtonVisibility == Visibility.Visible && !UsePatMode
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// the PAT string entered by the user.
        /// </summary>
        private string patToken = string.Empty;
        public string PatToken
        {
            get => patToken;
            // Raises on every assignment without comparing values, which keeps the Verify button
            // state in step with the box.
            set { patToken = value; OnPropertyChanged("PatToken"); OnPropertyChanged("CanVerifyPat"); }
        }

        /// <summary>True when a non-empty PAT token exists and no successful authentication is in progress.</summary>
        public bool CanVerifyPat => !string.IsNullOrWhiteSpace(patToken) && (NewContext == null || NewContext.State != AuthState.Authenticated);

        public string PatVerificationStatus
        {
            get => patVerificationStatus;
            private set { patVerificationStatus = value; OnPropertyChanged("PatVerificationStatus"); }
        }
        /// <summary>
        /// The client and tenant boxes are editable only in Custom mode.
        /// </summary>
        public bool IsClientIdTenantIdEnabled => IsCustomChecked;

        public bool IsDefaultEnabled {
            get => isDefaultEnabled;
            set {
                isDefaultEnabled = value;
                OnPropertyChanged("IsDefaultEnabled");            }
        }

        /// <summary>
        /// Raises no change event; the value is read when Authenticate builds
        /// AuthenticateWindowArgs and by the window's LocationLabel.
        /// </summary>
        public string ConnectionLabel { get => connectionLabel; set => connectionLabel = value; }

        public string ClientId
        {
            get => clientId;
            set
            {
                if (clientId != value)
                {
                    clientId = value;
                    OnPropertyChanged("ClientId");
                    OnPropertyChanged("CanAuthenticate");
                }
            }
        }
     
        public string TenantId
        {
            get => tenantId;
            set
            {
                if (tenantId != value)
                {
                    tenantId = value;
                    OnPropertyChanged("TenantId");
                    OnPropertyChanged("CanAuthenticate");
                }
            }
        }

        public Visibility ClientIdVisibility { get; private set; }
        public Visibility TenantIdVisibility { get; private set; }
        public Visibility ProfileOptionsVisibility { get; private set; }
        /// <summary>
        /// File system can be confirmed without signing in because Confirm builds its context
        /// there; every other type needs NewContext to have reached Authenticated.
        /// </summary>
        public bool CanConfirm => DefinitionLibrary.Shared.Extensions.Eq(selectedType, UIHelper.contextTypeFileSystem) ||(NewContext != null && NewContext.State == AuthState.Authenticated);

        public bool CanAuthenticate
        {
            get
            {
                if (UsePatMode)
                {
                    // PAT mode ignores the client ID and the Default choice; it needs only GitHub
                    // and no context that is already authenticated.
                    return DefinitionLibrary.Shared.Extensions.Eq(selectedType, UIHelper.contextTypeGitHub) && (NewContext == null || NewContext.State != AuthState.Authenticated);
                }
                // Example: Graph with Default checked, an empty client ID and no context gives
                // true, because Graph makes the client ID row visible; GitHub with no method
                // chosen gives false, because that row is collapsed.
                return (!string.IsNullOrWhiteSpace(ClientId) || isDefaultChecked)
                        && (NewContext == null || (NewContext != null && NewContext.State != AuthState.Authenticated))
                        && ClientIdVisibility == Visibility.Visible;
            }
        }

        public string AuthenticationStatusText
        {
            get
            {
                if (NewContext != null)
                {
                    // Null while no context exists; otherwise UIHelper builds the wording from the
                    // context state and the signed-in login, if there is one.
                    return UIHelper.AuthenticationStatusText(NewContext.State, NewContext.UserInfo?.Login);
                }
                return null;
            }
        }

        public string DefaultStr
        {
            get
            {
                if (DefinitionLibrary.Shared.Extensions.Eq(SelectedType, UIHelper.contextTypeGitHub))
                {
                    return "Default (not suitable for organizations)";
                }
                return "Default";
            }
        }

        public string CustomStr => "Custom";

        public bool IsDefaultChecked
        {
            get { return isDefaultChecked; }
            set
            {
                // if about to reset state because of changed context type
                // reset the authcontext object
                if (isDefaultChecked != value && NewContext != null && NewContext.State == AuthState.Authenticated)
                {
                    NewContext.ResetAuth();
                    NewContext = null;
                }

                isDefaultChecked = value;
                // Keeps the two radio options mutually exclusive; a signed-in context was already
                // reset above, so the IsCustomChecked setter does not reset it again.
                IsCustomChecked = !value;

                // Switching to Default drops any typed client ID, so a later switch back to Custom
                // starts with none and CanAuthenticate is false until one is typed.
                if (isDefaultChecked && !string.IsNullOrEmpty(clientId))
                {
                    ClientId = null;
                }
                OnPropertyChanged("IsDefaultChecked");
                OnPropertyChanged("IsCustomChecked");
                OnPropertyChanged("IsClientIdTenantIdEnabled");
                OnPropertyChanged("CanAuthenticate");
                OnPropertyChanged("AuthenticationStatusText");
            }
        }

        public string DefaultToolTip { get; private set; }

        public bool IsCustomChecked
        {
            get { return isCustomChecked; }
            set
            {
                // if about to reset state because of changed context type
                // reset the authcontext object
                if (isCustomChecked != value && NewContext != null && NewContext.State == AuthState.Authenticated)
                {
                    NewContext.ResetAuth();
                    NewContext = null;
                }
                // Writes the Default field directly rather than through its property, which keeps
                // any existing client ID and stops the two setters from calling each other
                // endlessly.
                isDefaultChecked = !value;
                isCustomChecked = value;

                OnPropertyChanged("IsDefaultChecked");
                OnPropertyChanged("IsCustomChecked");
                OnPropertyChanged("IsClientIdTenantIdEnabled");
                OnPropertyChanged("CanAuthenticate");
                OnPropertyChanged("AuthenticationStatusText");
            }
        }

        /// <summary>
        /// Leaves the commands, the factory and the type map unset.
        /// </summary>
        public AddAuthContextViewModel() { }

        public AddAuthContextViewModel(bool showFileSystem, Func<string, string, string, string, IAuthenticationContext> authContextFactoryFn, List<AuthClientInfo> existingClientInfo, Dictionary<string, string> contextTypeByListValue, IFileLogger logger)
        {
            this.logger = logger;
            this.authContextFactoryFn = authContextFactoryFn;
            this.existingClientInfo = existingClientInfo;
            this.contextTypeByListValue = contextTypeByListValue;
            if (showFileSystem)
            {
                ContextTypes.Add(UIHelper.contextTypeFileSystem);
            }

            AuthenticateCommand = new RelayCommand(Authenticate);
            // Wrapped in a lambda so the command can start the asynchronous check; status and
            // button states update when it finishes.
            VerifyPatCommand = new RelayCommand(async () => await VerifyPat());
            ConfirmCommand = new RelayCommand(Confirm);
            CancelCommand = new RelayCommand(Cancel);
            ClientIdVisibility = Visibility.Collapsed;
            TenantIdVisibility = Visibility.Collapsed;
            ProfileOptionsVisibility = Visibility.Collapsed;
            AuthMethodRowVisibility = Visibility.Collapsed;
            AuthenticateButtonVisibility = Visibility.Collapsed;
            PatRowVisibility = Visibility.Collapsed;
            OnPropertyChanged("ClientIdVisibility");
            OnPropertyChanged("TenantIdVisibility");
            OnPropertyChanged("ProfileOptionsVisibility");
            OnPropertyChanged("AuthMethodRowVisibility");
            OnPropertyChanged("AuthenticateButtonVisibility");
            OnPropertyChanged("PatRowVisibility");
            OnPropertyChanged("AuthenticationStatusText");
            OnPropertyChanged("CanAuthenticate");
            OnPropertyChanged("CanConfirm");
        }

        private void Confirm()
        {
            if (DefinitionLibrary.Shared.Extensions.Eq(selectedType, UIHelper.contextTypeFileSystem))
            {
                // The file-system context is built only here, at Confirm, from the current client
                // and tenant fields and the type key in the map.
                NewContext = authContextFactoryFn.Invoke(contextTypeByListValue[UIHelper.contextTypeFileSystem], clientId, tenantId, null);
                // Blocks on the context's asynchronous call, so OnConfirm receives the context
                // only after that call has finished.
                NewContext.GetPublicRepoInfoAndTrySavedAuthToken().Wait();
            }
            // For other types NewContext is the one already authenticated; the window then closes
            // with a true result and exposes it as CreatedContext.
            OnConfirm?.Invoke(NewContext);
        }

        private void Cancel()
        {
            // Resets whatever context exists, signed in or not, before the window closes with a
            // false result.
            NewContext?.ResetAuth();
            OnCancel?.Invoke();
        }

        private async Task VerifyPat()
        {
            // A blank token does nothing, which matches the check in CanVerifyPat.
            if (string.IsNullOrWhiteSpace(patToken))
            {
                return;
            }

            if (NewContext == null)
            {
                // Created on the first attempt with no client or tenant ID and flagged for PAT
                // use; later attempts reuse the same context.
                NewContext = authContextFactoryFn.Invoke(contextTypeByListValue[selectedType], null, null, null);
                NewContext.UsePat = true;
                NewContext.PatGroupId = Extensions.CreateShortPatFingerprint(patToken);
            }

            PatVerificationStatus = "Verifying…";
            OnPropertyChanged(nameof(CanVerifyPat));

            // The token check runs on a thread-pool thread, and after the await execution resumes
            // on the caller's synchronization context, so the status setter can update bindings.
            bool success = await Task.Run(async () => await NewContext.GetAndSavePatToFile(patToken));

            // On failure the newest AuthLogs entry is shown, or a generic message when the log is
            // empty; on success the login reported by the context is shown.
            PatVerificationStatus = success
                ? $"Verified — authenticated as {NewContext.UserInfo?.Login}"
                : (NewContext.AuthLogs.Count > 0 ? NewContext.AuthLogs[NewContext.AuthLogs.Count-1] : "Verification failed — check the token and try again");

            OnPropertyChanged(nameof(AuthenticationStatusText));
            OnPropertyChanged(nameof(CanVerifyPat));
            // CanConfirm reads the context state, so raising it here enables Confirm once
            // verification has authenticated the context.
            OnPropertyChanged(nameof(CanConfirm));
        }

        private void Authenticate()
        {
            // An empty type, or one missing from the map, does nothing, so the indexer below
            // cannot throw.
            if (string.IsNullOrEmpty(selectedType) || !contextTypeByListValue.ContainsKey(selectedType))
            {
                return;
            }

            // PAT mode is handled inline; no window needs to be opened.
            if (UsePatMode)
            {
                return;
            }

            // Custom mode needs a client ID; the user is told in a modal message box and no
            // context is created.
            if (!IsDefaultChecked && string.IsNullOrWhiteSpace(ClientId))
            {
                System.Windows.MessageBox.Show("Client ID is required for this context type.", "Authentication Failed", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Each call builds a fresh context that replaces any earlier one; Default mode passes
            // a null client ID, while the tenant ID is passed as typed.
            NewContext = authContextFactoryFn.Invoke(contextTypeByListValue[selectedType], IsDefaultChecked ? null : clientId, tenantId, null);
            // No location list is passed. The window's handler shows the sign-in dialog modally,
            // so the events below run after it closes and reflect the final state.
            OnAuthenticate?.Invoke(this, new AuthenticateWindowArgs(NewContext, null, connectionLabel));
            OnPropertyChanged("AuthenticationStatusText");
            OnPropertyChanged("CanConfirm");
            OnPropertyChanged("CanAuthenticate");
        }
    }
}
