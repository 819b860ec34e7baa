/*
 * Lets a user find definitions and code in remote libraries and bring one onto the active canvas.
 * Load fetches metadata, authoring summaries and collaborator lists in parallel. It appends every
 * entry to one master list and builds lookup tables that map names, tags, plugins, nested names,
 * people, hosts and locations to sets of positions in that list. UpdateSearch intersects those
 * sets with the current filter values to make result rows, and SortResults orders them by the
 * chosen column. Selecting a row loads its version history in the background. The import,
 * download, remove and change-maintainer actions then work on that row and the chosen version, and
 * report back through events and the status note.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DefinitionLibrary.Shared;
using DefinitionLibrary.UI;
using Eto.Forms;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Search state is filled once by Load and read by UpdateSearch. Each setter that changes a
    /// filter value calls UpdateSearch directly, so bound controls refresh the result list as soon
    /// as a value changes, without a separate search button press.
    /// </summary>
    public class ImportViewModel : BaseViewModelCloseWindows
    {
        readonly IRemoteStorageManager rsm;
        readonly ICanvasContext cc;
        private readonly IFileLogger logger;
        bool isImportingCluster = false;
        private bool isImportingHops = false;
        private bool isDownloadingDocument = false;
        private bool isImportingSnippet = false;
        private bool isImportingScript = false;
        /// <summary>
        /// Decides whether the Hops filter starts ticked and whether its checkbox is shown at all;
        /// fixed for the lifetime of the dialog.
        /// </summary>
        private readonly bool isHopsInstalled;
        readonly Action<string> openIfNeededAndSwitchToFn;
        /// <summary>
        /// Canvas placement is handed in as delegates. Each returns the new instance id, or a list
        /// of ids for snippets, and the import methods raise their events and success note only
        /// when that result is non-null (or non-empty).
        /// </summary>
        readonly Func<ICanvasDocumentNode, string, string, string, IFileLogger, Guid?> addClusterToActiveCanvasFn;
        readonly Func<string, string, IFileLogger, Guid?> addHopsToActiveCanvasFn;
        readonly Func<IHierarchy, string, string, string, IFileLogger, List<Guid>> addSnippetToActiveCanvasFn;
        readonly Func<ContentFormat, string, string, string, string, IFileLogger, Guid?> addScriptToActiveCanvasFn;
        /// <summary>
        /// Replaced on every new selection. Cancelling the previous source stops a history load
        /// that was started for a row that is no longer selected.
        /// </summary>
        private CancellationTokenSource dataRetrievalTokenSource;
        bool expanded = false;

        public event EventHandler ClusterImported;
        public event EventHandler SnippetImported;
        public event EventHandler ScriptImported;
        public event EventHandler DefinitionRemoved;
        public event EventHandler HopsImported;
        public event EventHandler ResultsItemSelected;

        internal event Action OnColumnVisibilityUpdate;

        /// <summary>
        /// Records the new instance id in ImportedGuids before listeners run, so a handler already
        /// sees it. The args carry the root revision, the deduplicated nested revisions, the single
        /// id, the container node type and an empty id list.
        /// </summary>
        void RaiseClusterImported(Revision r, IEnumerable<Revision> nestedRevisions, Guid instanceId, int versionDiff)
        {
            ImportedGuids.Add(instanceId);
            ClusterImported?.Invoke(this, new ImportEventArgs(r, nestedRevisions, new List<Guid> { instanceId }, typeof(IClusterContainerNode), Array.Empty<Guid>()));
        }

        /// <summary>
        /// A snippet import can place several instances, so every returned id is recorded before
        /// the one event is raised for all of them.
        /// </summary>
        void RaiseSnippetImported(Revision snv, IEnumerable<Revision> nestedRevisions, IEnumerable<Guid> instanceIds)
        {
            foreach (var guid in instanceIds)
                ImportedGuids.Add(guid);

            SnippetImported?.Invoke(this, new ImportEventArgs(snv, nestedRevisions, instanceIds, typeof(ISnippetContainerNode), Array.Empty<Guid>()));
        }

        /// <summary>
        /// Scripts have no nested documents, so the nested-revision slot of the event args is null
        /// rather than empty.
        /// </summary>
        void RaiseScriptImported(Revision snv, Guid instanceId, int versionDiff)
        {
            ImportedGuids.Add(instanceId);
            ScriptImported?.Invoke(this, new ImportEventArgs(snv, null, new List<Guid> { instanceId }, typeof(IScriptContainerNode), Array.Empty<Guid>()));
        }

        void RaiseHopsImported(Revision snv, IEnumerable<Revision> nestedRevisions, Guid instanceId, int versionDiff)
        {
            ImportedGuids.Add(instanceId);
            HopsImported?.Invoke(this, new ImportEventArgs(snv, nestedRevisions, new List<Guid> { instanceId }, typeof(IHopsContainerNode), Array.Empty<Guid>()));
        }

        /// <summary>
        /// The removal notice carries only slug and version; the name slot is left null.
        /// </summary>
        void RaiseDefinitionRemoved(string slug, int latestVersion) => DefinitionRemoved?.Invoke(this, new UpdateRemoveEventArgs(new SlugNameVersion(null, slug, latestVersion)));
        void RaiseResultsItemSelected() => ResultsItemSelected?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Collects every instance id placed through this dialog; emptied in the constructor, so it
        /// covers one dialog lifetime.
        /// </summary>
        public HashSet<Guid> ImportedGuids = new HashSet<Guid>();

        public ICommand AddTagCommand { get; }
        public ICommand RemoveTagCommand { get; }

        public ICommand AddNestedNameCommand { get; }
        public ICommand RemoveNestedNameCommand { get; }
        public ICommand UpdateSearchCommand { get; }
        public ICommand ImportAsSnippetCommand { get; }
        public ICommand ImportAsScriptCommand { get; }
        public ICommand ImportAsClusterCommand { get; }
        public ICommand ImportAsHopsCommand { get; }
        public ICommand DownloadAndOpenCommand { get; }
        public ICommand ClearAllNestedNamesCommand { get; }
        public ICommand ClearAllTagsCommand { get; }
        public ICommand AddPluginCommand { get; }
        public ICommand RemovePluginCommand { get; }
        public ICommand ClearAllPluginsCommand { get; }
        public ICommand ClearAllRepositoriesCommand { get; }
        public ICommand ViewInBrowserCommand { get; }

        // Commands for interacting with the headers
        public ICommand ToggleColumnSortCommand { get; }
        public ICommand ExpandCriteriaCommand { get; }
        public ICommand CollapseCriteriaCommand { get; }

        /// <summary>
        /// Each header text gains an arrow when its column is the current sort column. The first
        /// argument must equal a SearchResultViewModel property name, because SortResults looks the
        /// column up by that same string through reflection.
        /// </summary>
        public string NameHeaderText { get { return GenerateHeaderText("Name"); } }
        public string VersionsHeaderText { get { return GenerateHeaderText("Versions", "Ver."); } }
        public string LanguageHeaderText { get { return GenerateHeaderText("Language", "Lang."); } }
        public string LocationHeaderText { get { return GenerateHeaderText("StorageLocation", "Storage location"); } }
        public string PlatformHeaderText { get { return GenerateHeaderText("Platform"); } }
        public string DateHeaderText { get { return GenerateHeaderText("LatestPublishDate", "Date"); } }
        public string AuthorMaintainerHeaderText { get { return GenerateHeaderText("AuthorMaintainer", "Author/Maintainer"); } }
        public string TagsHeaderText { get { return GenerateHeaderText("Tags"); } }
        public string PluginsHeaderText { get { return GenerateHeaderText("Plugins", "Plug-ins"); } }
        public string OwnerHeaderText { get { return GenerateHeaderText("Owner", "Organization"); } }

        private bool isVersionColumnVisible = true;
        /// <summary>
        /// Each column visibility setter raises the property change first and then
        /// OnColumnVisibilityUpdate, so the view can rebuild its columns from values that are
        /// already current.
        /// </summary>
        public bool IsVersionColumnVisible
        {
            get { return isVersionColumnVisible; }
            set
            {
                isVersionColumnVisible = value;
                OnPropertyChanged("IsVersionColumnVisible");
                OnColumnVisibilityUpdate();
            }
        }

        private bool isStorageLocationColumnVisible = true;
        public bool IsStorageLocationColumnVisible
        {
            get { return isStorageLocationColumnVisible; }
            set
            {
                isStorageLocationColumnVisible = value;
                OnPropertyChanged("IsStorageLocationColumnVisible");
                OnColumnVisibilityUpdate();
            }
        }

        private bool isPlatformColumnVisible = true;
        public bool IsPlatformColumnVisible
        {
            get { return isPlatformColumnVisible; }
            set
            {
                isPlatformColumnVisible = value;
                OnPropertyChanged("IsPlatformColumnVisible");
                OnColumnVisibilityUpdate();
            }
        }

        private bool isOwnerColumnVisible = true;
        public bool IsOwnerColumnVisible
        {
            get { return isOwnerColumnVisible; }
            set
            {
                isOwnerColumnVisible = value;
                OnPropertyChanged("IsOwnerColumnVisible");
                OnColumnVisibilityUpdate();
            }
        }

        /// <summary>
        /// Must name a public property of SearchResultViewModel; any other value makes SortResults
        /// log and leave the order as it is.
        /// </summary>
        private string _currentSortColumn = "Name"; // Default sort column
        private bool _isSortAscending = true;       // Default sort order

        public string CurrentSortColumn { get { return _currentSortColumn; } }
        public bool IsSortAscending { get { return _isSortAscending; } }

        /// <summary>
        /// Login to display name. Load fills it from authoring summaries first and collaborator
        /// lists second, and the filters for author and maintainer work on these display names, not
        /// logins.
        /// </summary>
        public Dictionary<string, string> UserNamesByLogin = new Dictionary<string, string>();
        /// <summary>
        /// Master list of loaded entries. Every int stored in the index dictionaries below is a
        /// position in this list, and entries are never removed from it, so those positions stay
        /// valid for the life of the dialog.
        /// </summary>
        readonly List<MetaData> mds = new List<MetaData>();
        readonly Dictionary<string, string> nameBySlug = new Dictionary<string, string>();
        /// <summary>
        /// Keys are both the raw slug and the trimmed lowercase name of each entry, so one lookup
        /// serves a name typed by the user and a slug held by code.
        /// </summary>
        readonly Dictionary<string, HashSet<int>> mdIndicesByNameOrSlug = new Dictionary<string, HashSet<int>>();
        readonly Dictionary<string, HashSet<int>> mdIndicesByTags = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// Keys are location ids with leading and trailing slashes removed and lowercased, which is
        /// the form the location filter must match.
        /// </summary>
        readonly Dictionary<string, HashSet<int>> mdIndicesByLocationId = new Dictionary<string, HashSet<int>>();
        readonly Dictionary<string, HashSet<int>> mdIndicesByPlugins = new Dictionary<string, HashSet<int>>();
        readonly Dictionary<string, HashSet<int>> mdIndicesByNestedNameOrSlug = new Dictionary<string, HashSet<int>>();
        readonly Dictionary<string, HashSet<int>> mdIndicesByAuthorName = new Dictionary<string, HashSet<int>>();
        readonly Dictionary<string, HashSet<int>> mdIndicesByMaintainerName = new Dictionary<string, HashSet<int>>();
        readonly Dictionary<string, HashSet<int>> mdIndicesByOriginalHost = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// Both true and false keys exist from the start, so Load can index any entry by its flag
        /// without checking for the key.
        /// </summary>
        readonly Dictionary<bool, HashSet<int>> mdIndicesByClusterable = new Dictionary<bool, HashSet<int>>
        {{true, new HashSet<int>()},{false, new HashSet<int>()}};
        readonly Dictionary<bool, HashSet<int>> mdIndicesByHopable = new Dictionary<bool, HashSet<int>>
        {{true, new HashSet<int>()},{false, new HashSet<int>()}};
        /// <summary>
        /// Entries loaded with a negative location index are left out of these location maps, and
        /// UpdateSearch drops any entry missing from locationIndexByMdIndex.
        /// </summary>
        readonly Dictionary<int, HashSet<int>> mdIndicesByLocationIndex = new Dictionary<int, HashSet<int>>();
        readonly Dictionary<int, string>  locationIdByLocationIndex = new Dictionary<int, string>();
        /// <summary>
        /// Soft removal: positions of deleted definitions are added here instead of being taken out
        /// of mds, so the other indices need no rebuilding and UpdateSearch simply skips them.
        /// </summary>
        readonly HashSet<int> removedMdIndices = new HashSet<int>();
        readonly Dictionary<int, int> locationIndexByMdIndex = new Dictionary<int, int>();
        /// <summary>
        /// Index keys are lowercase; these maps give back the spelling first seen, for showing in
        /// pickers.
        /// </summary>
        readonly Dictionary<string, string> tagNormalCaseByLower = new Dictionary<string, string>();
        readonly Dictionary<string, string> nameNormalCaseByLower = new Dictionary<string, string>();
        List<IRemoteStorageLocation> locations;
        /// <summary>
        /// Stays true until Load completes; while true UpdateSearch returns at once and the search
        /// fields are disabled. Every early return in Load leaves it true.
        /// </summary>
        bool isLoading = true;
        CultureInfo realCultureInfo = CultureInfo.CurrentUICulture;

        /// <summary>
        /// Every login seen for a location, from both authoring summaries and current
        /// collaborators; drives who can be picked as a new maintainer.
        /// </summary>
        public readonly Dictionary<int, HashSet<string>> LoginsByLocationIndex = new Dictionary<int, HashSet<string>>();

        public ImportViewModel(IRemoteStorageManager rsm, ICanvasContext cc, bool isHopsInstalled, Action<string> openIfNeededAndSwitchToFn,
            Func<ICanvasDocumentNode, string, string, string, IFileLogger, Guid?> addClusterToActiveCanvasFn,
            Func<string, string, IFileLogger, Guid?> addHopsToActiveCanvasFn,
            Func<IHierarchy, string, string, string, IFileLogger, List<Guid>> addSnippetToActiveCanvasFn,
            Func<ContentFormat, string, string, string, string, IFileLogger, Guid?> addScriptToActiveCanvasFn,
            IFileLogger logger)
        {
            this.rsm = rsm;
            this.cc = cc;
            this.logger = logger;
            this.isHopsInstalled = isHopsInstalled;
            this.openIfNeededAndSwitchToFn = openIfNeededAndSwitchToFn;
            this.addClusterToActiveCanvasFn = addClusterToActiveCanvasFn;
            this.addHopsToActiveCanvasFn = addHopsToActiveCanvasFn;
            this.addSnippetToActiveCanvasFn = addSnippetToActiveCanvasFn;
            this.addScriptToActiveCanvasFn = addScriptToActiveCanvasFn;
            // The Hops filter starts ticked only when Hops is installed.
            displayHopable = isHopsInstalled;
            ImportedGuids.Clear();
            // Locations are gathered from every authentication context once, here; the location
            // dropdown built in Load uses this snapshot.
            locations = rsm.AuthenticationContexts.SelectMany(ac => rsm.GetRemoteStorageLocations(ac)).ToList();

            // Commands built with RelayCommand<string> receive the item text from the view, such
            // as the tag chip being removed.
            AddTagCommand = new RelayCommand(AddTag);
            RemoveTagCommand = new RelayCommand<string>(RemoveTag);
            AddNestedNameCommand = new RelayCommand(AddNestedName);
            RemoveNestedNameCommand = new RelayCommand<string>(RemoveNestedName);
            UpdateSearchCommand = new RelayCommand(UpdateSearch);
            DownloadAndOpenCommand = new RelayCommand(DownloadAndOpen);
            ImportAsClusterCommand = new RelayCommand(ImportAsCluster);
            ImportAsHopsCommand = new RelayCommand(ImportAsHops);
            ImportAsSnippetCommand = new RelayCommand(ImportAsSnippet);
            ImportAsScriptCommand = new RelayCommand(ImportAsScript);
            ClearAllNestedNamesCommand = new RelayCommand(ClearAllNestedNames);
            ClearAllTagsCommand = new RelayCommand(ClearAllTags);
            AddPluginCommand = new RelayCommand(AddPlugin);
            RemovePluginCommand = new RelayCommand<string>(RemovePlugin);
            ClearAllPluginsCommand = new RelayCommand(ClearAllPlugins);
            ViewInBrowserCommand = new RelayCommand(ViewInBrowser);
            ToggleColumnSortCommand = new RelayCommand<string>(ToggleColumnSort);
            ExpandCriteriaCommand = new RelayCommand(ExpandCriteria);
            CollapseCriteriaCommand = new RelayCommand(CollapseCriteria);
        }

        public ObservableCollection<string> RepoNames { get; set; }

        public bool SearchFieldsEnabled => !isLoading;
        public bool IsHopsLoaded => isHopsInstalled;

        string currentName;
        public string CurrentName
        {
            get { return currentName; }
            set
            {
                // The equality guard keeps a binding that writes back the same text from running a
                // fresh search.
                if(value != currentName)
                {
                    currentName = value;
                    OnPropertyChanged("CurrentName");
                    UpdateSearch();
                }
            }
        }
        public ObservableCollection<string> RepoAuthors { get; set; }
        string currentAuthor;
        public string CurrentAuthor
        {
            get { return currentAuthor; }
            set
            {
                if(value != currentAuthor)
                {
                    currentAuthor = value;
                    OnPropertyChanged("CurrentAuthor");
                    UpdateSearch();
                }
            }
        }
        public ObservableCollection<string> RepoMaintainers { get; set; }
        string currentMaintainer;
        public string CurrentMaintainer
        {
            get { return currentMaintainer; }
            set
            {
                if(value != currentMaintainer)
                {
                    currentMaintainer = value;
                    OnPropertyChanged("CurrentMaintainer");
                    UpdateSearch();
                }
            }
        }
        public ObservableCollection<string> RepoOriginalHosts { get; set; }
        string currentOriginalHost;
        public string CurrentOriginalHost
        {
            get { return currentOriginalHost; }
            set
            {
                if(value != currentOriginalHost)
                {
                    currentOriginalHost = value;
                    OnPropertyChanged("CurrentOriginalHost");
                    UpdateSearch();
                }
            }
        }

        /// <summary>
        /// False before any search. Otherwise true when any result's Maintainer equals a login of a
        /// signed-in context; contexts without user info contribute nothing. Drives whether
        /// maintainer and removal controls are shown at all.
        /// </summary>
        bool IsOwnerOfAtLeastOne
        {
            get
            {
                // For each result, check if any of the maintainers are the owners
                if(searchResults == null)
                    return false;

                var currUserOwnerLogins = rsm.AuthenticationContexts.Where(ac => ac.UserInfo != null)?.Select(ac => ac.UserInfo.Login)?.Distinct()?.ToList();
                return searchResults.Any(sr => currUserOwnerLogins.Any(cuol => cuol.Eq(sr.Maintainer)));
            }
        }

        /// <summary>
        /// Same comparison as above but for the selected row only; contexts with an empty login are
        /// skipped.
        /// </summary>
        bool IsOwnerOfSelected
        {
            get
            {
                if(selectedSearchResult == null)
                    return false;

                // For each result, check if any of the maintainers are the owners
                var currUserOwnerLogins = rsm.AuthenticationContexts
                    .Where(ac => ac.UserInfo != null && !string.IsNullOrEmpty(ac.UserInfo.Login))
                    ?.Select(ac => ac.UserInfo.Login)?.Distinct().ToList();
                return currUserOwnerLogins.Any(cuol => selectedSearchResult.Maintainer.Eq(cuol));
            }
        }

        public Visibility ChangeMaintainerVisibility => IsOwnerOfAtLeastOne ? Visibility.Visible : Visibility.Collapsed;

        public bool ChangeMaintainerEnabled
        {
            get
            {
                // Needs ownership of the row and at least one known login for its location.
                if(selectedSearchResult == null || !IsOwnerOfSelected
                    || !LoginsByLocationIndex.ContainsKey(selectedSearchResult.LocationIndex)
                    || !LoginsByLocationIndex[selectedSearchResult.LocationIndex].Any())
                    return false;

                // Enabled only if someone other than the location's own user is known there. With
                // logins A and B where the location user is A, B remains and the action is
                // enabled; with only A it is disabled.
                return LoginsByLocationIndex[selectedSearchResult.LocationIndex]
                    .Where(l => l != null && !l.Eq(rsm.GetLocationByIndex(selectedSearchResult.LocationIndex)?.AuthContext?.UserInfo?.Login))
                    .Any();
            }
        }

        public Visibility RemoveDefinitionVisibility => IsOwnerOfAtLeastOne ? Visibility.Visible : Visibility.Collapsed;
        public bool RemoveDefinitionEnabled => IsOwnerOfSelected;

        /// <summary>
        /// Returns display name to login for the location's known logins that have a display name,
        /// leaving out the location user's own login; null when the location has no recorded
        /// logins. Two logins sharing one display name would make ToDictionary throw.
        /// </summary>
        public Dictionary<string, string> OtherCollaboratorsLoginsByName(int locationIndex)
        {
            var ac = rsm.GetLocationByIndex(locationIndex).AuthContext;
            if(UserNamesByLogin != null && LoginsByLocationIndex != null && LoginsByLocationIndex.Any() && LoginsByLocationIndex.ContainsKey(locationIndex))
            {
                return LoginsByLocationIndex[locationIndex].Where(l => UserNamesByLogin.ContainsKey(l) && !l.Eq(ac.UserInfo.Login)).ToDictionary(l => UserNamesByLogin[l], l => l);
            }
            return null;
        }
        /// <summary>
        /// Changes the maintainer of the selected definition. If the library accepts it, patches the
        /// local indices so the change shows up without reloading.
        /// </summary>
        public async Task ChangeMaintainer(int connIndex, string newMaintainerName)
        {
            // connIndex chooses whose collaborator map supplies the login, while the save goes to
            // the selected row's own location. newMaintainerName must be a key of that map, or the
            // indexer throws before anything is saved.
            var slug = selectedSearchResult.Slug;
            var newMaintainerLogin = OtherCollaboratorsLoginsByName(connIndex)[newMaintainerName];
            var saveSuccessful = await rsm.GetLocationByIndex(selectedSearchResult.LocationIndex).UpdateMaintainer(
                slug, selectedSearchResult.ContentFormat, newMaintainerLogin);
            // A rejected save leaves every local index and the result list as they were.
            if(!saveSuccessful)
                return;
            if(!RepoMaintainers.Contains(newMaintainerName))
            {
                // The first entry becomes an empty string and the remaining names plus the new one
                // are sorted after it; a list holding only its first entry becomes that blank plus
                // the new name.
                RepoMaintainers = RepoMaintainers == null || RepoMaintainers.Count == 1 ?
                    new ObservableCollection<string> { "", newMaintainerName } :
                    new ObservableCollection<string>(new[] { "" }.Concat(RepoMaintainers.Skip(1).Concat(newMaintainerName).OrderBy(m => m))
                    );

                OnPropertyChanged(nameof(RepoMaintainers));
            }
            // Every non-removed entry indexed under the slug is added to the new maintainer's set
            // and taken out of the old one's. The old key is dropped once its set is empty, so the
            // maintainer dropdown filter no longer finds it.
            foreach(var d in mdIndicesByNameOrSlug[slug].Except(removedMdIndices))
            {
                mdIndicesByMaintainerName.Upsert(newMaintainerName, d);
                if(UserNamesByLogin.ContainsKey(mds[d].Maintainer))
                {
                    var oldMaintainerName = UserNamesByLogin[mds[d].Maintainer];
                    if(!string.IsNullOrEmpty(oldMaintainerName) && mdIndicesByMaintainerName.ContainsKey(oldMaintainerName))
                    {
                        mdIndicesByMaintainerName[oldMaintainerName].Remove(d);
                        if(mdIndicesByMaintainerName[oldMaintainerName].Count == 0)
                            mdIndicesByMaintainerName.Remove(oldMaintainerName);
                    }

                }
                // Written last because the old-name lookup above reads the previous login from
                // this field.
                mds[d].Maintainer = newMaintainerLogin;
            }
            UpdateSearch();
        }

        public async Task RemoveDefinition(int connIndex, string slugToRemove)
        {
            // The removal goes to the location chosen by connIndex, while the format decides which
            // remove call is used.
            var location = rsm.GetLocationByIndex(connIndex);
            var locationId = selectedSearchResult.LocationId;
            // Read before SelectedSearchResult is cleared below, since clearing it nulls
            // selectedSearchResult.
            var latestVersion = selectedSearchResult.LatestVersion;

            var saveSuccessful = false;
            // Definition files and code entries are removed through different calls on the
            // location.
            if(selectedSearchResult.ContentFormat == ContentFormat.GhFile)
                saveSuccessful = await location.RemoveDefinition(slugToRemove);
            else
                saveSuccessful = await location.RemoveCode(selectedSearchResult.ContentFormat, slugToRemove);


            if(saveSuccessful)
            {
                // Cleared first so history, description and enabled states for the deleted row are
                // reset before the result list is rebuilt.
                SelectedSearchResult = null;
                if(mdIndicesByNameOrSlug.ContainsKey(slugToRemove))
                {
                    // Every position indexed under the slug is soft-removed, covering all loaded
                    // versions that share it; UpdateSearch then leaves them out.
                    foreach(var index in mdIndicesByNameOrSlug[slugToRemove])
                        removedMdIndices.Add(index);
                }
                RaiseDefinitionRemoved(slugToRemove, latestVersion);
                UpdateSearch();
            }
        }

        public Visibility TagsEntryVisibility => Visibility.Visible;
        public string LoadFromLocalContent => "Load file from local file path (coming soon)";

        public Visibility ClusterVisibility => Visibility.Visible;
        public Visibility HopsVisibility => Visibility.Visible;

        public Visibility ViewInBrowserVisibility => Visibility.Visible;

        bool viewInBrowserEnabled;
        public bool ViewInBrowserEnabled
        {
            get { return viewInBrowserEnabled; }
            set
            {
                viewInBrowserEnabled = value;
                OnPropertyChanged(nameof(ViewInBrowserEnabled));
            }
        }

        ObservableCollection<string> repoTags;
        public ObservableCollection<string> RepoTags
        {
            get { return repoTags; }
            set
            {
                if(value != repoTags)
                {
                    repoTags = value;
                    OnPropertyChanged("RepoTags");
                }
            }
        }
        ObservableCollection<string> repoNestedNames;
        public ObservableCollection<string> RepoNestedNames
        {
            get { return repoNestedNames; }
            set
            {
                if(value != repoNestedNames)
                {
                    repoNestedNames = value;
                    OnPropertyChanged("RepoNestedNames");
                }
            }
        }

        ObservableCollection<LocationDropDownItem> locationInfo;
        public ObservableCollection<LocationDropDownItem> LocationInfo
        {
            get { return locationInfo; }
            set
            {
                if(value != locationInfo)
                {
                    locationInfo = value;
                    OnPropertyChanged("LocationInfo");
                }
            }
        }

        ObservableCollection<string> repoPlugins;
        public ObservableCollection<string> RepoPlugins
        {
            get { return repoPlugins; }
            set
            {
                if(value != repoPlugins)
                {
                    repoPlugins = value;
                    OnPropertyChanged("RepoPlugins");
                }
            }
        }

        public ObservableCollection<string> Tags { get; set; }
        string currentTag;

        public string CurrentTag
        {
            get { return currentTag; }
            set
            {
                if(value != currentTag)
                {
                    currentTag = value;
                    OnPropertyChanged("CurrentTag");
                }
            }
        }

        public ObservableCollection<string> NestedNames { get; set; }
        string currentNestedName;
        public string CurrentNestedName
        {
            get { return currentNestedName; }
            set
            {
                if(value != currentNestedName)
                {
                    currentNestedName = value;
                    OnPropertyChanged("CurrentNestedName");
                }
            }
        }

        public ObservableCollection<string> Plugins { get; set; }

        string currentPlugin;
        public string CurrentPlugin
        {
            get { return currentPlugin; }
            set
            {
                if(value != currentPlugin)
                {
                    currentPlugin = value;
                    OnPropertyChanged("CurrentPlugin");
                }
            }
        }

        public ObservableCollection<string> AddedRepositories { get; set; }

        LocationDropDownItem currentLocation;
        public LocationDropDownItem CurrentLocation
        {
            get { return currentLocation; }
            set
            {
                if(value != currentLocation)
                {
                    currentLocation = value;
                    OnPropertyChanged("CurrentLocation");
                }
            }
        }

        List<SearchResultViewModel> searchResults;
        public List<SearchResultViewModel> SearchResults
        {
            get { return searchResults; }
            set
            {
                searchResults = value;
                OnPropertyChanged("SearchResults");
            }
        }

        SearchResultViewModel selectedSearchResult;
        public SearchResultViewModel SelectedSearchResult
        {
            get { return selectedSearchResult; }
            set
            {
                // Setting null restores the persistent warning, so an earlier success message does
                // not stay under a new selection.
                NoteAtBottom = null;
                selectedSearchResult = value;
                OnPropertyChanged("SelectedSearchResult");
                OnPropertyChanged("ChangeMaintainerEnabled");
                OnPropertyChanged("ChangeMaintainerVisibility");
                OnPropertyChanged("RemoveDefinitionEnabled");
                OnPropertyChanged("RemoveDefinitionVisibility");
                OnPropertyChanged("ImportAsClusterEnabled");
                OnPropertyChanged("ImportAsSnippetEnabled");
                OnPropertyChanged("ImportAsScriptEnabled");
                OnPropertyChanged("ImportAsHopsEnabled");

                // History loading starts only for a real row; clearing the selection leaves the
                // old history in place until UpdateSearch resets it.
                if(selectedSearchResult != null)
                    StartSelectedHistory();
            }
        }

        List<ResultItemHistoryViewModel> resultItemHistory;
        public List<ResultItemHistoryViewModel> ResultItemHistory
        {
            get { return resultItemHistory; }
            set
            {
                resultItemHistory = value;
                OnPropertyChanged("ResultItemHistory");
            }
        }

        ResultItemHistoryViewModel resultItemHistorySelection;
        public ResultItemHistoryViewModel ResultItemHistorySelection
        {
            get { return resultItemHistorySelection; }
            set
            {
                // The import and download enabled states depend on the chosen version, so they are
                // re-announced with it.
                resultItemHistorySelection = value;
                OnPropertyChanged("ResultItemHistorySelection");
                OnPropertyChanged("DownloadAndOpenEnabled");
                OnPropertyChanged("ImportAsClusterEnabled");
                OnPropertyChanged("ImportAsHopsEnabled");
                OnPropertyChanged("ImportAsSnippetEnabled");
                OnPropertyChanged("ImportAsScriptEnabled");
            }
        }

        bool displayFile = true;
        public bool DisplayFile
        {
            get { return displayFile; }
            set
            {
                // Each display checkbox reruns the search; how the four flags combine is decided
                // in UpdateSearch.
                displayFile = value;
                OnPropertyChanged("DisplayFile");
                UpdateSearch();
            }
        }
        bool displayClusterable = true;
        public bool DisplayClusterable
        {
            get { return displayClusterable; }
            set
            {
                displayClusterable = value;
                OnPropertyChanged("DisplayClusterable");
                UpdateSearch();
            }
        }
        bool displayHopable;
        public bool DisplayHopable
        {
            get { return displayHopable; }
            set
            {
                displayHopable = value;
                OnPropertyChanged("DisplayHopable");
                UpdateSearch();
            }
        }

        bool displayCode = true;
        public bool DisplayCode
        {
            get { return displayCode; }
            set
            {
                displayCode = value;
                OnPropertyChanged("DisplayCode");
                UpdateSearch();
            }
        }

        string descriptionMarkdown;
        public string DescriptionMarkdown
        {
            get
            {
                // With a row selected but no description, a fixed placeholder is shown; with no
                // row, an empty string. The view-in-browser check reads the field instead of this
                // getter, so the placeholder never enables it.
                if(selectedSearchResult != null)
                {
                    if(!string.IsNullOrEmpty(descriptionMarkdown))
                        return descriptionMarkdown;

                    return "(No description written yet for this file or cluster)";
                }
                else
                    return "";
            }
            set
            {
                descriptionMarkdown = value;
                OnPropertyChanged("DescriptionMarkdown");
            }
        }

        public Visibility ImportSnippetVisibility
        {
            get
            {
                // Each button hides while its operation runs, and the paired progress property is
                // derived from the button's visibility so the two always switch together.
                return isImportingSnippet ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        public Visibility ImportSnippetProgressVisibility => ImportSnippetVisibility.Not();

        public Visibility ImportScriptVisibility
        {
            get
            {
                return isImportingScript ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        public Visibility ImportScriptProgressVisibility => ImportScriptVisibility.Not();

        public Visibility ImportClusterVisibility
        {
            get
            {
                return isImportingCluster ?
                    Visibility.Collapsed : Visibility.Visible;
            }
        }
        public Visibility ImportClusterProgressVisibility => ImportClusterVisibility.Not();

        public Visibility ImportHopsVisibility
        {
            get
            {
                return isImportingHops ?
                    Visibility.Collapsed : Visibility.Visible;
            }
        }
        public Visibility ImportHopsProgressVisibility => ImportHopsVisibility.Not();

        public Visibility DownloadVisibility
        {
            get
            {
                return isDownloadingDocument ?
                    Visibility.Collapsed : Visibility.Visible;
            }
        }
        public Visibility DownloadProgressVisibility => DownloadVisibility.Not();

        /// <summary>
        /// Snippet import is for definition files only and is blocked while a download, Hops,
        /// cluster or script import is running.
        /// </summary>
        public bool ImportAsSnippetEnabled =>
            selectedSearchResult != null &&
            resultItemHistorySelection != null &&
            selectedSearchResult.ContentFormat == ContentFormat.GhFile &&
            !isDownloadingDocument &&
            !isImportingHops &&
            !isImportingCluster &&
            !isImportingScript;

        /// <summary>
        /// Script import is for every format other than definition files.
        /// </summary>
        public bool ImportAsScriptEnabled =>
            selectedSearchResult != null &&
            resultItemHistorySelection != null &&
            selectedSearchResult.ContentFormat != ContentFormat.GhFile &&
            !isDownloadingDocument &&
            !isImportingHops &&
            !isImportingCluster &&
            !isImportingSnippet;

        /// <summary>
        /// Cluster import additionally needs the chosen version itself to be clusterable, not only
        /// the row.
        /// </summary>
        public bool ImportAsClusterEnabled =>
            selectedSearchResult != null &&
            resultItemHistorySelection != null &&
            selectedSearchResult.ContentFormat == ContentFormat.GhFile &&
            resultItemHistorySelection.Clusterable &&
            !isDownloadingDocument &&
            !isImportingHops &&
            !isImportingSnippet &&
            !isImportingScript;

        /// <summary>
        /// Hops import additionally needs the chosen version to be hopable.
        /// </summary>
        public bool ImportAsHopsEnabled =>
            selectedSearchResult != null &&
            resultItemHistorySelection != null &&
            selectedSearchResult.ContentFormat == ContentFormat.GhFile &&
            resultItemHistorySelection.Hopable &&
            !isDownloadingDocument &&
            !isImportingCluster &&
            !isImportingSnippet &&
            !isImportingScript;

        /// <summary>
        /// Checks that a history list exists rather than that a version is chosen; DownloadAndOpen
        /// itself returns when no version is chosen.
        /// </summary>
        public bool DownloadAndOpenEnabled =>
            selectedSearchResult != null &&
            resultItemHistory != null &&
            selectedSearchResult.ContentFormat == ContentFormat.GhFile &&
            !isImportingCluster &&
            !isImportingHops &&
            !isImportingSnippet &&
            !isImportingScript;

        public bool EnableClearNestedNames => NestedNames != null && NestedNames.Any();
        public bool EnableClearTags => Tags != null && Tags.Any();
        public bool EnableClearRepositories => AddedRepositories != null && AddedRepositories.Any();
        public bool EnableClearPlugins => Plugins != null && Plugins.Any();

        /// <summary>
        /// Closing is blocked only during a download, a cluster import or a Hops import.
        /// </summary>
        public bool CloseEnabled => !isDownloadingDocument && !isImportingCluster && !isImportingHops;
        public Visibility DisplayHopableVisibility => !isHopsInstalled ? Visibility.Collapsed : Visibility.Visible;
        public Visibility LoadFromLocalVisibility => Visibility.Collapsed;

        /// <summary>
        /// Shown until Load replaces it, either with a guard message or with the persistent
        /// warning.
        /// </summary>
        string noteAtBottom = "Loading data from the library ...";
        public string NoteAtBottom
        {
            get { return noteAtBottom; }
            set
            {
                // Null falls back to the expired-token warning, so clearing the note never hides
                // that warning.
                noteAtBottom = value ?? persistentWarning;
                OnPropertyChanged(nameof(NoteAtBottomColour));
                OnPropertyChanged(nameof(NoteAtBottom));
            }
        }

        public string NoteAtBottomColour
        {
            get
            {
                // Green only for notes beginning with "Successfully ", as the import and download
                // messages do; everything else, including empty, is black.
                return string.IsNullOrEmpty(noteAtBottom) || !noteAtBottom.StartsWith("Successfully ") ? Color.Black.Name : Color.Green.Name;
            }
        }

        public string NoteAtBottomTooltip => persistentWarningTooltip;

        string persistentWarning;
        string persistentWarningTooltip;

        public Visibility ExpandCriteriaVisibility
        {
            get
            {
                return expanded ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        public Visibility CollapseCriteriaVisibility => ExpandCriteriaVisibility.Not();

        public async Task Load()
        {
            // Library log lines can arrive from any thread, so the callback posts them to the UI
            // thread before they become the status note.
            System.Action<string> updateLogOnUi = l =>
                {
                    NoteAtBottom = l;
                };
            cc.LogCallback = l =>
                {
                    Helper.RunOnUiThread(() =>
                        {
                            updateLogOnUi(l);
                        });
                };
            // The culture used to format dates and numbers in result and history rows.
            realCultureInfo = RegionAndLanguageHelper.RealLocalCulture;
            // Each guard below returns early with a message; isLoading then stays true, so the
            // search fields remain disabled and UpdateSearch does nothing.
            if(rsm == null)
            {
                NoteAtBottom = "At least one connection is not authenticated.  Please authenticate using the Settings window";
                return;
            }
            if(rsm.AuthenticationContexts.Count == 0)
            {
                NoteAtBottom = "No saved connections.  Please add a connection to a repo using the Settings window";
                return;
            }
            // A non-token connection that is not authenticated stops loading entirely, while
            // expired tokens only produce a warning below.
            if(rsm.AuthenticationContexts.Any(ac => ac.State != AuthState.Authenticated && !ac.UsePat))
            {
                NoteAtBottom = "At least one connection is not authenticated.  Please authenticate using the Settings window";
                return;
            }
            // Build warning for expired PATs
            var expiredPats = rsm.AuthenticationContexts.Where(ac => ac.State != AuthState.Authenticated && ac.UsePat).ToList();
            // The warning is kept in persistentWarning so later resets of NoteAtBottom to null
            // show it again.
            if(expiredPats.Any())
            {
                var (warningMsg, warningTooltip) = BuildExpiredPatWarning(expiredPats);
                persistentWarning = warningMsg;
                persistentWarningTooltip = warningTooltip;
                NoteAtBottom = persistentWarning;
                OnPropertyChanged(nameof(NoteAtBottomTooltip));
            }
            // Time in milliseconds for each of the three fetches, keyed by the call name.
            var durations = new ConcurrentDictionary<string, int>();
            // The three fetches run at once. WhenAll below waits for all of them, so the later
            // awaits only read results that are already complete.
            var taskGetMetaData = Task.Run(async () =>
                {
                    var start = DateTime.Now;
                    var add = await rsm.GetMetaData();
                    durations.TryAdd(nameof(IRemoteStorageManager.GetMetaData), (int)(DateTime.Now - start).TotalMilliseconds);
                    return add;
                });
            var taskGetAllPreviousAuthorsInfo = Task.Run(async () =>
                {
                    var start = DateTime.Now;
                    var res = await rsm.GetAllLatestAuthoringInfo();
                    durations.TryAdd(nameof(IRemoteStorageManager.GetAllLatestAuthoringInfo), (int)(DateTime.Now - start).TotalMilliseconds);
                    return res;
                });
            var taskGetAllCurrentCollaboratorsInfo = Task.Run(async () =>
                {
                    var start = DateTime.Now;
                    var res = await rsm.GetAllCurrentCollaboratorsInfo();
                    durations.TryAdd(nameof(IRemoteStorageManager.GetAllCurrentCollaboratorsInfo), (int)(DateTime.Now - start).TotalMilliseconds);
                    return res;
                });
            await Task.WhenAll(taskGetAllPreviousAuthorsInfo, 
                taskGetMetaData, taskGetAllCurrentCollaboratorsInfo);

            // Authoring summaries arrive per location index. They are flattened into one
            // dictionary by slug, and their author names feed both the login map and the
            // per-location login sets.
            var prAuthorDateSummaryResults = await taskGetAllPreviousAuthorsInfo;
            Dictionary<string, PRAuthorDateSummary> prAuthorDateSummaryDict = null;
            if(prAuthorDateSummaryResults != null)
            {
                prAuthorDateSummaryDict = new Dictionary<string, PRAuthorDateSummary>();
                foreach(var lIndex in prAuthorDateSummaryResults.Keys)
                {
                    foreach(var prads in prAuthorDateSummaryResults[lIndex])
                    {
                        prAuthorDateSummaryDict.Upsert(prads.Slug, prads);
                        if(prads.AuthorNamesByLogin != null && prads.AuthorNamesByLogin.Any())
                        {
                            foreach(var login in prads.AuthorNamesByLogin.Keys)
                            {
                                if(UserNamesByLogin == null)
                                    UserNamesByLogin = new Dictionary<string, string>();
                                UserNamesByLogin.Upsert(login, prads.AuthorNamesByLogin[login]);
                                LoginsByLocationIndex.Upsert(lIndex, login);
                            }
                        }
                    }
                }
            }
            // Collaborator lists are applied after the authoring names; locations whose list is
            // null are skipped.
            var allCollaborators = await taskGetAllCurrentCollaboratorsInfo;
            if(allCollaborators != null)
            {
                if(UserNamesByLogin == null)
                    UserNamesByLogin = new Dictionary<string, string>();
                foreach(var lIndex in allCollaborators.Keys.Where(k => allCollaborators[k] != null))
                {
                    foreach(var uiItem in allCollaborators[lIndex])
                    {
                        UserNamesByLogin.Upsert(uiItem.Login, uiItem.Name);
                        LoginsByLocationIndex.Upsert(lIndex, uiItem.Login);
                    }
                }
            }
            var mdres = await taskGetMetaData;
            if(mdres != null)
            {
                // New positions start at the current list length so that each stored index matches
                // the entry's place in mds.
                int newIndex = mds.Count;
                foreach(var result in mdres)
                {
                    mds.Add(result.Item1);
                    // Item2 is the location index. A negative value means the entry has no
                    // location: it is still kept in mds, but it gets no location mapping and
                    // UpdateSearch leaves it out.
                    if(result.Item2 >= 0)
                    {
                        mdIndicesByLocationIndex.Upsert(result.Item2, newIndex);
                        locationIndexByMdIndex.Upsert(newIndex, result.Item2);
                        // Each location id is looked up once per location index and cached.
                        if(!locationIdByLocationIndex.ContainsKey(result.Item2))
                            locationIdByLocationIndex.Add(result.Item2, rsm.GetLocationByIndex(result.Item2).LocationId);
                        // Normalised key, for example "/Org/Repo/" becomes "org/repo".
                        mdIndicesByLocationId.Upsert(locationIdByLocationIndex[result.Item2].Trim('/').ToLower(), newIndex);
                    }
                    newIndex++;
                }
                // First pass over every entry: indexes name and slug, tags, plugins, author,
                // maintainer and original host.
                for(int i = 0; i < mds.Count; i++)
                {
                    mdIndicesByNameOrSlug.Upsert(mds[i].Slug, i);
                    // Names are trimmed and lowercased for lookup, so "  Beam Tool " is stored as
                    // "beam tool", with the original spelling kept for display.
                    var nameLower = mds[i].Name.Trim().ToLower();
                    mdIndicesByNameOrSlug.Upsert(nameLower, i);
                    nameBySlug.Upsert(mds[i].Slug, mds[i].Name);
                    nameNormalCaseByLower.Upsert(nameLower, mds[i].Name);
                    if(mds[i].Tags?.Count > 0)
                    {
                        // Tags are indexed lowercased and empty tags are skipped, so the tag
                        // filter is case-insensitive.
                        foreach(var tag in mds[i].Tags.Where(t => !string.IsNullOrEmpty(t)))
                        {
                            var ltag = tag.ToLower();
                            mdIndicesByTags.Upsert(ltag, i);
                            tagNormalCaseByLower.Upsert(ltag, tag);
                        }
                    }
                    if(mds[i].Plugins?.Count > 0)
                    {
                        // Plugins whose name contains "Grasshopper" are not offered as filters.
                        // The label includes the version, so "Foo" with version "1.2" becomes "Foo
                        // 1.2" and without a version stays "Foo"; each version is a separate
                        // filter entry.
                        foreach(var p in mds[i].Plugins.Where(p => !string.IsNullOrEmpty(p.Name) && !p.Name.Contains("Grasshopper")))
                        {
                            var pluginName = p.Name + (string.IsNullOrEmpty(p.Version) ? "" : " " + p.Version);
                            mdIndicesByPlugins.Upsert(pluginName, i);
                        }
                    }
                    // When an authoring summary exists, its last login key and its date replace
                    // the entry's own Author and DateTimeUtc.
                    if(prAuthorDateSummaryDict != null && prAuthorDateSummaryDict.ContainsKey(mds[i].Slug)
                        && prAuthorDateSummaryDict[mds[i].Slug] != null
                        && prAuthorDateSummaryDict[mds[i].Slug].AuthorNamesByLogin != null && prAuthorDateSummaryDict[mds[i].Slug].AuthorNamesByLogin.Any())
                    {
                        var authorLogin = prAuthorDateSummaryDict[mds[i].Slug].AuthorNamesByLogin.Keys.Last();
                        mds[i].Author = authorLogin;
                        mds[i].DateTimeUtc = prAuthorDateSummaryDict[mds[i].Slug].Date;
                    }

                    // Authors and maintainers are indexed by display name, and only when the login
                    // resolves to a non-null name in UserNamesByLogin.
                    if(!string.IsNullOrEmpty(mds[i].Author) && UserNamesByLogin.ContainsKey(mds[i].Author) && UserNamesByLogin[mds[i].Author] != null)
                    {
                        mdIndicesByAuthorName.Upsert(UserNamesByLogin[mds[i].Author], i);
                    }
                    if(!string.IsNullOrEmpty(mds[i].Maintainer) && UserNamesByLogin.ContainsKey(mds[i].Maintainer) && UserNamesByLogin[mds[i].Maintainer] != null)
                    {
                        mdIndicesByMaintainerName.Upsert(UserNamesByLogin[mds[i].Maintainer], i);
                    }
                    if(mds[i].OriginalHost != null)
                    {
                        mdIndicesByOriginalHost.Upsert(mds[i].OriginalHost.Name, i);
                    }

                }
            }
            // Second pass - Build up based on nested names
            if(mds != null)
            {
                // Needs nameBySlug complete from the first pass, because an entry can list a
                // nested slug that appears later in mds. Nested slugs not present in the library
                // are skipped.
                for(int i = 0; i < mds.Count; i++)
                {
                    if(mds[i].Nested?.Count > 0)
                    {
                        foreach(var nestedSlug in mds[i].Nested.Where(n => nameBySlug.ContainsKey(n.Slug)))
                        {
                            // Each nested reference is indexed under both its lowercase name and
                            // its raw slug, matching how the nested-name filter looks entries up.
                            var nn = nameBySlug[nestedSlug.Slug].ToLower();
                            if(!mdIndicesByNestedNameOrSlug.ContainsKey(nn))
                                mdIndicesByNestedNameOrSlug.Add(nn, new HashSet<int>());
                            mdIndicesByNestedNameOrSlug[nn].Add(i);
                            if(!mdIndicesByNestedNameOrSlug.ContainsKey(nestedSlug.Slug))
                                mdIndicesByNestedNameOrSlug.Add(nestedSlug.Slug, new HashSet<int>());
                            mdIndicesByNestedNameOrSlug[nestedSlug.Slug].Add(i);
                        }
                    }
                    // Every entry goes into exactly one set of each flag map, by its Clusterable
                    // and Hopable values.
                    mdIndicesByClusterable[mds[i].Clusterable].Add(i);
                    mdIndicesByHopable[mds[i].Hopable].Add(i);
                }
            }
            // Only keys that are lowercase names (present in nameNormalCaseByLower) survive, so
            // slug keys drop out. They are shown in their original spelling and sorted after
            // "(any)", and names of removed entries are left out.
            RepoNames = new ObservableCollection<string>(new[] { "(any)" }.Concat(mdIndicesByNameOrSlug.Keys
                .Where(k => !removedMdIndices.Any(ri => mds[ri].Name.Eq(k)) && nameNormalCaseByLower.ContainsKey(k))
                .Select(k => nameNormalCaseByLower[k])
                .OrderBy(k => k)));
            OnPropertyChanged(nameof(RepoNames));
            RepoAuthors = new ObservableCollection<string>(new[] { "(any)" }.Concat(mdIndicesByAuthorName.Keys.OrderBy(a => a)));
            OnPropertyChanged(nameof(RepoAuthors));
            RepoMaintainers = new ObservableCollection<string>(new[] { "(any)" }.Concat(mdIndicesByMaintainerName.Keys).OrderBy(r => r));
            OnPropertyChanged(nameof(RepoMaintainers));
            
            // The location dropdown comes from the constructor's snapshot, sorted by display text
            // after "(any)".
            var lv = new List<LocationDropDownItem> { new LocationDropDownItem("(any)") };
            lv.AddRange(locations?.Select(l => new LocationDropDownItem(l.LocationId, l.Label, l.LocationType, l.Owner))?.OrderBy(l => l.DisplayValue));
            locationInfo = new ObservableCollection<LocationDropDownItem>(lv);
            OnPropertyChanged(nameof(LocationInfo));
            RepoPlugins = new ObservableCollection<string>(new[] { "(any)" }.Concat(mdIndicesByPlugins.Keys).OrderBy(p => p));
            OnPropertyChanged(nameof(RepoPlugins));
            RepoOriginalHosts = new ObservableCollection<string>(new[] { "(any)" }.Concat(mdIndicesByOriginalHost.Keys).OrderBy(h => h));
            OnPropertyChanged(nameof(RepoOriginalHosts));
            // Chosen tags, nested names and plugins start empty, and their pickers are rebuilt
            // from the new indices.
            ResetTags();
            ResetNestedNames();
            ResetPlugins();
            // Must be cleared before UpdateSearch, which would otherwise return without building
            // results.
            isLoading = false;
            UpdateSearch();
            OnPropertyChanged(nameof(SearchFieldsEnabled));
            // Restores the persistent warning, or clears the loading text when there is none.
            NoteAtBottom = null;
            OnPropertyChanged(nameof(ChangeMaintainerEnabled));
            OnPropertyChanged(nameof(ChangeMaintainerVisibility));
            OnPropertyChanged(nameof(RemoveDefinitionEnabled));
            OnPropertyChanged(nameof(RemoveDefinitionVisibility));

        }

        /// <summary>
        /// Empties the chosen nested names. The picker lists only keys that are lowercase names,
        /// shown in original spelling and ordered by their lowercase key after the placeholder.
        /// </summary>
        void ResetNestedNames()
        {
            NestedNames = new ObservableCollection<string>();
            var sortedKeys = mdIndicesByNestedNameOrSlug.Keys.Where(k => nameNormalCaseByLower.ContainsKey(k)).OrderBy(k => k);
            RepoNestedNames = new ObservableCollection<string>(new[] { "(Select or type ...)" }.Concat(sortedKeys.Select(k => nameNormalCaseByLower[k])));
        }

        /// <summary>
        /// Empties the chosen tags and offers every indexed tag, in first-seen spelling, after the
        /// placeholder.
        /// </summary>
        void ResetTags()
        {
            Tags = new ObservableCollection<string>();
            var sortedTags = mdIndicesByTags.Keys.OrderBy(k => k);
            RepoTags = new ObservableCollection<string>(new[] { "(Select or type ...)" }.Concat(sortedTags.Select(k => tagNormalCaseByLower[k])));
        }

        /// <summary>
        /// Plugin labels are stored in display form already, so they are listed as they are.
        /// </summary>
        void ResetPlugins()
        {
            Plugins = new ObservableCollection<string>();
            var sortedPlugins = mdIndicesByPlugins.Keys.OrderBy(k => k);
            RepoPlugins = new ObservableCollection<string>(new[] { "(Select or type ...)" }.Concat(sortedPlugins));
        }

        /// <summary>
        /// Starts from every live entry allowed by the display checkboxes, then narrows the set by
        /// each active filter in turn through set intersection, and builds one row per remaining
        /// entry.
        /// </summary>
        void UpdateSearch()
        {
            if(isLoading)
                return;

            // Any existing history is dropped, since the new result list may no longer contain the
            // row it belonged to.
            if(ResultItemHistory != null || (mds?.Count ?? 0) == 0)
            {
                ResultItemHistorySelection = null;
                ResultItemHistory = null;
                OnPropertyChanged(nameof(ResultItemHistorySelection));
                OnPropertyChanged(nameof(ResultItemHistory));
            }
            if(mds == null || !mds.Any())
                return;

            var mdIndices = new HashSet<int>();
            for(int i = 0; i < mds.Count; i++)
            {
                // Adds those that aren't removed and are the right ContentFormat
                if(
                    mds[i] != null &&
                    mds[i].ContentFormat != ContentFormat.Invalid &&
                    (removedMdIndices == null || !removedMdIndices.Contains(i)))
                // This part filters based on 'Clusterable' and 'Hopable' checkboxes
                {
                    if(mds[i].ContentFormat == ContentFormat.GhFile)
                    {
                        // A definition file passes when one of its flags matches a ticked box. A
                        // file that is both clusterable and hopable shows if either box is ticked;
                        // one with neither flag needs DisplayFile.
                        if(mds[i].Clusterable && this.displayClusterable
                            || mds[i].Hopable && this.displayHopable
                            || (!mds[i].Clusterable && !mds[i].Hopable && this.displayFile))
                            mdIndices.Add(i);
                    }
                    else if(displayCode)
                        mdIndices.Add(i);
                }
            }
            // Values starting with "(" are placeholders such as "(any)" and apply no filter.
            if(!string.IsNullOrEmpty(currentName) && !currentName.StartsWith("("))
            {
                var currNameLower = currentName.Trim().ToLower();
                // An exact key narrows to that name or slug. Otherwise every key containing the
                // text is used, so "beam" matches a name "steel beam" and a slug "beam-tool".
                if(mdIndicesByNameOrSlug.ContainsKey(currNameLower))
                    mdIndices.IntersectWith(mdIndicesByNameOrSlug[currNameLower]);
                else
                {
                    mdIndices.IntersectWith(mdIndicesByNameOrSlug
                        .Where(kvp => kvp.Key.ToLower().Contains(currNameLower))
                        .SelectMany(kvp => kvp.Value));
                }
            }
            // An author or maintainer not found in the index applies no narrowing rather than
            // emptying the results.
            if(!string.IsNullOrEmpty(currentAuthor) && !currentAuthor.StartsWith("(")
                && mdIndicesByAuthorName.ContainsKey(currentAuthor))
            {
                mdIndices.IntersectWith(mdIndicesByAuthorName[currentAuthor]);
            }
            if(!string.IsNullOrEmpty(currentMaintainer) && !currentMaintainer.StartsWith("(")
                && mdIndicesByMaintainerName.ContainsKey(currentMaintainer))
            {
                mdIndices.IntersectWith(mdIndicesByMaintainerName[currentMaintainer]);
            }
            if(!string.IsNullOrEmpty(currentOriginalHost) && !currentOriginalHost.StartsWith("("))
            {
                // Keeps only entries whose original host slug maps, through the library's own
                // names, to the chosen host name; entries with no host are dropped.
                mdIndices.RemoveWhere(i => mds[i]?.OriginalHost?.Slug == null || !nameBySlug.ContainsKey(mds[i].OriginalHost.Slug) || !nameBySlug[mds[i].OriginalHost.Slug].Eq(currentOriginalHost));
            }
            // Every chosen tag must match, so the tags narrow by AND. A chosen tag missing from
            // the index is ignored. Only the first item is checked for a placeholder.
            if(Tags != null && Tags.Any() && !string.IsNullOrEmpty(Tags.First()) && !Tags.First().StartsWith("("))
            {
                foreach(var tag in Tags)
                {
                    var ltag = tag.ToLower();
                    if(mdIndicesByTags.ContainsKey(ltag))
                        mdIndices.IntersectWith(mdIndicesByTags[ltag]);
                }
            }
            // Nested names work like tags: all must be present, and unknown names are ignored.
            if(NestedNames != null && NestedNames.Any() && !string.IsNullOrEmpty(NestedNames.First()) && !NestedNames.First().StartsWith("("))
            {
                foreach(var nn in NestedNames)
                {
                    var lnn = nn.ToLower();
                    if(mdIndicesByNestedNameOrSlug.ContainsKey(lnn))
                        mdIndices.IntersectWith(mdIndicesByNestedNameOrSlug[lnn]);
                }
            }
            // Plugin labels are matched exactly and case-sensitively, unlike tags.
            if(Plugins != null && Plugins.Any() && !string.IsNullOrEmpty(Plugins.First()) && !Plugins.First().StartsWith("("))
            {
                foreach(var plugin in Plugins)
                {
                    if(mdIndicesByPlugins.ContainsKey(plugin))
                        mdIndices.IntersectWith(mdIndicesByPlugins[plugin]);
                }
            }
            // The dropdown's Url must equal a normalised location key; a location with no loaded
            // entries empties the results.
            if(currentLocation != null && !currentLocation.DisplayValue.StartsWith("("))
            {
                if(mdIndicesByLocationId.ContainsKey(currentLocation.Url))
                    mdIndices.IntersectWith(mdIndicesByLocationId[currentLocation.Url]);
                else
                    mdIndices.Clear();
            }
            var vms = new List<SearchResultViewModel>();
            foreach(var mdIndex in mdIndices)
            {
                // An entry loaded without a location (a negative location index) cannot be shown
                // or imported, so it is left out.
                if(!locationIndexByMdIndex.ContainsKey(mdIndex))
                    continue;
                var conn = rsm.GetLocationByIndex(locationIndexByMdIndex[mdIndex]);
                // Author and maintainer fall back to the raw login when no display name is known.
                var authorName = string.IsNullOrEmpty(mds[mdIndex].Author) || !UserNamesByLogin.ContainsKey(mds[mdIndex].Author)
                    ? mds[mdIndex].Author : UserNamesByLogin[mds[mdIndex].Author];
                var maintainerName = string.IsNullOrEmpty(mds[mdIndex].Maintainer) || !UserNamesByLogin.ContainsKey(mds[mdIndex].Maintainer)
                    ? mds[mdIndex].Maintainer : UserNamesByLogin[mds[mdIndex].Maintainer];
                var locationIndex = locationIndexByMdIndex.ContainsKey(mdIndex) ? locationIndexByMdIndex[mdIndex] : -1;
                var locationId = locationIdByLocationIndex[locationIndexByMdIndex[mdIndex]];
                var vm = new SearchResultViewModel(mds[mdIndex], locationId, conn.Label, conn.LocationType, conn.Owner, locationIndex, authorName, maintainerName, Tags, realCultureInfo);
                vms.Add(vm);
            }
            // Rows are first ordered by name, then reordered by the current sort column.
            SearchResults = vms.OrderBy(srvm => srvm.Name).ToList();
            SortResults();
        }

        void AddTag()
        {
            // A tag is accepted only if it has at least two characters, is not a placeholder, is
            // not already chosen, and exists in the index ignoring case.
            if(string.IsNullOrEmpty(this.currentTag) || currentTag.Length < 2 || currentTag.StartsWith("(")
                || (Tags != null && Tags.Contains(this.currentTag)) || !mdIndicesByTags.ContainsKey(currentTag.ToLower()))
                return;

            Tags.Add(currentTag);
            if(RepoTags != null && RepoTags.Contains(this.currentTag))
                RepoTags.Remove(this.currentTag);

            // Resets the picker to its first entry, the placeholder while it is still in the list.
            CurrentTag = RepoTags.First();
            OnPropertyChanged(nameof(Tags));
            OnPropertyChanged(nameof(RepoTags));
            OnPropertyChanged(nameof(EnableClearTags));
            UpdateSearch();
        }

        void RemoveTag(string tag)
        {
            // Removing a tag that is not chosen does nothing. A removed tag goes back into the
            // picker, which is rebuilt sorted.
            Tags.Remove(tag);
            if(!repoTags.Contains(tag))
            {
                repoTags.Add(tag);
                RepoTags = new ObservableCollection<string>(repoTags.OrderBy(x => x));
            }
            OnPropertyChanged(nameof(Tags));
            OnPropertyChanged(nameof(RepoTags));
            OnPropertyChanged(nameof(EnableClearTags));
            UpdateSearch();
        }
        void AddNestedName()
        {
            // Same acceptance rules as AddTag, checked against the nested-name index.
            if(string.IsNullOrEmpty(currentNestedName) || currentNestedName.Length < 2 || currentNestedName.StartsWith("(")
                || (NestedNames != null && NestedNames.Contains(currentNestedName)) || !mdIndicesByNestedNameOrSlug.ContainsKey(currentNestedName.ToLower()))
                return;

            NestedNames.Add(currentNestedName);
            if(RepoNestedNames != null && RepoNestedNames.Contains(currentNestedName))
                RepoNestedNames.Remove(currentNestedName);

            CurrentNestedName = RepoNestedNames.First();
            OnPropertyChanged(nameof(NestedNames));
            OnPropertyChanged(nameof(RepoNestedNames));
            OnPropertyChanged(nameof(EnableClearNestedNames));
            UpdateSearch();
        }

        void RemoveNestedName(string nn)
        {
            NestedNames.Remove(nn);
            // Returns the name to the picker and rebuilds it sorted, as RemoveTag does.
            if(!repoNestedNames.Contains(nn))
            {
                repoNestedNames.Add(nn);
                RepoNestedNames = new ObservableCollection<string>(repoNestedNames.OrderBy(x => x));
            }
            OnPropertyChanged(nameof(NestedNames));
            OnPropertyChanged(nameof(RepoNestedNames));
            OnPropertyChanged(nameof(EnableClearNestedNames));
            UpdateSearch();
        }

        void StartSelectedHistory()
        {
            // Cancels any load still running for an earlier selection before starting a new one.
            dataRetrievalTokenSource?.Cancel();
            dataRetrievalTokenSource = new CancellationTokenSource();
            ViewInBrowserEnabled = false;

            // The location is resolved here, on the calling thread.
            var location = rsm.GetLocationByIndex(selectedSearchResult.LocationIndex);
            // The token and the row are taken now, so a newer selection cancels this run and does
            // not change what it fetches.
            var ct = this.dataRetrievalTokenSource.Token;
            var selected = selectedSearchResult;
            Task.Run(async () =>
                {
                    try
                    {
                        if(ct.IsCancellationRequested)
                            return;
                        
                        // Both requests are started before either is awaited. The cancellation
                        // check after WhenAll drops results that arrive for a superseded
                        // selection.
                        var history = location.GetMetaDataHistory(selected.Slug, selected.ContentFormat);
                        var retrievedSummary = location.GetDescriptionMarkdown(selected.Slug);

                        await Task.WhenAll(history, retrievedSummary);
                        ct.ThrowIfCancellationRequested();

                        var data = history.Result;
                        var updateLogOnUi = new Action<List<MetaData>>((mds) =>
                        {
                            // Keeps one record per version, the one with the earliest DateTimeUtc.
                            // Records for v1, v2, v2 give two rows, and the last row in group
                            // order becomes the selected version.
                            var dataByVersion = mds?.GroupBy(m => m.Version)?.Select(g => g.OrderBy(m => m.DateTimeUtc)?.First())?.ToList();
                            ResultItemHistory = dataByVersion?.Select(md => new ResultItemHistoryViewModel(md, selected.LocationIndex, Tags, realCultureInfo))?.ToList();
                            ResultItemHistorySelection = ResultItemHistory?.Last();
                            DescriptionMarkdown = string.IsNullOrEmpty(retrievedSummary.Result) ? "" : retrievedSummary.Result;
                            var viewUrl = location.GetDescriptionViewInBrowserUrl(selected.Slug);
                            // Enabled only with real description text and a non-empty browser
                            // link.
                            var canViewInBrowser = !string.IsNullOrEmpty(this.descriptionMarkdown) && !string.IsNullOrEmpty(viewUrl);
                            ViewInBrowserEnabled = canViewInBrowser;
                        });
                        Helper.RunOnUiThread(() =>
                        {
                            updateLogOnUi(data);
                        });


                        // Raised from the background task itself, not inside RunOnUiThread.
                        RaiseResultsItemSelected();
                    }
                    catch(OperationCanceledException)
                    {
                        // Document retrieval was cancelled, nothing to do
                    }
                },
                this.dataRetrievalTokenSource.Token);
        }

        async void DownloadAndOpen()
        {
            if(resultItemHistorySelection == null)
                return;

            // Sets the busy flag and re-announces every state that depends on it before the
            // download starts.
            isDownloadingDocument = true;
            OnPropertyChanged(nameof(DownloadVisibility));
            OnPropertyChanged(nameof(DownloadProgressVisibility));
            OnPropertyChanged(nameof(CloseEnabled));
            OnPropertyChanged(nameof(ImportAsSnippetEnabled));
            OnPropertyChanged(nameof(ImportAsScriptEnabled));
            OnPropertyChanged(nameof(ImportAsClusterEnabled));
            OnPropertyChanged(nameof(ImportAsHopsEnabled));
            // The last argument is true here and for Hops, but false for cluster and snippet
            // imports.
            var downloadResult = await cc.DownloadHierarchy(selectedSearchResult.LocationIndex, resultItemHistorySelection.SNV, true);
            if(downloadResult != null && downloadResult.Success && !string.IsNullOrEmpty(downloadResult.FilePath))
            {
                // On success the downloaded file is opened and the dialog closes; on failure only
                // the busy state is reset and the dialog stays open.
                openIfNeededAndSwitchToFn(downloadResult.FilePath);
                isDownloadingDocument = false;
                CloseWindow();
                NoteAtBottom = "Successfully downloaded " + downloadResult.FilePath;
            }
            else
            {
                isDownloadingDocument = false;
                OnPropertyChanged(nameof(DownloadVisibility));
                OnPropertyChanged(nameof(DownloadProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
        }

        async void ImportAsCluster()
        {
            // Re-checks the chosen version, since a command can run without its enabled state
            // being consulted.
            if(resultItemHistorySelection == null || !resultItemHistorySelection.Clusterable)
                return;

            isImportingCluster = true;
            OnPropertyChanged(nameof(ImportClusterVisibility));
            OnPropertyChanged(nameof(ImportClusterProgressVisibility));
            OnPropertyChanged(nameof(CloseEnabled));
            OnPropertyChanged(nameof(DownloadAndOpenEnabled));
            OnPropertyChanged(nameof(ImportAsHopsEnabled));
            OnPropertyChanged(nameof(ImportAsSnippetEnabled));
            OnPropertyChanged(nameof(ImportAsScriptEnabled));
            var downloadResult = await cc.DownloadHierarchy(selectedSearchResult.LocationIndex, resultItemHistorySelection.SNV, false);
            if(downloadResult != null && downloadResult.Success && downloadResult.Hierarchy != null)
            {
                // The root document node of the downloaded hierarchy is placed with the version's
                // name, nickname and the loaded description.
                var instanceId = addClusterToActiveCanvasFn(downloadResult.Hierarchy.RootDocumentNode, 
                    resultItemHistorySelection.SNV.Name, resultItemHistorySelection.NickName, descriptionMarkdown, logger);
                if(instanceId != null)
                {
                    // Revisions of all descendant documents, with duplicates of the same slug and
                    // version collapsed to the first one found.
                    var latestRevisions = downloadResult.Hierarchy.RootDocumentNode.DescendantDocumentNodes
                        ?.Select(dn => dn.Revision)?.Where(r => r != null)?.GroupBy(r => new { r.Slug, r.Version })
                        ?.Select(g => g.FirstOrDefault());
                    RaiseClusterImported(downloadResult.Hierarchy.RootDocumentNode.Revision, latestRevisions, 
                        instanceId.Value, resultItemHistory.Max(h => h.Version) - resultItemHistorySelection.Version);
                    NoteAtBottom = string.Format("Successfully imported {0} v{1}", selectedSearchResult.Name, resultItemHistorySelection.Version);
                }
                // The busy flag is reset in both branches; a null instance id just ends without a
                // success note.
                isImportingCluster = false;
                OnPropertyChanged(nameof(ImportClusterVisibility));
                OnPropertyChanged(nameof(ImportClusterProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            else
            {
                isImportingCluster = false;
                OnPropertyChanged(nameof(ImportClusterVisibility));
                OnPropertyChanged(nameof(ImportClusterProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            // The other actions' enabled states are re-announced after either outcome.
            OnPropertyChanged(nameof(DownloadAndOpenEnabled));
            OnPropertyChanged(nameof(ImportAsHopsEnabled));
            OnPropertyChanged(nameof(ImportAsSnippetEnabled));
            OnPropertyChanged(nameof(ImportAsScriptEnabled));
        }
        async void ImportAsHops()
        {
            if(resultItemHistorySelection == null || !resultItemHistorySelection.Hopable)
                return;

            isImportingHops = true;
            OnPropertyChanged(nameof(ImportHopsVisibility));
            OnPropertyChanged(nameof(ImportHopsProgressVisibility));
            OnPropertyChanged(nameof(CloseEnabled));
            OnPropertyChanged(nameof(DownloadAndOpenEnabled));
            OnPropertyChanged(nameof(ImportAsClusterEnabled));
            OnPropertyChanged(nameof(ImportAsSnippetEnabled));
            OnPropertyChanged(nameof(ImportAsScriptEnabled));
            var downloadResult = await cc.DownloadHierarchy(selectedSearchResult.LocationIndex, this.resultItemHistorySelection.SNV, true);
            if(downloadResult != null && downloadResult.Success && downloadResult.Hierarchy != null)
            {
                // Hops takes the downloaded file path rather than the hierarchy, but a hierarchy
                // is still required for the nested revisions.
                var instanceId = addHopsToActiveCanvasFn(downloadResult.FilePath, resultItemHistorySelection.NickName, logger);

                if(instanceId != null)
                {
                    var latestRevisions = downloadResult.Hierarchy.RootDocumentNode.DescendantDocumentNodes
                        ?.Select(dn => dn.Revision)?.Where(r => r != null)?.GroupBy(r => new { r.Slug, r.Version })
                        ?.Select(g => g.FirstOrDefault());
                    RaiseHopsImported(downloadResult.Hierarchy.RootDocumentNode.Revision, latestRevisions, 
                        instanceId.Value, resultItemHistory.Max(h => h.Version) - resultItemHistorySelection.Version);
                    NoteAtBottom = string.Format("Successfully imported {0} v{1}", selectedSearchResult.Name, resultItemHistorySelection.Version);
                }
                isImportingHops = false;
                OnPropertyChanged(nameof(ImportHopsVisibility));
                OnPropertyChanged(nameof(ImportHopsProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            else
            {
                isImportingHops = false;
                OnPropertyChanged(nameof(ImportHopsVisibility));
                OnPropertyChanged(nameof(ImportHopsProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
        }
        async void ImportAsSnippet()
        {
            if(resultItemHistorySelection == null)
                return;

            isImportingSnippet = true;
            OnPropertyChanged(nameof(ImportSnippetVisibility));
            OnPropertyChanged(nameof(ImportSnippetProgressVisibility));
            OnPropertyChanged(nameof(CloseEnabled));
            OnPropertyChanged(nameof(DownloadAndOpenEnabled));
            OnPropertyChanged(nameof(ImportAsHopsEnabled));
            OnPropertyChanged(nameof(ImportAsClusterEnabled));
            OnPropertyChanged(nameof(ImportAsScriptEnabled));
            var downloadHierarchyResult = await cc.DownloadHierarchy(selectedSearchResult.LocationIndex, this.resultItemHistorySelection.SNV, false);
            if(downloadHierarchyResult != null && downloadHierarchyResult.Success && downloadHierarchyResult.Hierarchy != null)
            {
                // Stays null, so the snippet is placed without a colour value.
                string colourString = null;
                // The root revision travels to the canvas as an encoded JSON string.
                var snvString = downloadHierarchyResult.Hierarchy.RootDocumentNode.Revision.ToEncodedJsonString();
                var instanceIds = addSnippetToActiveCanvasFn(downloadHierarchyResult.Hierarchy, resultItemHistorySelection.NickName,
                    colourString, snvString, logger);
                // Success needs at least one placed instance.
                if(instanceIds != null && instanceIds.Any())
                {
                    var latestRevisions = downloadHierarchyResult.Hierarchy.RootDocumentNode.DescendantDocumentNodes
                        ?.Select(dn => dn.Revision)?.Where(r => r != null)?.GroupBy(r => new { r.Slug, r.Version })
                        ?.Select(g => g.FirstOrDefault());
                    RaiseSnippetImported(downloadHierarchyResult.Hierarchy.RootDocumentNode.Revision, latestRevisions, instanceIds);
                    NoteAtBottom = string.Format("Successfully imported {0} v{1}", selectedSearchResult.Name, resultItemHistorySelection.Version);
                }
                isImportingSnippet = false;
                OnPropertyChanged(nameof(ImportSnippetVisibility));
                OnPropertyChanged(nameof(ImportSnippetProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            else
            {
                isImportingSnippet = false;
                OnPropertyChanged(nameof(ImportSnippetVisibility));
                OnPropertyChanged(nameof(ImportSnippetProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
        }

        async void ImportAsScript()
        {
            if(resultItemHistorySelection == null)
                return;

            isImportingScript = true;
            OnPropertyChanged(nameof(ImportScriptVisibility));
            OnPropertyChanged(nameof(ImportScriptProgressVisibility));
            OnPropertyChanged(nameof(CloseEnabled));
            OnPropertyChanged(nameof(DownloadAndOpenEnabled));
            OnPropertyChanged(nameof(ImportAsHopsEnabled));
            OnPropertyChanged(nameof(ImportAsClusterEnabled));
            OnPropertyChanged(nameof(ImportAsSnippetEnabled));
            // Code entries are fetched as source text, not as a hierarchy.
            var downloadSourceCodeResult = await cc.DownloadSourceCode(selectedSearchResult.ContentFormat, selectedSearchResult.LocationIndex, this.resultItemHistorySelection.SNV);
            var location = this.rsm.GetLocationByIndex(this.selectedSearchResult.LocationIndex);
            var language = this.selectedSearchResult.ContentFormat;
            // The revision is built locally from the selected row and version, with the location
            // id as Url and a content path from Helper; it is built even when the download fails.
            var revision = new Revision
            {
                Slug = this.selectedSearchResult.Slug,
                Name = this.selectedSearchResult.Name,
                Version = this.resultItemHistorySelection.Version,
                Date = this.resultItemHistorySelection.PublishedDateTimeUtc,
                Url = location.LocationId,
                RelativePath = Helper.RelPath_Content(this.selectedSearchResult.ContentFormat, this.selectedSearchResult.Slug, 0)
            };
            var revisionString = revision.ToEncodedJsonString();
            if(downloadSourceCodeResult != null && downloadSourceCodeResult.Success && !string.IsNullOrEmpty(downloadSourceCodeResult.SourceCode))
            {
                var instanceId = addScriptToActiveCanvasFn(language, downloadSourceCodeResult.SourceCode, resultItemHistorySelection.NickName, descriptionMarkdown, revisionString, logger);
                if(instanceId != null)
                {
                    RaiseScriptImported(revision, instanceId.Value, resultItemHistory.Max(h => h.Version) - resultItemHistorySelection.Version);
                    NoteAtBottom = string.Format("Successfully imported {0} v{1}", selectedSearchResult.Name, resultItemHistorySelection.Version);
                }
                isImportingScript = false;
                OnPropertyChanged(nameof(ImportScriptVisibility));
                OnPropertyChanged(nameof(ImportScriptProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
            else
            {
                isImportingScript = false;
                OnPropertyChanged(nameof(ImportScriptVisibility));
                OnPropertyChanged(nameof(ImportScriptProgressVisibility));
                OnPropertyChanged(nameof(CloseEnabled));
            }
        }

        void ClearAllNestedNames()
        {
            if(NestedNames != null)
            {
                // Resetting rebuilds the picker from the full index, so earlier chosen names
                // reappear there.
                ResetNestedNames();
                OnPropertyChanged(nameof(NestedNames));
                OnPropertyChanged(nameof(EnableClearNestedNames));
                UpdateSearch();
            }
        }

        void ClearAllTags()
        {
            if(Tags != null)
            {
                ResetTags();
                OnPropertyChanged(nameof(Tags));
                OnPropertyChanged(nameof(EnableClearTags));
                UpdateSearch();
            }
        }
        void AddPlugin()
        {
            // Same acceptance rules as AddTag, but the label must match a plugin key exactly.
            if(string.IsNullOrEmpty(currentPlugin) || currentPlugin.Length < 2 || currentPlugin.StartsWith("(")
                || (Plugins != null && Plugins.Contains(currentPlugin)) || !mdIndicesByPlugins.ContainsKey(currentPlugin))
                return;

            Plugins.Add(currentPlugin);
            if(RepoPlugins != null && RepoPlugins.Contains(currentPlugin))
                RepoPlugins.Remove(currentPlugin);

            CurrentPlugin = RepoPlugins.First();
            OnPropertyChanged(nameof(Plugins));
            OnPropertyChanged(nameof(RepoPlugins));
            OnPropertyChanged(nameof(EnableClearPlugins));
            UpdateSearch();
        }

        void RemovePlugin(string plugin)
        {
            Plugins.Remove(plugin);
            // Returns the plugin to the picker and rebuilds it sorted.
            if(!repoPlugins.Contains(plugin))
            {
                repoPlugins.Add(plugin);
                RepoPlugins = new ObservableCollection<string>(repoPlugins.OrderBy(x => x));
            }
            OnPropertyChanged(nameof(Plugins));
            OnPropertyChanged(nameof(RepoPlugins));
            OnPropertyChanged(nameof(EnableClearPlugins));
            UpdateSearch();
        }
        void ClearAllPlugins()
        {
            if(Plugins != null)
            {
                ResetPlugins();
                OnPropertyChanged(nameof(Plugins));
                OnPropertyChanged(nameof(EnableClearPlugins));
                UpdateSearch();
            }
        }

        /// <summary>
        /// Only switches which of the expand and collapse controls is shown; no filter values
        /// change.
        /// </summary>
        void ExpandCriteria()
        {
            expanded = true;
            OnPropertyChanged(nameof(ExpandCriteriaVisibility));
            OnPropertyChanged(nameof(CollapseCriteriaVisibility));
        }

        void CollapseCriteria()
        {
            expanded = false;
            OnPropertyChanged(nameof(ExpandCriteriaVisibility));
            OnPropertyChanged(nameof(CollapseCriteriaVisibility));
        }

        private void ViewInBrowser()
        {
            // Needs a selected row; the link is resolved again at the time of the click.
            var locationIndex = selectedSearchResult.LocationIndex;
            var location = this.rsm.GetLocationByIndex(locationIndex);
            var descriptionUrl = location.GetDescriptionViewInBrowserUrl(selectedSearchResult.Slug);
            if(!string.IsNullOrEmpty(descriptionUrl))
            {
                DefinitionLibrary.Shared.Extensions.OpenInBrowser(descriptionUrl);
            }
        }

        /// <summary>
        /// Clicking the current column flips the direction; clicking another starts it ascending.
        /// From Name ascending, clicking Name gives descending, and then clicking LatestPublishDate
        /// gives that column ascending.
        /// </summary>
        public void ToggleColumnSort(string sortBy)
        {
            // If we are already sorting by this column, reverse the sort order
            if(_currentSortColumn == sortBy)
            {
                _isSortAscending = !_isSortAscending;
            } 
            else
            {
                // New column sorting, set as default ascending
                _currentSortColumn = sortBy;
                _isSortAscending = true;
            }

            SortResults();

            // Use to refresh arrows on the Search Results headers when sorting
            OnPropertyChanged(nameof(NameHeaderText));
            OnPropertyChanged(nameof(LanguageHeaderText));
            OnPropertyChanged(nameof(VersionsHeaderText));
            OnPropertyChanged(nameof(LocationHeaderText));
            OnPropertyChanged(nameof(PlatformHeaderText));
            OnPropertyChanged(nameof(DateHeaderText));
            OnPropertyChanged(nameof(AuthorMaintainerHeaderText));
            OnPropertyChanged(nameof(TagsHeaderText));
            OnPropertyChanged(nameof(PluginsHeaderText));
            OnPropertyChanged(nameof(OwnerHeaderText));
        }

        public void SortResults()
        {
            // Get property info based on what header column the user desires to sort by
            var propertyInfo = typeof(SearchResultViewModel).GetProperty(_currentSortColumn);
            if(propertyInfo == null)
            {
                if(logger != null)
                    logger.Log("Property does not exist on SearchResultViewModel", new object[] { "Property", _currentSortColumn });
                return;
            }

            if(SearchResults != null && SearchResults.Any())
            {
                // Lists of items that need a tertiary sort after primary sort
                if(_currentSortColumn == "Tags" || _currentSortColumn == "Plugins")
                {
                    // List columns are compared element by element with MultiLevelComparer.
                    Func<SearchResultViewModel, IEnumerable<string>> selector;

                    if (_currentSortColumn == "Tags")
                    {
                        selector = (sr => sr.Tags);
                    }
                    else
                    {
                        selector = (sr => sr.Plugins);
                    }

                    SearchResults = _isSortAscending
                    ? SearchResults.OrderBy(sr => selector(sr), new MultiLevelComparer()).ToList()
                    : SearchResults.OrderByDescending(sr => selector(sr), new MultiLevelComparer()).ToList();
                }
                // Tags then receive a second full sort by the comma-joined list. OrderBy is
                // stable, so the comparer order above decides only among rows whose joined tags
                // are equal.
                if (_currentSortColumn == "Tags")
                {
                    SearchResults = _isSortAscending
                   ? SearchResults.OrderBy(sr => String.Join(", ", sr.Tags)).ToList()
                   : SearchResults.OrderByDescending(sr => String.Join(", ", sr.Tags)).ToList();
                }
                // The LatestPublishDate is a string for the UI, so we need to sort by its DateTime version instead
                else if (_currentSortColumn == "LatestPublishDate")
                {
                    SearchResults = _isSortAscending
                    ? SearchResults.OrderBy(sr => sr.LatestPublishDateTime).ToList()
                    : SearchResults.OrderByDescending(sr => sr.LatestPublishDateTime).ToList();
                }
                else
                {
                    SearchResults = _isSortAscending
                    ? SearchResults.OrderBy(sr => propertyInfo.GetValue(sr) as IComparable ?? propertyInfo.GetValue(sr)?.ToString()).ToList()
                    : SearchResults.OrderByDescending(sr => propertyInfo.GetValue(sr) as IComparable ?? propertyInfo.GetValue(sr)?.ToString()).ToList();
                }

                OnPropertyChanged(nameof(SearchResults));
            }
        }

        /// <summary>
        /// With Versions as the current column ascending, GenerateHeaderText("Versions", "Ver.")
        /// returns "Ver. ▲"; when the column is not current it returns "Ver.".
        /// </summary>
        private string GenerateHeaderText(string columnName, string baseContent = null)
        {
            if(_currentSortColumn.Eq(columnName))
            {
                return _isSortAscending ? (baseContent ?? columnName) + " ▲" : (baseContent ?? columnName) + " ▼";
            }
            return baseContent ?? columnName;
        }

        /// <summary>
        /// Builds the status text and an optional tooltip for expired tokens. A single token gets a
        /// named message. Several get a count, with every affected label listed in the tooltip.
        /// </summary>
        private (string warningMessage,string warningTooltipMessage) BuildExpiredPatWarning(List<IAuthenticationContext> expiredPats)
        {
            if(expiredPats.Count == 1)
            {
                var ac = expiredPats[0];
                // The token's own label is preferred; failing that, its location labels, and
                // failing those, its login or "unknown".
                var pr = this.rsm.GetLabel(ac);
                if(!string.IsNullOrEmpty(pr))
                    return ("Personal Access Token for '" + pr + "' is invalid or expired.", null);

                var labels = rsm.GetRemoteStorageLocations(ac)
                    .Select(l => l.Label)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .ToList();
                if(labels.Count == 0)
                    return ("Personal Access Token for '" + (ac.UserInfo?.Login ?? "unknown") + "' is invalid or expired.", null);
                if(labels.Count == 1)
                    return ("Personal Access Token for '" + labels[0] + "' is invalid or expired.", null);
                // With labels "A", "B" and "C" the message names "'A' and 2 more", and the tooltip
                // lists all three on separate lines.
                var first = $"'{labels[0]}' and {labels.Count - 1} more";
                var tooltip = string.Join("\n", labels);
                return ("Personal Access Token for " + first + " is invalid or expired.", tooltip);
            }

            // Each context adds its own label, else all its location labels, else its login or
            // "unknown".
            var allLabels = new List<string>();
            foreach(var ac in expiredPats)
            {
                var pr = rsm.GetLabel(ac);
                if(!string.IsNullOrEmpty(pr))
                {
                    allLabels.Add(pr);
                    continue;
                }

                var labels = rsm.GetRemoteStorageLocations(ac)
                    .Select(l => l.Label)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .ToList();
                if(labels.Any())
                    allLabels.AddRange(labels);
                else
                    allLabels.Add(ac.UserInfo?.Login ?? "unknown");
            }
            // The count is of tokens, not labels: two tokens with three labels give "2 Personal
            // Access Tokens" and a three-line tooltip.
            var msg = $"{expiredPats.Count} Personal Access Tokens are invalid or expired.";
            var tip = string.Join("\n", allLabels);
            return (msg, tip);
        }
    }
}
