/*
 * View models for an update window. UpdateViewModel.Load calls the host-supplied Prepare delegate
 * to get a canvas context and positioner, then asks the context to build change candidates. Each
 * candidate whose document revision URL resolves to a remote storage location is wrapped in an
 * UpdateCandidateViewModel, and the observable Candidates list is synced to that result in place.
 * The same rebuild callback is handed to every candidate so that any candidate can start a fresh
 * pass, and candidate events are re-raised through Changed_WindowToLoader. MetaDataViewModel wraps
 * a MetaData record with selection and enable flags for binding.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;



namespace DefinitionLibrary.UI
{
    public class UpdateViewModel : BaseViewModelCloseWindows
    {
        /// <summary>
        /// Returns a success flag, a message to show on failure, and the context and positioner.
        /// Load treats a null tuple, a false flag or a null context or positioner as failure.
        /// </summary>
        public Func<Task<Tuple<bool, string, ICanvasContext, ICanvasPositioner>>> Prepare;

        private IRemoteStorageManager rsm;
        private ICanvasContext cc;
        private ICanvasPositioner cp;
        private IFileLogger logger;

        
        public event EventHandler Changed_WindowToLoader;
        /// <summary>
        /// Callers must pass UpdateRemoveEventArgs, because the direct cast throws for any other
        /// type; the event is re-raised with this view model as sender.
        /// </summary>
        private void OnChanged_WindowToLoader(object sender, EventArgs e)
        {
            var ru = (UpdateRemoveEventArgs)e;
            Changed_WindowToLoader?.Invoke(this, ru);
        }

        public ICommand ReturnToOriginalViewCommand { get; }

        /// <summary>
        /// This field has no notifying setter, so Load raises the visibility notifications itself
        /// once loading ends.
        /// </summary>
        private bool isLoading = true;
        private string loadingMessage = "Loading ...";
        public string LoadingMessage
        {
            get => loadingMessage;
            set
            {
                loadingMessage = value;
                OnPropertyChanged(nameof(LoadingMessage));
                // Also raises LoadingMessageVisibility so the new text shows with the current
                // loading state.
                OnPropertyChanged(nameof(LoadingMessageVisibility));
            }
        }
        private ObservableCollection<UpdateCandidateViewModel> candidates = new ObservableCollection<UpdateCandidateViewModel>();
        public ObservableCollection<UpdateCandidateViewModel> Candidates
        {
            get => candidates;
            set
            {
                candidates = value;
                OnPropertyChanged(nameof(Candidates));
                // Only replacing the whole collection raises these notifications; in-place edits
                // to Candidates do not, so Load raises the text notifications itself.
                OnPropertyChanged(nameof(FilterVisibility));
                OnPropertyChanged(nameof(DisplayUpdatesAvailableText));
                OnPropertyChanged(nameof(DisplayAtLatestText));
            }
        }
        public Visibility FilterVisibility => Candidates != null ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// With three candidates of which two have updates, the texts read "Updates available (2)"
        /// and "Based on latest version (1)".
        /// </summary>
        public string DisplayUpdatesAvailableText => Candidates != null ?  $"Updates available ({Candidates.Where(c => c.UpdatesAvailable).Count()})" : "";
        public string DisplayAtLatestText => Candidates != null ? $"Based on latest version ({Candidates.Where(c => !c.UpdatesAvailable).Count()})" : "";

        private bool displayUpdatesAvailable = true;
        public bool DisplayUpdatesAvailable
        {
            get => displayUpdatesAvailable;
            set
            {
                displayUpdatesAvailable = value;
                // Both setters push both flags to every candidate, so toggling one filter
                // re-evaluates visibility with the other's current value.
                foreach (var c in candidates)
                    c.UpdateVisibility(displayUpdatesAvailable, displayAtlatest);
                OnPropertyChanged(nameof(DisplayUpdatesAvailable));
            }
        }
        private bool displayAtlatest = true;
        public bool DisplayAtLatest
        {
            get => displayAtlatest;
            set
            {
                displayAtlatest= value;
                foreach (var c in candidates)
                    c.UpdateVisibility(displayUpdatesAvailable, displayAtlatest);
                OnPropertyChanged(nameof(DisplayAtLatest));
            }
        }
        private MetaDataViewModel selectedMetaData;
        public MetaDataViewModel SelectedMetaData
        {
            get => selectedMetaData;
            set
            {
                if (selectedMetaData != value)
                {
                    selectedMetaData = value;
                    OnPropertyChanged(nameof(SelectedMetaData));
                }
            }
        }


        /// <summary>
        /// Stays collapsed while cp is null, which is the case before a successful Prepare; after
        /// that it is visible only when the positioner is away from home.
        /// </summary>
        public Visibility ReturnToHomeVisibility => (cp?.IsHome ?? true) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility LoadingMessageVisibility => isLoading ? Visibility.Visible : Visibility.Collapsed;
        public Visibility CandidatesVisibility => LoadingMessageVisibility.Not();

        internal UpdateViewModel(IRemoteStorageManager rsm, IFileLogger logger)
        {
            this.rsm = rsm;
            this.logger = logger;

            // The command goes through ReturnToHome, which needs cp to have been set by a
            // successful Load.
            ReturnToOriginalViewCommand = new Eto.Forms.RelayCommand(ReturnToHome);
        }

        public async Task Load()
        {
            isLoading = true;

            LoadingMessage = $"Analysing and grouping content across the Grasshopper document hierarchy ...";
            // Yielding gives the message a chance to display before the longer work continues.
            await Task.Yield();

            if (Candidates != null)
            {
                // Clears old items so stale candidates are not shown while a reload runs.
                Candidates.Clear();
            }

            // Given to each candidate so that navigation triggered there refreshes the return-home
            // button.
            Action navigationCallback = () => OnPropertyChanged(nameof(ReturnToHomeVisibility));

            bool prepared = false;
            if (Prepare != null)
            {
                try
                {
                    var prep = await Prepare();
                    if (prep == null || !prep.Item1 || prep.Item3 == null || prep.Item4 == null)
                    {
                        LoadingMessage = prep?.Item2 ?? "Error during loading, please see logs for details";
                        logger?.Log("UpdateViewModelCallback preparation error", "Message", prep?.Item2 ?? "null");
                    }
                    else
                    {
                        cc = prep.Item3;
                        cp = prep.Item4;
                        // Marks the current view as home; ReturnToHome later navigates back to it.
                        cp?.SetCurrentAsHome();
                        prepared = true;
                    }
                }
                catch (Exception e)
                {
                    // A thrown Prepare is only logged: prepared stays false and no candidates are
                    // built.
                    logger?.Log("Error calling Prepare in UpdateViewModel.Load", e);
                }

            }


            // Declared as null first so the lambda can refer to itself, since it is passed into
            // every candidate it creates.
            Func<UpdateCandidateViewModel, Task> updateViewModelCallback = null;
            updateViewModelCallback = async (currCcvm) =>
            {
                try
                {
                    // The rebuild only goes ahead when CreateChangeCandidates succeeds and yields
                    // a non-empty list; otherwise Candidates is left as it was.
                    if ((await cc.CreateChangeCandidates()) && cc.ChangeCandidates != null && cc.ChangeCandidates.Any())
                    {
                        var firstCandidate = cc.ChangeCandidates.FirstOrDefault();
                        var ancestorNodes = firstCandidate.ContainerNodes.FirstOrDefault().DocumentNode.AncestorDocumentNodes;
                        var rootMostNode = ancestorNodes?.Any() == true ? ancestorNodes.First() : firstCandidate.ContainerNodes.FirstOrDefault().DocumentNode;

                        var candidateViewModels = new List<UpdateCandidateViewModel>();
                        // Candidates with no revision or no resolvable location are skipped, so i
                        // is the index in cc.ChangeCandidates, not in Candidates. For example, if
                        // entry 1 is skipped, the view models hold indexes 0 and 2.
                        for (int i = 0; i < cc.ChangeCandidates.Count; i++)
                        {
                            var rev = cc.ChangeCandidates[i].ContainerNodes?.FirstOrDefault()?.DocumentNode?.Revision;
                            if (rev != null)
                            {
                                var loc = rsm.GetLocationByUrl(rev.Url);
                                if (loc != null)
                                {
                                    var cvm = new UpdateCandidateViewModel(cc, cp, i, updateViewModelCallback, navigationCallback, loc);
                                    await cvm.Load();
                                    cvm.UpdateVisibility(displayUpdatesAvailable, displayAtlatest);
                                    candidateViewModels.Add(cvm);

                                }
                            }
                        }
                        // Trims trailing items first, then overwrites by index and appends the
                        // rest. For example, five old items and three new ones remove indexes 4
                        // and 3, then replace indexes 0 to 2, and the same collection instance is
                        // kept.
                        for (int i= Candidates.Count - 1; i >= candidateViewModels.Count; i--)
                        {
                            Candidates.RemoveAt(i);
                        }

                        for (int i = 0; i < candidateViewModels.Count; i++)
                        {
                            if (i < Candidates.Count)
                            {
                                Candidates[i] = candidateViewModels[i];
                            }
                            else
                            {
                                Candidates.Add(candidateViewModels[i]);
                            }

                        }

                        foreach (var cand in Candidates)
                        {
                            // The forwarding handler is attached to every item that is in the list
                            // after each pass.
                            cand.Changed_CandidateToWindow += OnChanged_WindowToLoader;
                        }


                        // A call coming from a candidate refreshes the counts here; the first call
                        // from Load relies on the notifications at the end of Load.
                        if (currCcvm != null)
                        {
                            OnPropertyChanged(nameof(DisplayUpdatesAvailableText));
                            OnPropertyChanged(nameof(DisplayAtLatestText));
                        }

                    }
                }
                catch (Exception e)
                {
                    // When Load itself triggered the call, currCcvm is null, so "null" and the
                    // default version are logged.
                    logger?.Log($"UpdateViewModelCallback error",
                        e,
                        "slug", currCcvm?.Cand?.LatestMetaData?.Slug ?? "null",
                        "version", currCcvm?.Cand?.LatestMetaData?.Version ?? default);
                }
            };



            if (prepared)
            {
                LoadingMessage = $"Creating update items ...";
                await Task.Yield();

                await updateViewModelCallback(null);
            }

            // Reached on every path, including failed preparation, and it switches the view from
            // the message to the candidates.
            isLoading = false;
            OnPropertyChanged(nameof(LoadingMessageVisibility));
            OnPropertyChanged(nameof(CandidatesVisibility));
            OnPropertyChanged(nameof(DisplayUpdatesAvailableText));
            OnPropertyChanged(nameof(DisplayAtLatestText));
        }

        private void ReturnToHome()
        {
            // Throws if cp was never set, because this call has no null check.
            cp.ReturnToHome();
            OnPropertyChanged(nameof(ReturnToHomeVisibility));
        }

        protected override void CloseWindow()
        {
            // Runs the assigned Close action, if there is one.
            Close?.Invoke();
        }

    }

    /// <summary>
    /// Wraps a MetaData record for binding; IsSelected and IsEnabled raise change notifications on
    /// every set, even when the value is the same.
    /// </summary>
    public class MetaDataViewModel : BaseViewModel
    {
        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
        private bool isEnabled = true;
        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        private readonly MetaData md;
        /// <summary>
        /// MetaData converts to SlugNameVersion, and both Version and Snv read through that
        /// conversion.
        /// </summary>
        public int Version => ((SlugNameVersion)md).Version;
        public string Note => md.Note;
        public SlugNameVersion Snv => md;
        public MetaData MetaData => md;

        public MetaDataViewModel(MetaData md) 
        {
            this.md = md;
        }
    }


    /// <summary>
    /// Exposes a Close action that a view model invokes to close its window.
    /// </summary>
    internal interface ICloseWindows
    {
        Action Close { get; set; }
    }
}
