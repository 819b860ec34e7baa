/*
 * Backs a WPF settings window. It exposes telemetry, directory, connection-group and
 * shareable-code values from a Settings object and an IRemoteStorageManager as bindable properties
 * and RelayCommands. Edits mark the model as altered, either through SetAsAltered or by setting
 * the flag directly, and SaveSettingsToFile writes only while that flag is set, first copying the
 * manager's authentication contexts and locations back into Settings. Accepted tracking-ID edits
 * and directory choices save at once; other edits wait until the window closes through CloseWindow
 * or CloseWindowUsingX. Shareable codes are Settings subsets serialised to JSON, gzip-compressed
 * and Base64-encoded, and incorporating one reloads the connection groups and can forward Hops
 * values through a supplied delegate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using DefinitionLibrary.Shared;
using Eto.Forms;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using ICommand = System.Windows.Input.ICommand;
using Timer = System.Timers.Timer;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Overrides CloseWindow from BaseViewModelCloseWindows and raises change notifications through
    /// the inherited OnPropertyChanged with literal property names, so renaming a property also
    /// means changing the matching string.
    /// </summary>
    public class SettingsViewModel : BaseViewModelCloseWindows
    {
        /// <summary>
        /// Holds the authentication contexts shown as connection groups. Every group add, remove
        /// and shareable-code import goes through it, and SaveSettingsToFile copies its state back
        /// into settings before writing.
        /// </summary>
        private readonly IRemoteStorageManager rsm;
        /// <summary>
        /// Mutated in place by the setters and commands; this is the object passed to
        /// Helper.SaveSettings, so changes made here are what reach disk.
        /// </summary>
        private Settings settings;
        private readonly IFileLogger logger;
        /// <summary>
        /// Documentation links keyed by name; may be null, in which case every ...Link property
        /// returns null.
        /// </summary>
        private Dictionary<string, string> links;
        private bool isClipboardButtonVisible;
        private bool isClipboardLabelVisible;
        /// <summary>
        /// Backing field for TrackingId, seeded from settings in the constructor.
        /// IncorporateShareableCode writes it directly, which skips the setter's validation and
        /// save.
        /// </summary>
        public string trackingId;
        public string trackingIdExplanation;
        /// <summary>
        /// Text in the paste box; cleared after an incorporate attempt whose code decodes, whether
        /// or not the settings then apply.
        /// </summary>
        private string pastedShareableCode;
        private bool altered; // to avoid triggering a file disk write when no changes have occurred

        private bool isHopsInstalled;
        /// <summary>
        /// Hops values captured at construction and only read here: they are copied into a
        /// shareable code and used to decide whether an imported code would overwrite existing
        /// values. Being readonly, they do not change when setHopsSettingsFn applies imported
        /// values.
        /// </summary>
        private readonly List<string> rhinoComputeUrls;
        private readonly string rhinoComputeApiKey;
        private readonly int rhinoComputeTimeoutSeconds;
        private readonly int maxConcurrentRequests;
        /// <summary>
        /// Receives imported Hops values in the order URLs, API key, the code's max concurrent
        /// requests, then its timeout.
        /// </summary>
        private readonly Action<List<string>, string, int, int> setHopsSettingsFn;

        /// <summary>
        /// Raised by AddNewConnectionGroup with the identities of groups that already have both a
        /// client ID and a login.
        /// </summary>
        internal event EventHandler<AddNewConnectionGroupWindowArgs> OnNewConnectionGroup;
        /// <summary>
        /// Raised by CloseWindow with whether anything was altered; CloseWindowUsingX does not
        /// raise it.
        /// </summary>
        internal event Action<bool> OnConfirm;

        public ICommand CopyCodeToClipboardCommand { get; }
        public ICommand SetDownloadDirectoryCommand { get; }
        public ICommand SetLogsDirectoryCommand { get; }
        public ICommand GoToDownloadDirectoryCommand { get; }
        public ICommand GoToLogsDirectoryCommand { get; }
        public ICommand IncorporateShareableCodeCommand { get; }
        public ICommand AddNewConnectionGroupCommand { get; }


        /// <summary>
        /// Tooltip texts read by the ...ToolTip properties; if a key is not in this dictionary, its
        /// property returns null rather than throwing.
        /// </summary>
        private Dictionary<string, string> toolTips = new Dictionary<string, string>()
        {
            {"AllowBasicTelemetry", "Allow basic data such as GitHub user and organisation names, but no content nor any identifiable definition names, to be sent to the maintainer of this plug-in"},
            {"CustomTelemetryIdString", "If you or or team has their own tracking set up using technologies supported by this plug-in (Azure), enter it here"},
            {"DefaultDirectoryForDownloads", "The directory that any full definitions and any updates to already-exported-and-referenced clusters are saved to"},
            {"LogsDirectory", "Directory the plug-in will use to store any debug and error logs"},
            {"NewShareableSettingsCode", "If a colleague has given you a shareable settings code, enter it in here and press Incorporate to apply the enclosed values to your own settings"},
            {"CurrentShareableSettingsCodel", "Shareable settings code which encloses connection and tracking values into one code to share with colleages"},
        };

        public string AllowBasicTelemetryToolTip =>
            toolTips.TryGetValue("AllowBasicTelemetry", out var tip) ? tip : null;

        public string CustomTelemetryIdStringToolTip =>
            toolTips.TryGetValue("CustomTelemetryIdString", out var tip) ? tip : null;

        public string DefaultDirectoryForDownloadsToolTip =>
            toolTips.TryGetValue("DefaultDirectoryForDownloads", out var tip) ? tip : null;

        public string LogsDirectoryToolTip =>
            toolTips.TryGetValue("LogsDirectory", out var tip) ? tip : null;

        public string NewShareableSettingsCodeToolTip =>
            toolTips.TryGetValue("NewShareableSettingsCode", out var tip) ? tip : null;

        public string CurrentShareableSettingsCodelToolTip =>
            toolTips.TryGetValue("CurrentShareableSettingsCodel", out var tip) ? tip : null;

        /// <summary>
        /// Rebuilt by UpdateConnGroups on construction and after an import; AddNewGroup and
        /// RemoveGroup change it one item at a time.
        /// </summary>
        private ObservableCollection<ConnectionGroupViewModel> connGroups = new ObservableCollection<ConnectionGroupViewModel>();
        private string copyToClipboardExplanation = "";

        /// <summary>
        /// Dependencies are stored as given. The getters tolerate a null settings through
        /// null-conditional access, but the setters and commands dereference it, and rsm must be
        /// non-null because UpdateConnGroups reads it before the constructor returns.
        /// </summary>
        public SettingsViewModel(IRemoteStorageManager rsm, Settings settings, Dictionary<string, string> links,
            bool isHopsInstalled, List<string> rhinoComputeUrls,
            string rhinoComputeApiKey, int rhinoComputeTimeoutSeconds,
            int maxConcurrentRequests,
            Action<List<string>, string, int, int> setHopsSettingsFn, IFileLogger logger)
        {
            // Each command wraps one private method and is given only an execute action.
            CopyCodeToClipboardCommand = new RelayCommand(CopyCodeToClipboard);
            SetDownloadDirectoryCommand = new RelayCommand(SetDownloadDirectory);
            SetLogsDirectoryCommand = new RelayCommand(SetLogsDirectory);
            GoToDownloadDirectoryCommand = new RelayCommand(GoToDownloadDirectory);
            GoToLogsDirectoryCommand = new RelayCommand(GoToLogsDirectory);
            IncorporateShareableCodeCommand = new RelayCommand(IncorporateShareableCode);
            AddNewConnectionGroupCommand = new RelayCommand(AddNewConnectionGroup);

            this.settings = settings;
            this.rsm = rsm;
            this.logger = logger;
            this.links = links;
            this.isHopsInstalled = isHopsInstalled;
            this.rhinoComputeUrls = rhinoComputeUrls;
            this.rhinoComputeApiKey = rhinoComputeApiKey;
            this.rhinoComputeTimeoutSeconds = rhinoComputeTimeoutSeconds;
            this.maxConcurrentRequests = maxConcurrentRequests;
            this.setHopsSettingsFn = setHopsSettingsFn;
            // Only the tracking ID is copied into its own field; the other setting-backed
            // properties read settings on every get.
            this.trackingId = settings?.TrackingId;

            UpdateConnGroups();
        }

        /// <summary>
        /// The storage manager's factories, handed to the add-group, add-location and discovery
        /// dialogs.
        /// </summary>
        public Func<string, string, string, string, IAuthenticationContext> AuthContextFactoryFn => rsm.CreateAuthenticationContext;
        /// <summary>
        /// Both factories are method groups on rsm, bound when the getter runs, so rsm must already
        /// be set.
        /// </summary>
        public Func<IAuthenticationContext, string, bool, IRemoteStorageLocation> LocationFactoryFn => rsm.CreateLocation;

        public ObservableCollection<ConnectionGroupViewModel> ConnGroups
        {
            get => connGroups;
            // Replacing the collection raises ConnGroups; UpdateConnGroups instead mutates the
            // existing collection, which raises collection-change events rather than this
            // property.
            set { connGroups = value; OnPropertyChanged("ConnGroups"); }
        }

        /// <summary>
        /// Read from settings on each get and has no setter, so code that changes the directory
        /// raises PropertyChanged for it explicitly.
        /// </summary>
        public string DownloadDirectory => this.settings?.DefaultDownloadDirectory;

        public string LogsDirectory => this.settings?.LogDirectory;



        public bool IsClipboardButtonVisible
        {
            get => isClipboardButtonVisible;
            set
            {
                // Notifies only when the value actually changes.
                if (isClipboardButtonVisible != value)
                {
                    isClipboardButtonVisible = value;
                    OnPropertyChanged("IsClipboardButtonVisible");
                }
            }
        }

        public bool IsClipboardLabelVisible
        {
            get => isClipboardLabelVisible;
            set
            {
                if (isClipboardLabelVisible != value)
                {
                    isClipboardLabelVisible = value;
                    OnPropertyChanged("IsClipboardLabelVisible");
                }
            }
        }


        // Telemetry-specific bindings

        public string TrackingId
        {
            // Null is shown as an empty string so the text box never binds to null.
            get => string.IsNullOrEmpty(trackingId) ? "" : trackingId;

            set
            {
                // The field and the displayed text change on every set, even when the value is
                // then rejected, so the box keeps what the user typed.
                trackingId = value;
                OnPropertyChanged("TrackingId");
                bool alteredTracking = false;

                // Blank or whitespace-only input clears the explanation and counts as a change, so
                // the stored tracking ID is replaced by that blank value and saved.
                if (string.IsNullOrEmpty(trackingId?.Trim()))
                {
                    TrackingIdExplanation = "";
                    alteredTracking = true;
                }
                else
                {
                    // Matching is case-insensitive on the trimmed text; alnum keeps only letters
                    // and digits for the length checks below.
                    var lower = trackingId.Trim().ToLower();
                    var alnum = new String(lower.Where(Char.IsLetterOrDigit).ToArray());
                    if (lower.StartsWith("instrumentationkey"))
                    {
                        var parts = lower.Split(';');
                        if (parts != null && parts.Length >= 1)
                        {
                            // Example: for "instrumentationkey=" followed by a GUID and then
                            // ";other=...", parts[0] is the text before the first semicolon, the
                            // '=' sits at index 18, and the text after it must parse as a GUID for
                            // the ID to count as valid.
                            var idEqualsIndex = parts[0].IndexOf('=');

                            if (idEqualsIndex > 0 && Guid.TryParse(parts[0].Substring(idEqualsIndex + 1), out _))
                            {
                                TrackingIdExplanation = "Valid ID";
                                alteredTracking = true;
                            }
                            else
                            {
                                TrackingIdExplanation = "Invalid ID";
                            }
                        }

                    }
                    else if (lower.StartsWith("ua-") && alnum.Length == 12)
                    {
                        // A "ua-" prefix needs 12 letters and digits in total; the prefix supplies
                        // "ua", so 10 more must follow, with dashes and other symbols ignored.
                        // Such an ID is stored and saved even though it is reported as
                        // unsupported.
                        TrackingIdExplanation = "UA is not supported yet";
                        alteredTracking = true;
                    }
                    else if (lower.StartsWith("g-") && alnum.Length == 11)
                    {
                        // A "g-" prefix supplies one letter, so 10 more letters or digits make the
                        // required 11; it is stored and saved like the "ua-" case.
                        TrackingIdExplanation = "GA4 is not supported yet";
                        alteredTracking = true;
                    }
                    else
                    {
                        TrackingIdExplanation = "Invalid ID";
                        // An unrecognised ID is shown to the user but never copied into settings,
                        // so a typo being typed does not reach the settings file. An
                        // instrumentation-key string whose GUID does not parse is not written
                        // either.
                        return; // skip file i/o
                    }
                }

                // The untrimmed value is written to settings. SetAsAltered must come before
                // SaveSettingsToFile, because the save does nothing while altered is false.
                if (alteredTracking)
                {
                    settings.TrackingId = trackingId;
                    SetAsAltered();
                    SaveSettingsToFile();
                }
            }
        }

        public string TrackingIdExplanation
        {
            get => string.IsNullOrEmpty(trackingIdExplanation) ? "" : trackingIdExplanation;
            set
            {
                trackingIdExplanation = value;
                OnPropertyChanged("TrackingIdExplanation");
            }
        }

        public bool AllowBasicTelemetry
        {
            // A null settings reads as no consent. The setter marks the model altered but does not
            // save, so the change reaches disk only on close or with a later save.
            get => settings?.TrackingConsent ?? false;
            set
            {
                settings.TrackingConsent = value;
                SetAsAltered();
                OnPropertyChanged("AllowBasicTelemetry");
            }
        }

        /// <summary>
        /// Null when links is null or lacks the key.
        /// </summary>
        public string AllowBasicTelemetryLink =>
            (links?.TryGetValue("documentation_tracking_basic", out var link) ?? false)
            ? link : null;

        public string ClientIdLink =>
            (links?.TryGetValue("documentation_authentication", out var link) ?? false)
            ? link : null;

        public string SavedConnectionsLink =>
            (links?.TryGetValue("documentation_repositories", out var link) ?? false)
            ? link : null;


        // Sharing-settings-specific bindings
        public string PastedShareableCode
        {
            get => pastedShareableCode;
            set
            {
                // Also notifies EnableIncorporateShareableCode, which is computed from this value
                // and has no setter of its own to raise the change.
                pastedShareableCode = value;
                OnPropertyChanged("PastedShareableCode");
                OnPropertyChanged("EnableIncorporateShareableCode");
            }
        }

        public bool EnableIncorporateShareableCode => !string.IsNullOrEmpty(PastedShareableCode);

        public string CopyToClipboardExplanation
        {
            get => copyToClipboardExplanation;
            set
            {
                copyToClipboardExplanation = value;
                OnPropertyChanged("CopyToClipboardExplanation");
            }
        }

        /// <summary>
        /// This is only re-read when PropertyChanged is raised for CloseButtonText, which
        /// SetAsAltered raises.
        /// </summary>
        public string CloseButtonText => !altered ? "Close" : "Save and Close";

        // Methods

        public void Load()
        {

        }

        private void UpdateConnGroups()
        {
            // Clears and refills the existing collection instead of replacing it. Groups are
            // ordered by authentication-context type, then client ID, and each view model receives
            // RemoveGroup as its removal callback.
            connGroups.Clear();

            foreach (var authContext in (from c in rsm.AuthenticationContexts orderby c.AuthenticationContextType, c.ClientId select c))
            {
                var label = rsm.GetLabel(authContext);
                var connGroup = new ConnectionGroupViewModel(rsm, authContext, RemoveGroup, label);
                connGroups.Add(connGroup);
            }
        }

        private void SetDownloadDirectory()
        {
            using (var browseDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                // The dialog always opens at Settings.AppDataFolder.
                browseDialog.SelectedPath = Settings.AppDataFolder;
                
                var result = browseDialog.ShowDialog();
                // Cancel or an empty selection leaves settings untouched.
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(browseDialog.SelectedPath))
                {
                    // The chosen folder is saved immediately through SaveSettingsToFile.
                    settings.DefaultDownloadDirectory = browseDialog.SelectedPath;
                    // Raised explicitly because DownloadDirectory reads settings and has no
                    // setter.
                    OnPropertyChanged("DownloadDirectory");
                    SetAsAltered();
                    this.SaveSettingsToFile();
                }
            }

        }

        private void SetLogsDirectory()
        {
            using (var browseDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                browseDialog.SelectedPath = Settings.AppDataFolder;

                var result = browseDialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(browseDialog.SelectedPath))
                {
                    // Same flow as SetDownloadDirectory: store, notify LogsDirectory, mark
                    // altered, then save immediately.
                    settings.LogDirectory = browseDialog.SelectedPath;
                    OnPropertyChanged("LogsDirectory");
                    SetAsAltered();
                    this.SaveSettingsToFile();
                }
            }

        }

        private void GoToDownloadDirectory()
        {
            // Nothing happens when no directory is set.
            if (string.IsNullOrEmpty(settings.DefaultDownloadDirectory))
                return;

            try
            {
                // A folder that does not exist yet is created first so Explorer has something to
                // open. Any error from creating or launching is logged rather than shown, and
                // logger may be null.
                if (!Directory.Exists(settings.DefaultDownloadDirectory))
                    Directory.CreateDirectory(settings.DefaultDownloadDirectory);
                
                Process.Start("explorer.exe", settings.DefaultDownloadDirectory);
            }
            catch (Exception exc)
            {
                logger?.Log(exc, "Settings.DefaultDownloadDirectory", settings.DefaultDownloadDirectory);
            }
        }

        private void GoToLogsDirectory()
        {
            // Mirrors GoToDownloadDirectory for the log folder.
            if (string.IsNullOrEmpty(settings.LogDirectory))
                return;

            try
            {
                if (!Directory.Exists(settings.LogDirectory))
                    Directory.CreateDirectory(settings.LogDirectory);
                
                Process.Start("explorer.exe", settings.LogDirectory);
            }
            catch (Exception exc)
            {
                logger?.Log(exc, "Settings.LogDirectory", settings.LogDirectory);
            }


        }

        private void CopyCodeToClipboard()
        {
            // The code carries what SettingsForShareableCode takes from settings, plus the
            // tracking ID. Hops values are added only when Hops is installed, using the values
            // captured at construction.
            var shareableSettings = new SettingsForShareableCode(this.settings)
            {
                TrackingId = this.settings.TrackingId
            };

            if (isHopsInstalled)
            {
                shareableSettings.RhinoComputeUrls = rhinoComputeUrls;
                shareableSettings.RhinoComputeApiKey = rhinoComputeApiKey;
                shareableSettings.RhinoComputeTimeoutSeconds = rhinoComputeTimeoutSeconds;
                shareableSettings.RhinoComputeMaxConcurrentRequests = maxConcurrentRequests;
            }

            var code = ToCompressedBase64Json(shareableSettings);

            // An empty code is reported through the explanation text and nothing is copied.
            if (string.IsNullOrEmpty(code))
            {
                CopyToClipboardExplanation = "There was an error in generating the settings code.";
                return;
            }

            Clipboard.SetText(code);

            CopyToClipboardExplanation = "Copied to clipboard";
        }

        private void IncorporateShareableCode()
        {
            // An empty box does nothing; EnableIncorporateShareableCode reports the same condition
            // to the view.
            if (string.IsNullOrEmpty(pastedShareableCode))
                return;

            SettingsForShareableCode shareableSettings;
            try
            {
                // Bad Base64 (FormatException) and data that is not valid gzip
                // (InvalidDataException) become the error message, as does a null result from
                // deserialising. Either case returns early and leaves the pasted text in place.
                shareableSettings = ShareableCodeToSettings(pastedShareableCode);
            }
            catch (Exception exc) when (exc is FormatException || exc is InvalidDataException)
            {
                shareableSettings = null;
            }

            if (shareableSettings == null)
            {
                MessageBox.Show("Unable to process that code.\n\nPlease check you have pasted it correctly into the box.");
                return;
            }

            // Values are written into the live settings before rsm.ReadSettings loads them; its
            // boolean result chooses between the success and failure paths.
            shareableSettings.ApplyTo(this.settings);

            if (rsm.ReadSettings(this.settings))
            {
                SetAsAltered();

                // The field is set directly and PropertyChanged is raised, so the setter's
                // validation, explanation text and immediate save do not run; the value is saved
                // below with the rest.
                trackingId = ((Settings)shareableSettings).TrackingId;

                // Groups are rebuilt from rsm after ReadSettings, then the list and tracking ID
                // are re-announced to the view.
                UpdateConnGroups();
                OnPropertyChanged("ConnGroups");
                OnPropertyChanged("TrackingId");

                // Because && binds tighter than ||, this is true when the code has at least one
                // URL, an API key, or both. It is used only for the note shown when Hops is not
                // installed.
                var hasRhinoComputeSettings =
                    shareableSettings.RhinoComputeUrls != null && shareableSettings.RhinoComputeUrls.Any()
                    || !string.IsNullOrEmpty(shareableSettings.RhinoComputeApiKey);

                if (isHopsInstalled)
                {
                    var shareableHasComputeUrls = shareableSettings.RhinoComputeUrls != null && shareableSettings.RhinoComputeUrls.Any();
                    var shareableHasApiKey = !string.IsNullOrEmpty(shareableSettings.RhinoComputeApiKey);

                    var shareableMaxConcurrentRequests = shareableSettings.RhinoComputeMaxConcurrentRequests;
                    var shareableTimeoutSecs = shareableSettings.RhinoComputeTimeoutSeconds;

                    // if the user has existing settings that will be harmed,
                    // ask for confirmation

                    var approve = shareableHasComputeUrls;

                    // Hops values are applied only when the code has URLs. A prompt appears only
                    // if the user already has URLs, or if both the code and the user have an API
                    // key. Example: a code with URLs and no key, for a user with no URLs but a
                    // key, applies without asking; answering No skips all four values.
                    if (approve)
                    {
                        if (rhinoComputeUrls != null && rhinoComputeUrls.Any() 
                            || (shareableHasApiKey && !string.IsNullOrEmpty(rhinoComputeApiKey)))
                        {
                            approve = MessageBox.Show("The shareable code includes Rhino Compute settings that would overwrite some existing values.\n\nDo you want to overwrite them with values present in the shareable code?",
                                    "Overwrite existing Rhino Compute-related settings?",
                                    MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                        }

                    }


                    // Approval passes all four values from the code together, whatever API key and
                    // numbers it holds.
                    if (approve)
                        setHopsSettingsFn(shareableSettings.RhinoComputeUrls, shareableSettings.RhinoComputeApiKey,
                            shareableSettings.RhinoComputeMaxConcurrentRequests, shareableSettings.RhinoComputeTimeoutSeconds);

                }
                else if (hasRhinoComputeSettings)
                    MessageBox.Show("Note: the shareable code includes settings used by Hops, but you don't have Hops installed. " +
                        "\n\nIt's recommended you install Hops using the PackageManager command");

                altered = true;

                // The import is written at once; altered is already true from SetAsAltered, so the
                // save runs.
                this.SaveSettingsToFile();

                MessageBox.Show("Settings have been applied successfully. Please switch to the Connections tab to authenticate.");
            }
            else
            {
                // On this path nothing is written here, though ApplyTo has already changed the
                // in-memory settings.
                MessageBox.Show("Unable to apply settings. Please consult the logs for more information.");
            }

            // The pasted box is cleared after both success and failure. Setting the field directly
            // and raising PropertyChanged for the property still updates the binding.
            pastedShareableCode = "";
            OnPropertyChanged(nameof(PastedShareableCode));
            OnPropertyChanged(nameof(EnableIncorporateShareableCode));
        }

        /// <summary>
        /// Change paths that should lead to a save set altered; this helper also updates the close
        /// button text. The flag is never reset, so after the first change every SaveSettingsToFile
        /// call writes.
        /// </summary>
        internal void SetAsAltered()
        {
            altered = true;
            OnPropertyChanged("CloseButtonText");
        }

        /// <summary>
        /// Saves when altered but, unlike CloseWindow, does not raise OnConfirm.
        /// </summary>
        internal void CloseWindowUsingX()
        {
            if (altered)
                SaveSettingsToFile();
        }

        protected override void CloseWindow()
        {
            // save file if its been altered and a change has been made - skips unnecessary disk i/o
            if (altered)
                SaveSettingsToFile();

            // OnConfirm receives whether anything changed while this model existed, including
            // changes that were already saved.
            OnConfirm?.Invoke(altered);
        }

        private void SaveSettingsToFile()
        {
            // only apply changes if there were changes made, bypass disk i/o
            if (altered)
            {
                // The manager's contexts and locations are copied into settings first, so group
                // additions and removals reach the file with any save, including saves triggered
                // by unrelated edits.
                rsm.ApplyAuthContextsAndLocationsToSettings(this.settings);
                Helper.SaveSettings(settings);
            }
        }


        // Connection Groups

        private void AddNewConnectionGroup()
        {
            // Only groups with both a client ID and a login are reported, as ClientId, TenantId
            // and Login; if ConnGroups were null, allIds would be null too.
            var allIds = ConnGroups?
                .Where(cg => !string.IsNullOrEmpty(cg.ClientId) && !string.IsNullOrEmpty(cg.Login))
                .Select(cg => new AuthClientInfo(cg.ClientId, cg.TenantId, cg.Login))
                .ToList();

            // Nothing is added here; the handler receives the existing identities, and AddNewGroup
            // is the public entry that registers a new context.
            OnNewConnectionGroup?.Invoke(this, new AddNewConnectionGroupWindowArgs(allIds));
        }

        public void AddNewGroup(IAuthenticationContext newContext, string label)
        {
            if (newContext != null)
            {
                // A null context is ignored. The new context is registered with no locations,
                // labelled and appended; it is written only on close or by a later save.
                rsm.Add(newContext, Array.Empty<IRemoteStorageLocation>());
                rsm.SetLabel(newContext, label);

                var connGroup = new ConnectionGroupViewModel(rsm, newContext, RemoveGroup, label);
                ConnGroups.Add(connGroup);

                // Same effect as SetAsAltered, done inline.
                altered = true;
                OnPropertyChanged("CloseButtonText");
                OnPropertyChanged("ConnGroups");
            }
        }

        /// <summary>
        /// Passed to every ConnectionGroupViewModel as its removal callback. The view model leaves
        /// the list and its context leaves rsm; a null group does nothing, and nothing is saved
        /// until the next save.
        /// </summary>
        private void RemoveGroup(ConnectionGroupViewModel group, IAuthenticationContext authContext)
        {
            if (group != null)
            {
                this.ConnGroups.Remove(group);
                rsm.RemoveAuthenticationContext(authContext);

                altered = true;
                OnPropertyChanged("CloseButtonText");
                OnPropertyChanged("ConnGroups");
            }
        }


        /*
         * Shareable Codes
         */

        public string ToCompressedBase64Json<T>(T settings)
        {
            // Pipeline: serialise to JSON, take UTF-8 bytes, gzip them, then Base64-encode.
            // ShareableCodeToSettings undoes these steps in reverse, so changing one step needs
            // the matching change there.
            var json = settings.SerialiseSettingsToJson();
            var bytes = Encoding.UTF8.GetBytes(json);

            using (var memoryStream = new MemoryStream())
            {
                using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress))
                {
                    gzipStream.Write(bytes, 0, bytes.Length);
                }
                // The gzip stream has already been disposed at this point; disposing writes its
                // final compressed block and footer, so reading the memory stream before that
                // would give incomplete data.
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// Reverses ToCompressedBase64Json. Invalid Base64 throws FormatException and data that is
        /// not gzip throws InvalidDataException, the two types IncorporateShareableCode catches.
        /// StreamReader decodes as UTF-8 by default, matching the encoder.
        /// </summary>
        public static SettingsForShareableCode ShareableCodeToSettings(string compressedBase64Json)
        {
            using (var memoryStream = new MemoryStream(Convert.FromBase64String(compressedBase64Json)))
            using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
            using (var reader = new StreamReader(gzipStream))
            {
                var json = reader.ReadToEnd();
                return json.DeserialiseSettingsFromJson<SettingsForShareableCode>();
            }
        }
    }
}
