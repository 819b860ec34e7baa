/*
 * Drives one row of a change pane for the change candidate at a fixed index in the canvas
 * context's ChangeCandidates list, and re-reads that candidate on every access instead of caching
 * it. Load is expected to run first: it fetches the version history from the remote storage
 * location, which picks a default target version, and registers the candidate's navigation targets
 * with the positioner under the index string. Most displayed text comes from comparing the first
 * non-null revision's version with the selected history entry or with the highest known version.
 * The change command asks for confirmation when modified nodes are involved, hands the selected
 * metadata to the context, then runs the update callback and raises Changed_CandidateToWindow.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    // A view-model for the change management pane that handles the changing functionality for a single change candidate.
    public class UpdateCandidateViewModel : BaseViewModel
    {
        private readonly ICanvasContext cc; // NOTE: to deliver changes for actioning
        private readonly ICanvasPositioner cp; // NOTE: to deliver navigation
        /// <summary>
        /// Looked up through the index on each access, so the view-model reflects whatever
        /// candidate currently sits at that position in the context's list.
        /// </summary>
        internal IChangeCandidate Cand { get { return cc.ChangeCandidates[index]; } }

        /// <summary>
        /// Serves both as the list position for Cand and, as a string, as the key under which the
        /// positioner stores and counts this row's navigations.
        /// </summary>
        readonly int index;
        /// <summary>
        /// Set by Load from the first revision and shown by ChangeButtonExplanation as the "Changed
        /// from" version once the change has finished.
        /// </summary>
        int originalVersion;
        /// <summary>
        /// Captured at construction, before any change runs, so the finished explanation can still
        /// mark with "*" that the starting state had modifications.
        /// </summary>
        readonly bool originallyChanged;
        readonly Func<UpdateCandidateViewModel, Task> UpdateViewModelCallback;
        readonly Action NavigationCallback;
        bool displayAtlatest;

        IRemoteStorageLocation location;

        public event EventHandler Changed_CandidateToWindow;

        // Notifies listeners that the version of the given instances changed.
        void RaiseChanged_CandidateToWindow(List<Tuple<Guid, SlugNameVersion, int, string>> updateInfo, List<Guid> ancestorInstanceIds = null)
        {
            // Packs the update tuples and the ancestor instance ids into UpdateRemoveEventArgs,
            // with this view-model as sender.
            Changed_CandidateToWindow?.Invoke(this, new UpdateRemoveEventArgs(updateInfo, ancestorInstanceIds.ToArray()));
        }

        /// <summary>
        /// This is 0 until MetaDataHistory is loaded, or when it is null or empty, so version
        /// comparisons against it treat an unloaded history as "nothing newer".
        /// </summary>
        int highestVersion => MetaDataHistory?.Select(h => h.Version).DefaultIfEmpty().Max() ?? 0;
        /// <summary>
        /// Starts true while displayAtlatest starts false, so until UpdateVisibility is called only
        /// rows with updates available are visible.
        /// </summary>
        private bool displayUpdatesAvailable = true;

        public UpdateCandidateViewModel(ICanvasContext cc, ICanvasPositioner cp, int index, Func<UpdateCandidateViewModel, Task> updateViewModelCallback, Action navigationCallback, IRemoteStorageLocation location)
        {
            this.cc = cc;
            this.cp = cp;
            this.index = index;
            this.location = location;
            this.UpdateViewModelCallback = updateViewModelCallback;
            this.NavigationCallback = navigationCallback;
            originallyChanged = Cand.ContainerNodes.Any(cn => cn.DocumentNode.IsModified || cn.DocumentNode.HasModifiedDescendants);

            // The command wraps the async Change, so the confirmation, progress and logging all
            // start from this delegate.
            ChangeCommand = new Eto.Forms.RelayCommand(async () => await Change());
            PreviousLocationCommand = new Eto.Forms.RelayCommand(() => PreviousLocation());
            NextLocationCommand = new Eto.Forms.RelayCommand(() => NextLocation());
        }

        // Loads the version history for a given change candidate.
        public async Task Load()
        {
            // Only the first non-null revision is used below; its slug selects the history and its
            // version becomes originalVersion.
            var revisions = Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList();
            // The content format comes from the first container node; Unknown skips the history
            // fetch entirely and leaves MetaDataHistory null.
            var contentFormat = Cand.ContainerNodes?.FirstOrDefault()?.DocumentNode?.ContentFormat ?? ContentFormat.Unknown;
            if (revisions != null && revisions.Any() && revisions.First() != null && contentFormat != ContentFormat.Unknown)
            {
                var ul = revisions.First();
                originalVersion = ul.Version;
                var res = await location.GetMetaDataHistory(ul.Slug, contentFormat);
                if (res != null)
                    MetaDataHistory = res.Where(md => md != null).Select(md => new MetaDataViewModel(md)).ToList();
            }

            // The node set returned here, not Cand.ContainerNodes itself, becomes the list the
            // Previous and Next buttons step through.
            var newNavigations = Cand.ContainerNodes.RemoveMultipleInstancesInSameDocuments();
            // Registration happens after the history fetch, so the navigation properties below
            // only report counts once Load has finished.
            cp.RegisterComponentNavigations(index.ToString(), newNavigations.ToArray());

            // The button texts and visibilities depend on the navigation count just registered, so
            // they are announced again here.
            OnPropertyChanged("LeftLocationButtonText");
            OnPropertyChanged("LeftLocationButtonVisibility");
            OnPropertyChanged("RightLocationButtonText");
            OnPropertyChanged("RightLocationButtonVisibility");
            OnPropertyChanged("NumInSet");
        }

        /// <summary>
        /// Signed distance from the current revision to the selected entry: selected 7 with current
        /// 5 gives 2 (forward), selected 3 gives -2 (back); no selection or no revision gives 0.
        /// </summary>
        int versionSelectedToCurrDiff
        {
            get
            {
                if (selectedMetaData == null) return 0;
                var revisions = Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList();
                if (revisions == null || !revisions.Any()) return 0;
                return selectedMetaData.Version - revisions.First().Version;
            }
        }

        public string Label { get => Cand.Label.CondenseIfLocalOrNetwork(50, "..."); }
        
        /// <summary>
        /// Shown when updates exist and that filter is on, or when the row is at the latest version
        /// and the at-latest filter is on.
        /// </summary>
        public Visibility Visibility { get => (UpdatesAvailable && displayUpdatesAvailable) || (!UpdatesAvailable && displayAtlatest) ? Visibility.Visible : Visibility.Collapsed; }

        /// <summary>
        /// Prefers the file path of the first externalised node and falls back to the first node's
        /// display name.
        /// </summary>
        public string FilePath { get => Cand.ContainerNodes?.Where(cn => cn.IsExternalised)?.FirstOrDefault()?.FilePath ?? Cand.ContainerNodes?.FirstOrDefault()?.DisplayName; }

        public void UpdateVisibility(bool displayUpdatesAvailable, bool displayAtlatest)
        {
            this.displayUpdatesAvailable = displayUpdatesAvailable;
            this.displayAtlatest = displayAtlatest;
            OnPropertyChanged("Visibility");
        }

        /// <summary>
        /// A missing revision counts as version 0; with current 4 and history maximum 6 this is
        /// true, and with no loaded history highestVersion is 0, so it is false.
        /// </summary>
        public bool UpdatesAvailable => (Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList()?.FirstOrDefault()?.Version ?? 0) < highestVersion;

        public ChangeType ChType { get => Cand.ChangeType; }
        public string Name
        {
            get
            {
                var revisions = Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList();
                return revisions != null && revisions.Any() ? revisions.FirstOrDefault()?.Name : "";
            }
        }
        public int Version { get => Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(r => r != null)?.ToList()?.FirstOrDefault()?.Version ?? 0; }
        public string ModifiedMarker => Cand.ContainerNodes.Any(cn => cn.DocumentNode.IsModified || cn.DocumentNode.HasModifiedDescendants) ? "*" : "";
        public string DisplayName => Cand.ContainerNodes?.FirstOrDefault(cn => !string.IsNullOrEmpty(cn.DisplayName))?.DisplayName;
        public string Platform { get => Cand.Platform; }
        public string Owner { get => Cand.Owner; }
        public Visibility VisibilityBorderColumn01 => !string.IsNullOrEmpty(Cand.Platform) ? Visibility.Visible : Visibility.Collapsed;
        public Visibility VisibilityBorderColumn12 => !string.IsNullOrEmpty(Cand.Owner) ? Visibility.Visible : Visibility.Collapsed;

        string changeLog;
        public string ChangeLog 
        {
            get => changeLog;
            set
            {
                if (value != changeLog)
                {
                    changeLog = value;
                    OnPropertyChanged("ChangeLog");
                }
            }
        }

        public Visibility DefinitionNameVisibility { get => Visibility.Visible; }
        public string LeftLocationButtonText { get => "< Previous"; }
        /// <summary>
        /// No navigations gives an empty label, exactly one gives "Locate  &gt;", and two or more
        /// give "Next Location  &gt;".
        /// </summary>
        public string RightLocationButtonText { get => cp != null && cp.GetNumNavigations(index.ToString()) != 0 ? cp.GetNumNavigations(index.ToString()) == 1 ? "Locate  >" : "Next Location  >" : ""; }
        /// <summary>
        /// The count is shown only when there is more than one target, for example "(3)".
        /// </summary>
        public string NumInSet { get => cp.GetNumNavigations(index.ToString()) is int num && num > 1 ? string.Format("({0})", num) : ""; }
        /// <summary>
        /// Previous only makes sense with at least two targets, so counts of 0 or 1 collapse it.
        /// </summary>
        public Visibility LeftLocationButtonVisibility { get => cp != null && cp.GetNumNavigations(index.ToString()) < 2 ? Visibility.Collapsed : Visibility.Visible; }
        public Visibility RightLocationButtonVisibility { get => cp != null && cp.GetNumNavigations(index.ToString()) != 0 ? Visibility.Visible : Visibility.Collapsed; }

        public string NestedPath
        {
            get
            {
                // Each distinct non-empty traversal becomes one line with its steps joined by
                // arrows; null is returned when there are none, not an empty string.
                var traversals = Cand.ContainerNodes.SelectMany(cn => cn.Traversals).Where(t => t != null && t.Count > 0).GetDistinct();
                if (!traversals.Any()) return null;
                return string.Join("\n", traversals.Select(t => string.Join(" → ", t)));
            }
        }

        List<MetaDataViewModel> metaDataHistory;
        public List<MetaDataViewModel> MetaDataHistory
        {
            get => metaDataHistory;
            set
            {
                // The current version is read before the new list is stored; a missing revision is
                // treated as version 0.
                var revisions = Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(x => x != null)?.ToList();
                int currVersion = revisions?.FirstOrDefault()?.Version ?? 0;

                metaDataHistory = value;

                // The default target is the version right after the current one: a single-entry
                // history or being at the highest version gives no selection, and current 5 with
                // highest 7 selects the entry with version 6, or null if no such entry exists.
                if (Cand.ContainerNodes.Any(cn => cn.DocumentNode.IsModified || cn.DocumentNode.HasModifiedDescendants))
                    SelectedMetaData = metaDataHistory.Count == 1 ? null : currVersion == highestVersion ? null : metaDataHistory.FirstOrDefault(mdhi => mdhi.Version == currVersion + 1);
                else
                {
                    // When there is no modification, picking the current version would change
                    // nothing, so its entry is disabled.
                    // A history without the current version has no entry to disable.
                    var currentEntry = metaDataHistory.FirstOrDefault(mdhi => mdhi.Version == (revisions?.FirstOrDefault()?.Version ?? 0));
                    if (currentEntry != null) currentEntry.IsEnabled = false; // NOTE: i.e. you cannot go 'rollback' to the version you started with
                    SelectedMetaData = metaDataHistory.Count == 1 ? null : currVersion == highestVersion ? null : metaDataHistory.FirstOrDefault(mdhi => mdhi.Version == currVersion + 1);
                }

                // SelectedMetaData was already announced by its own setter; the repeat here keeps
                // the order history first, selection second.
                OnPropertyChanged("MetaDataHistory");
                OnPropertyChanged("SelectedMetaData");
            }
        }

        MetaDataViewModel selectedMetaData;
        public MetaDataViewModel SelectedMetaData
        {
            get => selectedMetaData;
            set
            {
                // Every property that derives from the selection is announced, so buttons and
                // explanations refresh together.
                selectedMetaData = value;
                OnPropertyChanged("ActionEnabled");
                OnPropertyChanged("SelectedMetaData");
                OnPropertyChanged("ChangeButtonExplanation");
                OnPropertyChanged("ChangeButtonText");
                OnPropertyChanged("MetaDataHistory");
            }
        }

        /// <summary>
        /// Collapsed only while the change is Starting, when the progress view takes over.
        /// </summary>
        public Visibility ChangeVisibility { get => Cand.ChangeProgress != ChangeProgress.Starting ? Visibility.Visible : Visibility.Collapsed; }
        public bool ActionEnabled
        {
            // Acting needs a chosen version and is blocked while a change is already Starting.
            get => selectedMetaData == null || Cand.ChangeProgress == ChangeProgress.Starting ? false : true;
        }

        /// <summary>
        /// Empty when there are no downstream candidates or none has a non-empty traversal;
        /// otherwise one line per downstream candidate, naming its first node and the first
        /// traversal found among its nodes.
        /// </summary>
        public string ChangeButtonExplanationToolTip => (Cand.Downstream?.Count ?? 0) == 0 ? "" : Cand.Downstream.Any(d => d.ContainerNodes?.Any(cn => cn.Traversals?.Any(t => t != null && t.Any()) ?? false) ?? false) ? string.Join("\n", Cand.Downstream.Select(d => d.ContainerNodes?.FirstOrDefault()?.DisplayName + " at " + string.Join(" → ", d.ContainerNodes?.FirstOrDefault(cn => cn.Traversals != null && cn.Traversals.Any())?.Traversals?.First()))) : "";
        public bool ToolTipEnabled => selectedMetaData == null ? false : (Cand.Downstream?.Count ?? 0) == 0 ? false : true;

        public string ChangeButtonText
        {
            get
            {
                var revisions = Cand.ContainerNodes?.Select(x => x.DocumentNode?.Revision)?.Where(x => x != null)?.ToList();
                int toVersion = revisions?.FirstOrDefault()?.Version ?? 0;
                // Without a selection the text falls back to "Update" when the current version
                // differs from the highest, and "Roll back" when it equals it.
                if (selectedMetaData == null)
                    return toVersion != highestVersion ? "Update" : "Roll back";

                // With a selection a negative distance reads "Roll back", a positive one "Update";
                // at distance 0 an unfinished, modified candidate reads "Revert" and anything else
                // gives empty text.
                return versionSelectedToCurrDiff < 0 ? "Roll back" : versionSelectedToCurrDiff > 0 ? "Update" : Cand.ChangeProgress != ChangeProgress.Finished ? Cand.ContainerNodes.Any(cn => cn.DocumentNode.IsModified || cn.DocumentNode.HasModifiedDescendants) ? "Revert" : "" : "";
            }
        }
        public string ChangeButtonExplanation
        {
            get
            {
                // The dependent-cluster count is appended to every explanation returned while a
                // version is selected, even when the main text is empty.
                var suffix = (Cand.Downstream?.Count ?? 0) > 0 ? string.Format(" ({0} dependent other clusters)", Cand.Downstream.Count) : "";
                var versions = Math.Abs(versionSelectedToCurrDiff);
                var pluralSuffix = versions == 1 ? "" : "s";
                if (selectedMetaData == null) return "";
                // Distance -1 gives "Roll back 1 version", 3 gives "Roll forward 3 versions", and
                // distance 0 after finishing gives, for example, "Changed from 5*" when the
                // candidate started out modified.
                return (versionSelectedToCurrDiff < 0 ? string.Format("Roll back {0} version{1}", versions, pluralSuffix) : versionSelectedToCurrDiff > 0 ? string.Format("Roll forward {0} version{1}", versions, pluralSuffix) : (Cand.ChangeProgress == ChangeProgress.Finished ? string.Format("Changed from {0}{1}", originalVersion, originallyChanged ? "*" : "") : Cand.ContainerNodes.Any(cn => cn.DocumentNode.IsModified || cn.DocumentNode.HasModifiedDescendants) ? "Revert to published repository version" : "")) + suffix;
            }
        }
        public Visibility ChangeProgressVisibility { get => ChangeVisibility.Not(); }
        public Visibility ShowNestedCheckboxVisibility { get => Visibility.Visible; }

        bool showNested;
        public bool ShowNested
        {
            get => showNested;
            set
            {
                showNested = value;
                OnPropertyChanged("ShowNested");
                OnPropertyChanged("NestedPathVisibility");
            }
        }

        public Visibility NestedPathVisibility => !showNested ? Visibility.Collapsed : Visibility.Visible;

        public ICommand PreviousLocationCommand { get; }
        public ICommand NextLocationCommand { get; }
        public ICommand ChangeCommand { get; }
        public ICommand OpenDocumentCommand { get; }
        public Visibility OpenDocumentVisibility { get => Visibility.Collapsed; }
        public Visibility OpenDocumentProgressVisibility { get => Visibility.Collapsed; }

        /// <summary>
        /// The positioner moves first, then the callback runs so the owner can react to the new
        /// location; PreviousLocation follows the same order.
        /// </summary>
        void NextLocation()
        {
            cp.NavigateToNext(index.ToString());
            NavigationCallback.Invoke();
        }
        void PreviousLocation()
        {
            cp.NavigateToPrevious(index.ToString());
            NavigationCallback.Invoke();
        }

        // Performs the actual change.
        async Task Change()
        {
            // Warnings are gathered into one message, with empty strings serving as blank
            // separator lines.
            var questions = new List<string>();
            if (Cand.ContainerNodes.Any(cn => cn.DocumentNode.IsModified))
                questions.AddRange(new string[] { "Proceeding with this action might cause un-published and/or un-saved changes. Consider publishing before proceeding.", "" });

            // Only the first container node of each downstream candidate is checked for
            // modification.
            var possibleModifiedContainerNodes = Cand.Downstream?.Select(d => d.ContainerNodes?.FirstOrDefault())?.Where(cn => cn?.DocumentNode?.IsModified ?? false);
            var containerNodes = possibleModifiedContainerNodes?.ToList();
            if (containerNodes != null && containerNodes.Any())
            {
                questions.AddRange(new string[] { "Proceeding with this action might cause un-published and/or un-saved changes in these nested clusters below to potentially be lost.  Consider publishing these before proceeding:", "" });
                // Each non-empty traversal of a modified downstream node gets its own line, with
                // the file path in parentheses when one is set.
                foreach (var d in containerNodes)
                    foreach (var t in d.Traversals.Where(t => t != null && t.Any()))
                    {
                        var a = string.Join(" → ", t);
                        questions.Add(d.DisplayName + " at " + a + (string.IsNullOrEmpty(d.FilePath) ? "" : " (" + d.FilePath + ")"));
                    }
            }

            // Any answer other than Yes aborts before the progress state or the log is touched.
            if (questions.Count > 0)
                if (MessageBox.Show(string.Join("\n", questions), "Do you want to proceed?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;

            // A candidate with no change type is marked Finished without calling the context.
            if (Cand.ChangeType == ChangeType.None)
            {
                Cand.ChangeProgress = ChangeProgress.Finished;
                return;
            }

            // Setting Starting collapses the action area and disables ActionEnabled while the
            // change runs.
            Cand.ChangeProgress = ChangeProgress.Starting;
            string name = "definition";
            // The word becomes "script" only when a selected entry has a format other than
            // Definition; no selection keeps "definition".
            if (selectedMetaData?.MetaData != null && selectedMetaData.MetaData.ContentFormat != ContentFormat.Definition)
                name = "script";

            ChangeLog = "Communicating with library to change this " + name;
            // Yielding lets the continuation resume later, so the new log text and progress state
            // can be shown before the long context call.
            await Task.Yield();

            OnPropertyChanged("ChangeButtonExplanation");
            OnPropertyChanged("ChangeVisibility");
            OnPropertyChanged("ChangeProgressVisibility");

            Action<string> updateLogOnUi = l =>
            {
                ChangeLog = l;
            };

            // NOTE: logging the change
            cc.LogCallback = l =>
            {
                Helper.RunOnUiThread(() =>
                {
                    updateLogOnUi(l);
                }, true);
            };

            // Distinct instance ids of ancestor container nodes are collected before the change
            // and are passed with the event.
            var ancestralInstanceIds = Cand.ContainerNodes?.Where(cn => cn.ParentDocumentNode?.AncestorContainerNodes != null).SelectMany(cn => cn.ParentDocumentNode.AncestorContainerNodes).Select(cn => cn.InstanceId).Distinct().ToList();

            // NOTE: change the definition library
            var changedGuidRevisions = await cc.Change(index, selectedMetaData.MetaData);
            // An empty or null result means nothing changed, which is reported in the log instead
            // of raising the event.
            if (changedGuidRevisions != null && changedGuidRevisions.Any())
            {
                await UpdateViewModelCallback(this);
                // The first entry's number is highestVersion minus the selected version, read
                // after the callback: highest 7 and selected 5 gives 2.
                var firstChange = new Tuple<Guid, SlugNameVersion, int, string>(changedGuidRevisions[0].Item1, changedGuidRevisions[0].Item2, highestVersion - selectedMetaData.MetaData.Version, changedGuidRevisions[0].Item2.Url);
                var updates = new List<Tuple<Guid, SlugNameVersion, int, string>>() { firstChange };
                if (changedGuidRevisions.Count > 1)
                {
                    for (int i = 1; i < changedGuidRevisions.Count; i++)
                    {
                        // Every further changed instance gets 0 and the Url of the first change
                        // rather than its own.
                        var change = new Tuple<Guid, SlugNameVersion, int, string>(changedGuidRevisions[i].Item1, changedGuidRevisions[i].Item2, 0, changedGuidRevisions[0].Item2.Url);
                        updates.Add(change);
                    }
                }
                RaiseChanged_CandidateToWindow(updates, ancestralInstanceIds);
            }
            else
                ChangeLog = "Unable to change the cluster";
        }
    }
}
