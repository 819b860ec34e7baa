/*
 * Drives the publish window. Load calls the Prepare callback to get a canvas context and
 * positioner, then checks that every connection is authenticated and that a publishable location
 * exists. It has the context build publish candidates on a worker thread and wraps each one in a
 * candidate view model. Repository slugs and tags are fetched and pushed to every candidate, and
 * again after any candidate publishes, when that candidate's slug and tags are also shared with
 * the others. A published candidate gets a confirmation row inserted above it, and three display
 * flags filter rows by pushing visibility to every item.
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
    public class PublishViewModel : BaseViewModelCloseWindows
    {
        /// <summary>
        /// Must be assigned before Load. In the result, Item1 is success, Item2 is a message that
        /// is logged on failure, Item3 is the canvas context and Item4 the positioner; a null
        /// result, a false Item1 or a null context or positioner counts as failure.
        /// </summary>
        public Func<Task<Tuple<bool, string, ICanvasContext, ICanvasPositioner>>> Prepare;
        private IFileLogger logger;
        private readonly IRemoteStorageManager rsm;
        private ICanvasContext cc;
        private ICanvasPositioner cp;
        /// <summary>
        /// Stays null when the constructor gets a null rsm; Load then reports the not-authenticated
        /// message before this list is read.
        /// </summary>
        private readonly List<int> publishableRepoUrlIndices;
        /// <summary>
        /// Starts true so the loading message shows before Load runs; Load clears it in its finally
        /// block.
        /// </summary>
        private bool isLoading = true;
        private string loadingMessage = "Loading ...";
        /// <summary>
        /// Publishable items are shown by default, while potential snippets and unchanged items
        /// start hidden.
        /// </summary>
        private bool displayChanged = true;

        public event EventHandler Published;

        /// <summary>
        /// Matches the candidate by OriginalIndex rather than by sender. It takes the location
        /// entry whose URL equals the candidate's selected URL and inserts a confirmation built
        /// from it. A negative OriginalIndex skips the insertion, but the event is still forwarded.
        /// </summary>
        private void OnCandidatePublished(object sender, EventArgs e)
        {
            // Senders must pass PublishSetEventArgs; the cast throws for any other EventArgs.
            var eventArgs = (PublishSetEventArgs)e;

            if (eventArgs.OriginalIndex >= 0)
            {
                var matching = PublishItems?.Where(c => c is PublishCandidateViewModel)
                    .Cast<PublishCandidateViewModel>()
                    .FirstOrDefault(c => eventArgs.OriginalIndex == c.OriginalIndex);
                if (matching != null)
                {
                    var index = PublishItems.IndexOf(matching);
                    var locationInfo = matching.LocationInfo.FirstOrDefault(li => UrlComparer.AreUrlsEqual(li.Url, matching.SelectedLocationUrl));
                    var confirmation = new PublishConfirmedViewModel(matching.ExampleRevision, locationInfo.DisplayValue, locationInfo.Platform, locationInfo.Owner, matching.IsTopLevelCandidate);

                    // Inserting at the candidate's own index puts the confirmation directly above
                    // it; a candidate at index 2 moves to 3.
                    PublishItems.Insert(index, confirmation);
                }
            }
            Published?.Invoke(this, eventArgs);
        }

        #region props
        public ICommand ToggleUnchangedVisibility { get; }

        public ICommand ToggleChangedVisibility { get; }

        public ICommand ReturnToOriginalViewCommand { get; }

        public System.Collections.ObjectModel.ObservableCollection<string> RepoSlugs { get; set; }

        public string LoadingMessage
        {
            get
            {
                return loadingMessage;
            }

            set
            {
                loadingMessage = value;
                OnPropertyChanged("LoadingMessage");
                OnPropertyChanged("LoadingMessageVisibility");
            }
        }

        private System.Collections.ObjectModel.ObservableCollection<BasePublishViewModel> publishItems;
        public System.Collections.ObjectModel.ObservableCollection<BasePublishViewModel> PublishItems
        {
            get => publishItems;
            set
            {
                // The filter visibility and the three count labels are all computed from this
                // collection, so they are raised together whenever it is replaced.
                publishItems = value;
                OnPropertyChanged("PublishItems");
                OnPropertyChanged("FilterVisibility");
                OnPropertyChanged("DisplayChangedText");
                OnPropertyChanged("DisplayPotentialSnippetsText");
                OnPropertyChanged("DisplayUnchangedText");
            }
        }

        public int NumDefinitions
        {
            get
            {
                var count = 0;
                if (PublishItems != null)
                {
                    // Counts every row, including confirmation rows, not only candidates.
                    count = PublishItems.Count();
                }

                return count;
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> Tags { get; set; }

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
                }

                // Raised even when the value is unchanged, so bindings re-read it on every
                // assignment.
                OnPropertyChanged("CurrentTag");
            }
        }

        private string definitionComment;
        public string DefinitionComment
        {
            get
            {
                return definitionComment;
            }
            set
            {
                if (definitionComment != value)
                {
                    definitionComment = value;
                    OnPropertyChanged("DefinitionComment");
                }
            }
        }

        public Visibility FilterVisibility => PublishItems != null ? Visibility.Visible : Visibility.Collapsed;

        public string DisplayChangedText
        {
            get
            {
                var changed = PublishItems?.OfType<PublishCandidateViewModel>().Where(c => c.Changed).ToList();
                // The label is empty only while PublishItems is null; with 3 changed candidates it
                // reads "Publishable (3)".
                return changed != null ? $"Publishable ({changed.Count()})" : "";
            }
        }

        public string DisplayPotentialSnippetsText
        {
            get
            {
                // If any top-level candidate has only potential-snippet nodes, the label becomes
                // "Other potential snippets", since that top-level item is itself listed as one.
                var showingTopLevel = PublishItems?.OfType<PublishCandidateViewModel>().Any(pi => pi.IsTopLevelCandidate && pi.AllNodesArePotentialSnippets) ?? false;
                var changed = PublishItems?.OfType<PublishCandidateViewModel>().Where(c => c.IsPotentialSnippet).ToList();
                return changed != null ? showingTopLevel ? $"Other potential snippets ({changed.Count()})" : $"Potential snippets ({changed.Count()})" : "";
            }
        }

        public string DisplayUnchangedText
        {
            get
            {
                var changed = PublishItems?.OfType<PublishCandidateViewModel>().Where(c => c.Unchanged).ToList();
                return changed != null ? $"Identical to a published version ({changed.Count()})" : "";
            }
        }

        public bool DisplayChanged
        {
            get => displayChanged;
            set
            {
                displayChanged = value;
                // Each of the three flag setters pushes all three current flags to every item, so
                // each item sees the whole filter state and not just the flag that changed.
                foreach (BasePublishViewModel pvm in publishItems)
                {
                    pvm.UpdateVisibility(displayChanged, displayPotentialSnippets, displayUnchanged);
                }
                OnPropertyChanged("DisplayChanged");
            }
        }

        private bool displayPotentialSnippets;
        public bool DisplayPotentialSnippets
        {
            get => displayPotentialSnippets;
            set
            {
                displayPotentialSnippets = value;
                foreach (BasePublishViewModel pvm in publishItems)
                {
                    pvm.UpdateVisibility(displayChanged, displayPotentialSnippets, displayUnchanged);
                }
                OnPropertyChanged("DisplayPotentialSnippets");
            }
        }

        private bool displayUnchanged;
        public bool DisplayUnchanged
        {
            get => displayUnchanged;
            set
            {
                displayUnchanged = value;
                foreach (BasePublishViewModel pvm in publishItems)
                {
                    pvm.UpdateVisibility(displayChanged, displayPotentialSnippets, displayUnchanged);
                }
                OnPropertyChanged("DisplayUnchanged");
            }
        }

        /// <summary>
        /// The button is hidden when there is no positioner yet or the positioner is already at
        /// home.
        /// </summary>
        public Visibility ReturnToHomeVisibility => cp?.IsHome ?? true ? Visibility.Collapsed : Visibility.Visible;

        public System.Collections.ObjectModel.ObservableCollection<string> ConnectionRepoUrls { get; }

        public Visibility LoadingMessageVisibility => isLoading ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The inverse of the loading visibility, so the list and the loading message are never
        /// shown together.
        /// </summary>
        public Visibility PublishItemsVisibility => LoadingMessageVisibility.Not();
        #endregion

        #region ctor
        public PublishViewModel(IRemoteStorageManager rsm, IFileLogger logger)
        {
            this.logger = logger;
            // The logger and command are set before the null check, so they exist even when rsm is
            // null.
            this.ReturnToOriginalViewCommand = new RelayCommand(ReturnToHome);
            this.Tags = new System.Collections.ObjectModel.ObservableCollection<string>();
            this.CurrentTag = "";

            if (rsm == null)
            {
                return;
            }
            this.rsm = rsm;
            // The publishable indices are read once here; later Load calls use this snapshot.
            publishableRepoUrlIndices = rsm?.GetPublishableIndices();
        }
        #endregion

        #region load
        public async Task Load()
        {
            isLoading = true;

            this.LoadingMessage = "Analysing and grouping content across the Grasshopper document hierarchy ...";
            // Yielding lets the UI render the new message before the long preparation starts.
            await Task.Yield();

            string loadingMsg = null;
            try
            {
                var prepareResult = await Prepare.Invoke();
                if (prepareResult == null || !prepareResult.Item1 || prepareResult.Item3 == null || prepareResult.Item4 == null)
                {
                    this.LoadingMessage = "Error during loading, please see logs for details";
                    logger?.Log("PublishViewModelCallback preparation error", "Message", prepareResult?.Item2 ?? "null");
                    await Task.Yield();
                }
                else
                {
                    this.LoadingMessage = "Creating publish items ...";
                    await Task.Yield();

                    cc = prepareResult.Item3;
                    cp = prepareResult.Item4;
                    // The current view is saved as home so that ReturnToHome later comes back to
                    // where the user was when loading began.
                    cp?.SetCurrentAsHome();

                    var numRepos = publishableRepoUrlIndices?.Count ?? 0;
                    // A single unauthenticated connection blocks publishing, as does a missing
                    // storage manager.
                    if (rsm == null || rsm.AuthenticationContexts.Any(ac => ac.State != AuthState.Authenticated))
                    {
                        loadingMsg = "Not all connections are authenticated.  Please authenticate using the Settings window.";
                    }
                    else if (rsm.AuthenticationContexts.Count == 0 ||
                        !rsm.AuthenticationContexts.SelectMany(ac => rsm.GetRemoteStorageLocations(ac)).Where(l => l != null).Any() ||
                        numRepos == 0 || publishableRepoUrlIndices.First() < 0)
                    {
                        // Reached when there are no connections, no non-null locations, no
                        // publishable indices, or the first index is negative.
                        loadingMsg = "No publishable connections found.";
                    }
                    else
                    {
                        if (PublishItems != null)
                        {
                            // Clearing raises a collection change at once, so the view drops stale
                            // rows before new view models replace the collection.
                            PublishItems.Clear(); // forces update, since PVIs get rebuilt below
                        }

                        // IDENTIFY DRAWABLES TO PUBLISH
                        try
                        {
                            // CreatePublishCandidates runs on the thread pool. If it fails, the
                            // error text is kept but view models are still built from whatever
                            // candidates exist.
                            await Task.Run(() => cc.CreatePublishCandidates());
                        }
                        catch (Exception ex)
                        {
                            loadingMsg = $"Error in creating publish candidates: {ex.Message}";
                        }

                        var cpvmError = CreateViewModelsForPublishCandidates();
                        if (!string.IsNullOrEmpty(cpvmError))
                        {
                            // A view-model error overwrites any earlier candidate error, so only
                            // the later message is shown.
                            loadingMsg = cpvmError;
                        }

                        await SetRepoSlugsTagsToAllViewModels();
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Log("PublishViewModel load error", ex);
                // Sets the field rather than the property; the explicit notifications at the end
                // still publish it.
                this.loadingMessage = "Error during loading, please see logs for details";
            }
            finally
            {
                // Runs on every path, so the list becomes visible even after errors.
                isLoading = false;
            }

            // Only a non-empty message replaces the current one. On success, "Creating publish
            // items ..." is left in place but hidden, because isLoading is now false.
            if (!string.IsNullOrEmpty(loadingMsg))
            {
                LoadingMessage = loadingMsg;
            }

            // isLoading changed without a property setter, so these notifications are raised by
            // hand.
            OnPropertyChanged("LoadingMessage");
            OnPropertyChanged("LoadingMessageVisibility");
            OnPropertyChanged("PublishItemsVisibility");
        }

        private string CreateViewModelsForPublishCandidates()
        {
            string failMessage = null;
            try
            {
                // Each candidate's position i and whether its Depth is 0 (top level) go to its
                // view model. Select is deferred: Any below builds the first view model once, and
                // the collection constructor builds every view model again, so the kept items come
                // from that second pass.
                var cpvms = cc.PublishCandidates?.Select((pc, i) => new PublishCandidateViewModel(pc, cc, cp, i, pc.Depth == 0,
                    async (currPcvm) =>
                    {
                        // Setup all item repo info
                        try
                        {
                            // The post-publish callback first refetches metadata for all
                            // candidates, so the new slug appears in everyone's repo info.
                            await SetRepoSlugsTagsToAllViewModels();

                            if (publishItems == null)
                            {
                                logger?.Log("No publish items found");
                            }
                            else
                            {
                                var similarityChecks = publishItems.Where(c => c is PublishCandidateViewModel).Cast<PublishCandidateViewModel>();
                                foreach (var pi in similarityChecks)
                                {
                                    // The candidate that just published is skipped; every other
                                    // candidate receives its slug and tags and redraws its row.
                                    if (pi != currPcvm)
                                    {
                                        pi.UpsertRepoInfo(currPcvm.GetSlug(), currPcvm.Tags);
                                        pi.RefreshPublishRow();
                                    }
                                }
                            }

                            OnPropertyChanged("PublishItems");
                            OnPropertyChanged("DisplayChangedText");
                            OnPropertyChanged("DisplayPotentialSnippetsText");
                            OnPropertyChanged("DisplayUnchangedText");
                        }
                        catch (Exception ex)
                        {
                            // Logs the most specific identifier available: the revision slug and
                            // version, then display names, or else the bare exception.
                            if (currPcvm == null)
                            {
                                logger?.Log("parentPostPublishCallbackAsync error", ex);
                            }
                            else if (currPcvm.ExampleRevision != null)
                            {
                                logger?.Log("parentPostPublishCallbackAsync error", ex, "slug", currPcvm.ExampleRevision.Slug, "version", currPcvm.ExampleRevision.Version);
                            }
                            else if (currPcvm.DisplayNames != null && !string.IsNullOrEmpty(currPcvm.DisplayNames))
                            {
                                logger?.Log("parentPostPublishCallbackAsync error", ex, "DisplayNames", currPcvm.DisplayNames);
                            }
                        }
                    },
                    () => OnPropertyChanged("ReturnToHomeVisibility"),
                    publishableRepoUrlIndices.Select(rui => rsm.GetLocationByIndex(rui)),
                    logger));

                if (cpvms == null || !cpvms.Any())
                {
                    // An empty result counts as an error only when candidates exist; with zero
                    // candidates PublishItems stays as it was and no message is returned.
                    if (cc.PublishCandidates?.Count > 0)
                    {
                        failMessage = "Unable to create some UI resources for publish candidate(s)";
                    }
                }
                else
                {
                    PublishItems = new System.Collections.ObjectModel.ObservableCollection<BasePublishViewModel>(cpvms);

                    foreach (var pi in PublishItems)
                    {
                        ((PublishCandidateViewModel)pi).Published += OnCandidatePublished;
                    }
                }
            }
            catch (Exception ex)
            {
                failMessage = "Error in building UI, please see logs for details";
                logger?.Log("CreateViewModelsForPublishCandidates error", ex);
            }

            return failMessage;
        }

        private async Task SetRepoSlugsTagsToAllViewModels()
        {
            try
            {
                // Does nothing until candidate rows exist, so the call at the end of Load is
                // skipped when nothing was created.
                if (PublishItems == null || !PublishItems.Any(pi => pi is PublishCandidateViewModel))
                {
                    return;
                }

                // The metadata fetch runs on the thread pool; each entry's Item1 supplies a slug
                // and tags.
                var allMetaData = await Task.Run(async () => await rsm?.GetMetaData());
                this.RepoSlugs = allMetaData != null ? new System.Collections.ObjectModel.ObservableCollection<string>(allMetaData?.Select(t => t?.Item1?.Slug).Where(s => s != null)) : new System.Collections.ObjectModel.ObservableCollection<string>();

                // Seeding with an empty string keeps a blank tag among the choices, matching the
                // empty CurrentTag set in the constructor.
                HashSet<string> uniqueTags = new HashSet<string>() { "" };
                HashSet<string> allSlugs = new HashSet<string>();
                if (allMetaData != null)
                {
                    foreach (var md in allMetaData.Select(mdi => mdi.Item1))
                    {
                        if (md?.Tags != null && md.Tags.Any())
                        {
                            foreach (var t in md.Tags)
                            {
                                uniqueTags.Add(t);
                            }
                        }
                        if (md != null)
                        {
                            allSlugs.Add(md.Slug);
                        }
                    }
                }

                var pivms = PublishItems?.Where(pi => pi is PublishCandidateViewModel);
                if (pivms != null && pivms.Any())
                {
                    foreach (PublishCandidateViewModel pivm in pivms)
                    {
                        // Every candidate receives the same slug and tag sets.
                        pivm.SetRepoInfo(allSlugs, uniqueTags);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the candidates keep whatever repo info they had
                // before.
                logger?.Log("SetRepoSlugsTagsToAllViewModels", ex);
            }
        }
        #endregion

        private void ReturnToHome()
        {
            // Moves back to the view saved as home in Load; the button then hides, because IsHome
            // is true.
            cp.ReturnToHome();
            OnPropertyChanged("ReturnToHomeVisibility");
        }

        protected override void CloseWindow()
        {
            // Closes only if a Close handler has been attached.
            Close?.Invoke();
        }
    }
}
