/*
 * Acts as the bindable row model for one publish candidate in a publishing list, deriving each
 * label, visibility and enabled flag from the candidate's publish type, progress and metadata. The
 * constructor stores the candidate, canvas context and positioner, builds the commands and calls
 * Load, which fills locations and tags and registers canvas navigations under the row's index as a
 * string. Library slugs and tags arrive later through SetRepoInfo and UpsertRepoInfo; until then
 * names, tags and publishing stay locked, and CheckName turns the slugs into the uniqueness flag
 * that PublishEnabled reads. Publishing goes through the canvas context, raises Published on
 * success and then hands control to the parent callback.
 */
using DefinitionLibrary.Shared;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static DefinitionLibrary.Shared.Extensions;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// Most getters read Cand directly, so the constructor must receive a non-null candidate for
    /// them to work; after a change made outside a setter, RefreshPublishRow re-raises every
    /// property so the view reads them again.
    /// </summary>
    public class PublishCandidateViewModel : BasePublishViewModel
    {
        /// <summary>
        /// Shared with the canvas context, which keeps this same candidate at OriginalIndex in its
        /// PublishCandidates list.
        /// </summary>
        private IPublishCandidate Cand;
        private ICanvasPositioner cp;
        private ICanvasContext cc;
        /// <summary>
        /// Awaited at the end of Publish, after the row has re-raised its properties, so the parent
        /// sees the final publish state.
        /// </summary>
        private readonly Func<PublishCandidateViewModel, Task> ParentPostPublishCallback;
        /// <summary>
        /// Called after each canvas navigation step, so the parent can react to the move.
        /// </summary>
        private readonly Action ParentNaviationCallback;

        /// <summary>
        /// Slugs already in the library; CheckName compares the slug of the new name against this
        /// set, and null means no slug counts as taken.
        /// </summary>
        private HashSet<string> librarySlugs;
        /// <summary>
        /// Library tags the user may pick from; RemoveTag uses it to decide whether a removed tag
        /// goes back into the suggestions.
        /// </summary>
        private HashSet<string> originalLibraryTags;
        private List<IRemoteStorageLocation> locations;
        /// <summary>
        /// Set once by SetRepoInfo; gates name editing, tags and PublishEnabled.
        /// </summary>
        private bool repoDataRetrieved = false;
        /// <summary>
        /// Written only by CheckName; read by PublishEnabled and PublishButtonExplanation.
        /// </summary>
        private bool uniqueName = false;
        private IFileLogger logger;

        // Used in the GUI for view/hide details.
        private bool detailsExpanded = false;

        /// <summary>
        /// Raised only after the canvas context reports a successful publish, carrying a
        /// PublishSetEventArgs.
        /// </summary>
        public event EventHandler Published;

        /// <summary>
        /// Gathers the instance ids of every parent container of the published nodes, removes
        /// duplicates, and passes them with the nodes' group ids so listeners know which containers
        /// may need reformatting.
        /// </summary>
        private void RaiseClusterPublished(int originalIndex)
        {
            var c = cc.PublishCandidates[originalIndex];

            List<Guid> potentialContainersToReformat = new List<Guid>();
            List<Guid> potentialExplodedComponentsToReformat = new List<Guid>();
            foreach (var n in c.Nodes)
            {
                var nodeAncestorContainers = n.AncestorContainerNodes;
                if (nodeAncestorContainers is not null && nodeAncestorContainers.Any())
                {
                    potentialExplodedComponentsToReformat.AddRange(nodeAncestorContainers.Select(c => c.InstanceId));
                }

                if (n.ParentContainers is not null && n.ParentContainers.Any())
                {
                    potentialContainersToReformat.AddRange(n.ParentContainers.Select(c => c.InstanceId).Where(id => true));
                }
            }

            Published?.Invoke(this, new PublishSetEventArgs(originalIndex, potentialContainersToReformat.Distinct(), c.Nodes.Select(n => n.GroupId)));
        }


        public ICommand RemoveTagCommand { get; }
        public ICommand AddTagCommand { get; }

        public ICommand PreviousLocationCommand { get; }
        public ICommand NextLocationCommand { get; }
        public ICommand PublishCommand { get; }
        public ICommand CheckNameCommand { get; }
        public ICommand ConvertToUpdateCommand { get; }
        public ICommand ConvertToForkCommand { get; }


        /// <summary>
        /// Serves two roles: the index into cc.PublishCandidates and, as a string, the key for
        /// every positioner call.
        /// </summary>
        private int originalIndex = -1;
        public int OriginalIndex => originalIndex;

        public void RefreshPublishRow()
        {
            NotifyAllPropertiesChanged();
        }

        /// <summary>
        /// Uses reflection over the runtime type, so properties declared in the base class are
        /// raised too; it is used after changes that affect many derived values at once.
        /// </summary>
        public void NotifyAllPropertiesChanged()
        {
            var properties = this.GetType().GetProperties();
            foreach (var pr in properties)
            {
                OnPropertyChanged(pr.Name);
            }
        }


        public void SetConnectionSummary(string value)
        {
            CheckNameResult = value;
        }


        /// <summary>
        /// Prefers the new metadata's slug and falls back to the latest published slug; returns
        /// null only when there is no candidate.
        /// </summary>
        public string GetSlug()
        {
            if (Cand is null)
            {
                return null;
            }

            return Cand.NewMetaData is not null ? Cand.NewMetaData.Slug : Cand.LatestMetaData.Slug;
        }


        /// <summary>
        /// A null argument keeps whatever was there before. Every call marks the repo data as
        /// retrieved, re-raises the properties gated on it, and re-runs CheckName against the new
        /// slug set.
        /// </summary>
        public void SetRepoInfo(HashSet<string> slugs, IEnumerable<string> tags)
        {
            if (tags is not null) RepoTags = new ObservableCollection<string>(tags);
            if (slugs is not null) librarySlugs = slugs;

            repoDataRetrieved = true;
            OnPropertyChanged(nameof(BottomLineNameEditable));
            OnPropertyChanged(nameof(TopLineNameEditable));
            OnPropertyChanged(nameof(EnableTags));
            CheckName();
        }


        /// <summary>
        /// Merges a just-published slug and its tags into the cached library data so sibling rows
        /// see the name as taken. Nothing is merged when the slug is empty; the tags are merged
        /// only when there are any.
        /// </summary>
        public void UpsertRepoInfo(string justPublishedNewSlug, IEnumerable<string> justPublishedTags)
        {
            // The guard is a null-or-empty check on the slug, which covers both null and empty
            // strings.
            if (string.IsNullOrEmpty(justPublishedNewSlug)) return;

            // A slug is added only when a slug set already exists; afterwards CheckName runs, so a
            // row whose name slugs to the just-published slug now reports the name as taken.
            if (librarySlugs != null && !librarySlugs.Contains(justPublishedNewSlug)) librarySlugs.Add(justPublishedNewSlug);
            if (justPublishedTags == null || !justPublishedTags.Any())
            {
                CheckName();
                return;
            }

            if (RepoTags == null)
            {
                RepoTags = new ObservableCollection<string>(justPublishedTags.OrderBy(t => t));
            }
            else
            {
                // Merges through a set so repeated tags collapse, then rebuilds a sorted
                // collection. Assigning RepoTags also adds to the original library tag set.
                var tempRepoTags = new HashSet<string>(RepoTags);
                foreach (var t in justPublishedTags)
                {
                    if (!tempRepoTags.Contains(t)) tempRepoTags.Add(t);
                }
                RepoTags = new ObservableCollection<string>(tempRepoTags.OrderBy(t => t));
            }
            OnPropertyChanged(nameof(RepoTags));
            CheckName();
        }


        /// <summary>
        /// An empty node list passes All, so with no nodes and no example revision this is true; a
        /// null node list gives false.
        /// </summary>
        public bool AllNodesArePotentialSnippets => Cand == null ? false : (ExampleRevision is null && (Cand.Nodes?.All(n => n is ISnippetDocumentNode) ?? false));

        /// <summary>
        /// Taken from the first node only; other nodes' revisions are not considered.
        /// </summary>
        public override Shared.Revision ExampleRevision => (Cand == null || Cand.Nodes == null) ? null : Cand.Nodes.FirstOrDefault()?.Revision;

        public List<Shared.Revision> ExampleNestedRevisions => (Cand == null || Cand.Nodes == null) ? null : Cand.Nodes.FirstOrDefault()?.DescendantDocumentNodes?.Select(dn => dn.Revision)!.Where(r => r != null)?.ToList();


        public override string DescriptionMarkdown => Cand?.LatestDescriptionMarkdown;

        /// <summary>
        /// IconVisibility depends on Visibility, so it must be re-raised after the base class
        /// updates the display filters.
        /// </summary>
        public override void UpdateVisibility(bool displayChanged, bool displayPotentialSnippets, bool displayUnchanged)
        {
            base.UpdateVisibility(displayChanged, displayPotentialSnippets, displayUnchanged);
            OnPropertyChanged(nameof(IconVisibility));
        }


        /// <summary>
        /// An unmodified candidate still counts here when its publish type is anything other than
        /// Ignore.
        /// </summary>
        private bool isModifiedOrHasModifiedDescendants
        {
            get
            {
                return Cand.Nodes.Any(n => n.IsModified || n.HasModifiedDescendants) || Cand.PublishType != PublishType.Ignore;
            }
        }


        /// <summary>
        /// Changed, IsPotentialSnippet and Unchanged partition every row: IsPotentialSnippet
        /// requires !Changed, and Unchanged requires both to be false, so exactly one of the three
        /// is true at any time.
        /// </summary>
        public bool Changed
        {
            get
            {
                if (isModifiedOrHasModifiedDescendants)
                {
                    // A top-level candidate counts as changed even when all its nodes are
                    // potential snippets; any candidate that finished publishing no longer counts.
                    if (!AllNodesArePotentialSnippets || isTopLevelCandidate) return (Cand.PublishProgress != PublishProgress.Done);
                }
                return false;
            }
        }

        public bool IsPotentialSnippet
        {
            get
            {
                return !Changed && AllNodesArePotentialSnippets && !isTopLevelCandidate && (Cand.PublishProgress != PublishProgress.Done);
            }
        }

        public bool Unchanged { get { return !Changed && !IsPotentialSnippet; } }



        private bool HasNestedPaths
        {
            get
            {
                return Cand.Nodes.Any(dn => dn.ParentContainers is not null && dn.ParentContainers.Any());
            }
        }

        private bool HasLineage
        {
            get
            {
                return (Cand.NewMetaData?.Lineage?.Count ?? 0) > 0;
            }
        }

        /// <summary>
        /// New and Fork rows show the new metadata; an Update row shows the latest published
        /// metadata until publishing is done, then switches to the new one; an Ignore row always
        /// shows the latest.
        /// </summary>
        private MetaData TopLineMetaData
        {
            get
            {
                return (Cand.PublishType != PublishType.Update || Cand.PublishProgress == PublishProgress.Done) && Cand.PublishType != PublishType.Ignore ? Cand.NewMetaData : Cand.LatestMetaData;
            }
        }










        /// <summary>
        /// Each traversal is a list of container names joined with arrows, so ["A","B","C"] becomes
        /// "A → B → C"; empty traversals are skipped, and no remaining traversal gives null rather
        /// than an empty list.
        /// </summary>
        private List<string> Traversals
        {
            get
            {
                var distinctTraversals = Cand.Nodes.SelectMany(n => n.ParentContainers?.SelectMany(pc => pc.Traversals).Where(t => t is not null && t.Any()) ?? Enumerable.Empty<List<string>>()).GetDistinct();
                if (!distinctTraversals.Any())
                {
                    return null;
                }

                return distinctTraversals.Select(t => string.Join(" → ", t)).Distinct().ToList();
            }
        }





        private List<string> Dependents
        {
            get
            {
                return GetDependentFilePaths();
            }
        }

        /// <summary>
        /// Looks only at downstream candidates that have nodes, are not ignored and are not yet
        /// done, and collects the file paths of their externalised parent containers, without
        /// duplicates or empty paths; a null Downstream gives null.
        /// </summary>
        private List<string> GetDependentFilePaths()
        {
            return Cand.Downstream?.Where(c => c?.Nodes != null && c.Nodes.Any() && c.PublishType != PublishType.Ignore && c.PublishProgress != PublishProgress.Done)
                .SelectMany(c => c.Nodes.SelectMany(n => n.ParentContainers?.Where(pc => pc.IsExternalised) ?? Enumerable.Empty<IContainerNode>()).Select(pc => pc.FilePath))
                .Where(f => !string.IsNullOrEmpty(f))
                .Distinct().ToList();
        }

        /// <summary>
        /// The index is also captured by the publish command, so Publish always runs for the same
        /// candidate that OriginalIndex names.
        /// </summary>
        internal PublishCandidateViewModel(IPublishCandidate pc, ICanvasContext dc, ICanvasPositioner cp, int index, bool isTopLevelCandidate,
            Func<PublishCandidateViewModel, Task> parentPostPublishCallback, Action parentNaviationCallback, IEnumerable<IRemoteStorageLocation> publishableLocations,
            IFileLogger logger)
        {
            Cand = pc;
            this.cp = cp;
            ParentPostPublishCallback = parentPostPublishCallback;
            ParentNaviationCallback = parentNaviationCallback;
            cc = dc;
            locations = publishableLocations?.ToList();
            originalIndex = index;
            this.logger = logger;
            this.isTopLevelCandidate = isTopLevelCandidate;

            AddTagCommand = new RelayCommand(AddTag);
            RemoveTagCommand = new RelayCommand<string>(RemoveTag);

            PreviousLocationCommand = new RelayCommand(PreviousLocation);
            NextLocationCommand = new RelayCommand(NextLocation);
            PublishCommand = new RelayCommand(async () => await Publish(index));
            CheckNameCommand = new RelayCommand(CheckName);
            ConvertToUpdateCommand = new RelayCommand(ConvertToUpdate);
            ConvertToForkCommand = new RelayCommand(ConvertToFork);

            // Load runs last because it reads locations, logger and Cand, all of which are set
            // above.
            Load();
        }

        /// <summary>
        /// Every failure in here is logged and swallowed, so the row can still be shown even when
        /// the steps after the failing one never ran.
        /// </summary>
        private void Load()
        {
            try
            {
                // Null locations are dropped and the rest are sorted by id before they become
                // dropdown items.
                var locationItems = locations?
                    .Where(l => l != null)
                    .OrderBy(l => l.LocationId)
                    .Select(l => new LocationDropDownItem(id: l?.LocationId, label: l?.Label, locationType: l?.LocationType, owner: l?.Owner));

                if (locationItems == null || !locationItems.Any())
                {
                    logger?.Log($"No locations");
                }
                else
                {
                    LocationInfo = new ObservableCollection<LocationDropDownItem>(locationItems);
                }

                // The URL is lowercased before it is stored, and the setter then tries to match it
                // against the location ids case-insensitively.
                SelectedLocationUrl = Cand?.NewUrl?.ToLower();

                if (string.IsNullOrEmpty(SelectedLocationUrl))
                {
                    logger?.Log($"Selected location URL is null");
                }

                if (Cand == null)
                {
                    logger?.Log($"Cand is null");
                }
                else if (Cand.PublishType != PublishType.Ignore && Cand.NewMetaData == null)
                {
                    logger?.Log($"Cand.NewMetaData is null");
                }

                if (Cand?.Nodes == null)
                {
                    logger?.Log($"Cand.Nodes is null");
                }
                else if (!Cand.Nodes.Any())
                {
                    logger?.Log($"Empty Cand.Nodes");
                }

                // Tags come from the new metadata, else from the latest metadata, else start
                // empty; the collection is a copy, so AddTag and RemoveTag update the metadata
                // list separately.
                Tags = (Cand?.NewMetaData is null || Cand?.NewMetaData?.Tags is null) ?
                    (Cand?.LatestMetaData is null || Cand?.LatestMetaData?.Tags is null ? new ObservableCollection<string>() : new ObservableCollection<string>(Cand.LatestMetaData.Tags))
                    :
                    new ObservableCollection<string>(Cand.NewMetaData.Tags);

                // The original tag set is seeded only when RepoTags already exists at this point;
                // SetRepoInfo fills it later through the RepoTags setter.
                if (RepoTags != null)
                {
                    originalLibraryTags = new HashSet<string>(RepoTags?.Skip(1));
                }

                // The parent containers of all nodes are registered as this row's navigation
                // targets, which the location buttons and NumInSet then count.
                var commonNavigations = Cand?.Nodes?.SelectMany(n => n?.ParentContainers ?? Enumerable.Empty<IContainerNode>())?.RemoveMultipleInstancesInSameDocuments();
                cp?.RegisterComponentNavigations(originalIndex.ToString(), commonNavigations?.ToArray());
            }
            catch (Exception e)
            {

                logger?.Log($"PublishCandidateViewModel Load error", e);
            }

        }











        public string PublishTypeIconText => Cand.PublishType == PublishType.Ignore ? "" : Cand.PublishType.ToString();

        public PublishType PubType => Cand.PublishType;

        /// <summary>
        /// Exactly one of the three state flags is true, so the row is visible when the display
        /// filter for its own state is on.
        /// </summary>
        public override System.Windows.Visibility Visibility => (Changed && displayChanged) || (IsPotentialSnippet && displayPotentialSnippets) || (Unchanged && displayUnchanged) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        public System.Windows.Visibility IconVisibility => Cand.PublishType != PublishType.Ignore && Cand.PublishProgress != PublishProgress.Done ? Visibility : System.Windows.Visibility.Collapsed;

        /// <summary>
        /// Visible when at least one node has a parent container.
        /// </summary>
        public System.Windows.Visibility NamesOnCanvasVisibility => !Cand.Nodes.All(n => n.ParentContainers == null || !n.ParentContainers.Any()) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        public string RepoUrl => Cand.NewUrl;

        /// <summary>
        /// Names are deduplicated before they are cleaned, so "*" markers and an "[Edit: ...]"
        /// wrapper are stripped per entry; for example "[Edit: Pump*]" becomes "[Edit: Pump]", then
        /// "Pump]", then "Pump".
        /// </summary>
        public string DisplayNames
        {
            get
            {
                HashSet<string> names = new HashSet<string>();
                foreach (IDocumentNode n in Cand.Nodes)
                {
                    if (n.ParentContainers != null && n.ParentContainers.Any())
                    {
                        foreach (IContainerNode c in n.ParentContainers)
                        {
                            names.Add(c.DisplayName);
                        }
                    }
                }

                var namesList = names.ToList();
                for (int i = 0; i < namesList.Count; i++)
                {
                    namesList[i] = namesList[i].Replace("*", "");
                    if (namesList[i].StartsWith("[Edit: "))
                    {
                        namesList[i] = namesList[i].Substring("[Edit: ".Length);
                        if (namesList[i].EndsWith("]"))
                        {
                            namesList[i] = namesList[i].Substring(0, namesList[i].Length - "]".Length);
                        }
                    }
                }

                return string.Join("\n", namesList);
            }
        }

        /// <summary>
        /// Reads and writes whichever metadata TopLineMetaData selects, so on an unfinished Update
        /// row the edit lands in the latest metadata.
        /// </summary>
        public string TopLineName
        {
            get
            {
                return TopLineMetaData?.Name ?? "";
            }

            set
            {
                if (TopLineMetaData is null || TopLineMetaData.Name == value) return;
                TopLineMetaData.Name = value;
                OnPropertyChanged(nameof(TopLineName));
            }
        }

        /// <summary>
        /// Only a New row that has not started or has errored can rename its top line, and only
        /// once repo data is in.
        /// </summary>
        public bool TopLineNameEditable
        {
            get
            {
                return !repoDataRetrieved ? false : Cand.PublishType == PublishType.New && (Cand.PublishProgress == PublishProgress.NotStarted || Cand.PublishProgress == PublishProgress.Errored);
            }
        }

        public bool BottomLineNameEditable
        {
            get
            {
                return repoDataRetrieved;
            }
        }

        public string BottomLineName
        {
            get
            {
                return Cand.NewMetaData?.Name;
            }

            set
            {
                if (Cand.NewMetaData is null || Cand.NewMetaData.Name == value) return;
                Cand.NewMetaData.Name = value;
                OnPropertyChanged(nameof(BottomLineName));
            }
        }

        public bool DetailsExpanded
        {
            get
            {
                return detailsExpanded;
            }

            set
            {
                detailsExpanded = value;
                OnPropertyChanged(nameof(DetailsExpanded));
                OnPropertyChanged(nameof(NestedPathRowVisibility));
                OnPropertyChanged(nameof(NestedPaths));
                OnPropertyChanged(nameof(LineageRowVisibility));
                OnPropertyChanged(nameof(Lineage));
            }
        }

        public Visibility DetailsButtonVisibility => (HasNestedPaths || HasLineage) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        /// <summary>
        /// Zero navigations give an empty text, one gives "Locate  &gt;", two or more give "Next
        /// Location  &gt;".
        /// </summary>
        public string RightLocationButtonText => cp is null || cp.GetNumNavigations(originalIndex.ToString()) == 0 ? "" : cp.GetNumNavigations(originalIndex.ToString()) == 1 ? "Locate  >" : "Next Location  >";

        /// <summary>
        /// The back button makes sense only with two or more targets to step between.
        /// </summary>
        public Visibility LeftLocationButtonVisibility => cp is null || cp.GetNumNavigations(originalIndex.ToString()) == 0 || cp.GetNumNavigations(originalIndex.ToString()) == 1 ? Visibility.Collapsed : Visibility.Visible;

        public Visibility RightLocationButtonVisibility => cp is null || cp.GetNumNavigations(originalIndex.ToString()) == 0 ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// For example, three navigations show "(3)"; zero or one show nothing.
        /// </summary>
        public string NumInSet => cp.GetNumNavigations(originalIndex.ToString()) <= 1 ? "" : string.Format("({0})", cp.GetNumNavigations(originalIndex.ToString()));

        /// <summary>
        /// Pluralised unless there is exactly one traversal string.
        /// </summary>
        public string NestedPathLabelText => !HasNestedPaths ? null : "Nested path" + (Traversals.Count == 1 ? "" : "s");


        public Visibility NestedPathRowVisibility => !HasNestedPaths ? Visibility.Collapsed : detailsExpanded ? Visibility.Visible : Visibility.Collapsed;

        public string NestedPaths => !HasNestedPaths ? null : string.Join("\n", Traversals);

        public Visibility LineageRowVisibility => !HasLineage ? Visibility.Collapsed : detailsExpanded ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Each lineage entry becomes a line such as "Core version 3".
        /// </summary>
        public string Lineage => !HasLineage ? null : string.Join("\n", Cand.NewMetaData.Lineage.Select(l => string.Format("{0} version {1}", l.Name, l.Version)));

        /// <summary>
        /// The version shown is one still to be created only for New or Fork rows that are not yet
        /// done.
        /// </summary>
        public string VersionTopLineFieldText => (Cand.PublishType != PublishType.Update && Cand.PublishType != PublishType.Ignore && Cand.PublishProgress != PublishProgress.Done) ? "Version to be created" : "Version";

        /// <summary>
        /// Visible only on an Update row that has not finished publishing.
        /// </summary>
        public Visibility ForkVisibility => Cand.PublishType == PublishType.Update && Cand.PublishProgress != PublishProgress.Done ? Visibility.Visible : Visibility.Collapsed;

        public Visibility NotForkVisibility => ForkVisibility.Not();

        public int TopLineVersion => TopLineMetaData?.Version ?? 0;

        public int BottomLineVersion => Cand.NewMetaData?.Version ?? 0;

        /// <summary>
        /// Unlike the publish button, the note stays locked after an error; it is editable only
        /// before publishing starts.
        /// </summary>
        public bool NoteEditable => (Cand.PublishType != PublishType.Ignore) && (Cand.PublishProgress == PublishProgress.NotStarted);

        public Visibility AuthorDateTimeVisiblity => (PubType == PublishType.Update) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Shows the latest author and the UTC timestamp converted to local time, formatted in the
        /// current culture.
        /// </summary>
        public string AuthorDateTimeSummary
        {
            get
            {
                if (Cand.LatestMetaData is null)
                {
                    return null;
                }

                CultureInfo culture = CultureInfo.CurrentCulture;
                return "by " + Cand.LatestMetaData.Author + ", " + Cand.LatestMetaData.DateTimeUtc.ToLocalTime().ToString(culture);
            }
        }


        public Visibility TagsEntryVisibility
        {
            get
            {
                return (Cand.PublishType != PublishType.Ignore) && (Cand.PublishProgress != PublishProgress.Done) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        private ObservableCollection<string> repoTags;
        public ObservableCollection<string> RepoTags
        {
            get
            {
                return repoTags;
            }

            // Every new collection adds all its items except the first to the original tag set,
            // which keeps the library tags the user has taken out of the suggestions. The first
            // entry is assumed not to be a real library tag. A null value throws.
            set
            {
                if (value != repoTags)
                {
                    repoTags = value;
                    // Previous members are kept through the Concat, so the set only grows.
                    originalLibraryTags = new HashSet<string>(value.Skip(1).Concat(originalLibraryTags ?? Enumerable.Empty<string>()));
                    OnPropertyChanged(nameof(RepoTags));
                }
            }
        }

        public ObservableCollection<string> Tags { get; set; }
        private string currentTag;
        public string CurrentTag
        {
            get
            {
                return currentTag;
            }
            set
            {
                if (value != currentTag)
                {
                    currentTag = value;
                    OnPropertyChanged(nameof(CurrentTag));
                }
            }
        }

        /// <summary>
        /// Tags stay disabled until SetRepoInfo has run.
        /// </summary>
        public bool EnableTags => repoDataRetrieved;
        private ObservableCollection<LocationDropDownItem> locationInfo;
        public ObservableCollection<LocationDropDownItem> LocationInfo
        {
            get
            {
                return locationInfo;
            }
            set
            {
                locationInfo = value;
                OnPropertyChanged(nameof(LocationInfo));
            }
        }




        private string checkNameResult;

        public string CheckNameResult
        {
            get
            {
                return checkNameResult;
            }

            set
            {
                checkNameResult = value;
                OnPropertyChanged(nameof(CheckNameResult));
            }
        }

        /// <summary>
        /// Setting a URL also sets the new metadata's author to the login of the location whose id
        /// matches it case-insensitively; with no match the author is left as it was.
        /// </summary>
        public string SelectedLocationUrl
        {
            get
            {
                return Cand.NewUrl;
            }
            set
            {
                Cand.NewUrl = value;

                if (Cand.NewMetaData is not null)
                {
                    var matching = locations?.Where(l => l is not null && !string.IsNullOrEmpty(l.LocationId)).FirstOrDefault(l => l.LocationId.Equals(value, StringComparison.InvariantCultureIgnoreCase));
                    if (matching is not null) Cand.NewMetaData.Author = matching.AuthContext?.UserInfo?.Login;
                }

                OnPropertyChanged(nameof(SelectedLocationUrl));
            }
        }

        /// <summary>
        /// Location choice is open only for Update and New rows that have not started or have
        /// errored.
        /// </summary>
        public bool RepoUrlsEnabled => (Cand.PublishType == PublishType.Update || Cand.PublishType == PublishType.New) && (Cand.PublishProgress == PublishProgress.NotStarted || Cand.PublishProgress == PublishProgress.Errored);

        public Visibility NoteVisibility => TopLineMetaData is not null && (Cand.PublishType != PublishType.Ignore) ? Visibility.Visible : Visibility.Collapsed;

        public string Note
        {
            get
            {
                return TopLineMetaData is null ? null : TopLineMetaData.Note;
            }

            set
            {
                if (TopLineMetaData is null) return;
                TopLineMetaData.Note = value;
                OnPropertyChanged(nameof(Note));
            }
        }

        public Visibility PublishVisibility => (Cand.PublishType != PublishType.Ignore) && ((Cand.PublishProgress == PublishProgress.NotStarted) || (Cand.PublishProgress == PublishProgress.Errored)) ? Visibility.Visible : Visibility.Collapsed;







        /// <summary>
        /// Needs repo data, a unique name when there is new metadata, and no pending dependents.
        /// For example, with two downstream candidates that still have externalised file paths,
        /// hasDependents is true and the button is disabled. A null Downstream makes the lifted
        /// comparison false, so it counts as having no downstream candidates.
        /// </summary>
        public bool PublishEnabled
        {
            get
            {
                var hasDownstreamsNotDone = Cand.Downstream?.Count > 0;
                var hasDependents = hasDownstreamsNotDone ? GetDependentFilePaths()?.Any() is true : false;

                var hasName = Cand.NewMetaData is null || (repoDataRetrieved && uniqueName);

                return (repoDataRetrieved && hasName) && (!hasDownstreamsNotDone || !hasDependents);
            }
        }






        /// <summary>
        /// Checked in order: an error log on a failed publish wins, then pending dependents, then a
        /// taken name; otherwise the text is empty.
        /// </summary>
        public string PublishButtonExplanation
        {
            get
            {
                if (Cand.PublishProgress == PublishProgress.Errored && !string.IsNullOrEmpty(publishLog)) return publishLog;
                if (!PublishEnabled && Dependents != null && Dependents.Count > 0) return $"There are {Dependents.Count} clusters below which need to be published first. Hover for details.";
                if ((Cand.PublishType == PublishType.Update || Cand.PublishType == PublishType.New) && (repoDataRetrieved && !uniqueName)) return "The name is already taken in the library. Please choose another name.";
                return "";
            }
        }

        public string PublishButtonExplanationToolTip => Dependents != null ? String.Join("\n", Dependents) : "";

        /// <summary>
        /// Applies only to non-ignored rows that are neither done nor errored; all other rows
        /// collapse it.
        /// </summary>
        public Visibility PublishProgressExplanationVisibility => Cand.PublishType != PublishType.Ignore && Cand.PublishProgress != PublishProgress.Done && Cand.PublishProgress != PublishProgress.Errored ? PublishVisibility.Not() : Visibility.Collapsed;

        /// <summary>
        /// Visible only in the same in-progress states, and only when the explanation itself is
        /// visible.
        /// </summary>
        public Visibility PublishProgressBoxVisibility => (PublishProgressExplanationVisibility != Visibility.Visible || (Cand.PublishProgress == PublishProgress.Done) || (Cand.PublishProgress == PublishProgress.Errored)) ? Visibility.Collapsed : Visibility.Visible;

        private string publishLog;
        public string PublishLog
        {
            get { return publishLog; }
            set
            {
                if (value != publishLog)
                {
                    publishLog = value;
                    OnPropertyChanged(nameof(PublishLog));
                }
            }
        }


        /// <summary>
        /// Joins the first two parts that ParseRepoUrl returns with a slash; an empty existing URL
        /// gives null.
        /// </summary>
        public string ExistingRepoUrl => !string.IsNullOrEmpty(Cand.ExistingRepoUrl) ? Shared.Helper.ParseRepoUrl(Cand.ExistingRepoUrl).Item1 + "/" + Shared.Helper.ParseRepoUrl(Cand.ExistingRepoUrl).Item2 : null;

        public Visibility ConvertToUpdateVisibility => PublishVisibility == Visibility.Visible && Cand.CanConvertToUpdate ? Visibility.Visible : Visibility.Collapsed;

        public Visibility ConvertToForkVisibility => PublishVisibility == Visibility.Visible && Cand.CanConvertToFork ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The conversion changes the publish type, so the name check must run again and every
        /// derived property must refresh.
        /// </summary>
        private void ConvertToUpdate()
        {
            Cand.ConvertToUpdate();
            CheckName();
            NotifyAllPropertiesChanged();
        }

        private void ConvertToFork()
        {
            Cand.ConvertToFork();
            CheckName();
            NotifyAllPropertiesChanged();
        }

        /// <summary>
        /// Does nothing when there is no new metadata or no name. An Ignore row leaves uniqueName
        /// as it was, a Fork row always counts as unique, and only Update and New rows are checked
        /// against the library slugs.
        /// </summary>
        private void CheckName()
        {
            if (Cand.NewMetaData == null || string.IsNullOrEmpty(Cand.NewMetaData.Name)) return;

            if (Cand.PublishType == PublishType.Update || Cand.PublishType == PublishType.New)
            {
                var slug = Cand.NewMetaData.Name.ToSlug();
                // Before SetRepoInfo supplies the library slugs none counts as taken; publishing
                // stays disabled until then, since the repo data is not yet retrieved.
                this.uniqueName = librarySlugs?.Contains(slug) != true;
            }
            else if (Cand.PublishType == PublishType.Fork)
            {
                this.uniqueName = true;
            }

            OnPropertyChanged(nameof(PublishButtonExplanation));
            OnPropertyChanged(nameof(PublishEnabled));
        }



        /// <summary>
        /// Yielding first lets the command return to the UI before the publish work starts.
        /// </summary>
        private async Task Publish(int index)
        {
            await Task.Yield();

            // Publish progress changes which buttons and boxes show, so each log update re-raises
            // those visibilities with the new text.
            Action<string> updateLogOnUi= (l) =>
            {
                PublishLog = l;

                OnPropertyChanged(nameof(PublishVisibility));
                OnPropertyChanged(nameof(PublishProgressBoxVisibility));
                OnPropertyChanged(nameof(PublishProgressExplanationVisibility));
                OnPropertyChanged(nameof(ConvertToUpdateVisibility));
                OnPropertyChanged(nameof(ConvertToForkVisibility));
            };

            // The context may report progress from another thread, so each message is passed to
            // the UI thread before it touches bound properties.
            cc.LogCallback = (l) =>
            {
                Helper.RunOnUiThread(() => updateLogOnUi(l));
            };

            // Published is raised only on success, but the properties are refreshed and the parent
            // callback runs either way.
            if (await cc.Publish(index))
            {
                RaiseClusterPublished(index);
            }

            NotifyAllPropertiesChanged();

            await ParentPostPublishCallback(this);
        }


        /// <summary>
        /// The positioner keeps the current target for this row's key; the parent is told after
        /// each step.
        /// </summary>
        private void NextLocation()
        {
            cp.NavigateToNext(originalIndex.ToString());
            ParentNaviationCallback();
        }


        private void PreviousLocation()
        {
            cp.NavigateToPrevious(originalIndex.ToString());
            ParentNaviationCallback();
        }

        /// <summary>
        /// Rejects empty tags, tags shorter than two characters and tags already chosen; for
        /// example "a" is ignored while "ui" is added. An accepted tag goes to both the row's list
        /// and the new metadata, is taken out of the library suggestions, and CurrentTag is then
        /// cleared.
        /// </summary>
        private void AddTag()
        {
            if (string.IsNullOrEmpty(currentTag) || currentTag.Length < 2 || Tags.Contains(currentTag))
            {
                return;
            }

            if (Tags == null)
            {
                logger?.Log($"Tags collection was null at the time of AddTag being called");
                Tags = new ObservableCollection<string>();
            }

            Tags.Add(currentTag);

            if (Cand.NewMetaData is not null)
            {
                if (Cand.NewMetaData.Tags is null)
                {
                    Cand.NewMetaData.Tags = new List<string>();
                }

                Cand.NewMetaData.Tags.Add(CurrentTag);
            }

            if (RepoTags != null && RepoTags.Contains(currentTag))
            {
                RepoTags.Remove(currentTag);
            }
            CurrentTag = string.Empty;
        }

        /// <summary>
        /// A removed tag that came from the library goes back into the suggestions; a tag the user
        /// typed is simply dropped.
        /// </summary>
        private void RemoveTag(string tag)
        {
            Tags.Remove(tag);
            if (Cand.NewMetaData.Tags is not null && Cand.NewMetaData.Tags.Contains(tag))
            {
                Cand.NewMetaData.Tags.Remove(tag);
            }

            if (originalLibraryTags.Contains(tag))
            {
                repoTags.Add(tag);
                // The list is re-sorted after the add and reassigned.
                RepoTags = new ObservableCollection<string>(repoTags.OrderBy(x => x));
            }
        }
    }
}
