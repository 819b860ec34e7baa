/*
 * Drives the location discovery dialog. Load asks the authentication context for its discoverable
 * locations on a worker thread. It drops any whose URL matches one returned by getCurrentUrlsFn
 * under UrlComparer, fills DiscoveredLocations and sets a status line. The list view fills
 * SelectedLocations; Confirm turns each selected URL into a storage location through
 * locationFactoryFn and checks its access. It raises OnConfirm only when none of them is
 * inaccessible. Cancel simply raises OnCancel.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Eto.Forms;

namespace DefinitionLibrary.UI
{
    public class DiscoverLocationsViewModel : BaseViewModel
    {
        private ObservableCollection<Shared.IDiscoveredLocation> discoveredLocations;
        /// <summary>
        /// Starts as a List, but the main constructor replaces it with an ObservableCollection.
        /// </summary>
        private IList<Shared.IDiscoveredLocation> selectedLocations = new List<Shared.IDiscoveredLocation>();
        private string uriDescriptor;
        private IAuthenticationContext authContext;
        /// <summary>
        /// Called in Confirm with the context, a discovered URL and true; it may return null, in
        /// which case that URL is skipped.
        /// </summary>
        private Func<IAuthenticationContext, string, bool, IRemoteStorageLocation> locationFactoryFn;
        private bool hasSelectedItems;
        private string discoveryStatusStr;
        private string uriToolTip;
        /// <summary>
        /// Called once per Load, after discovery completes, to get the URLs already in use.
        /// </summary>
        private Func<List<string>> getCurrentUrlsFn;
        
        public event Action<List<IRemoteStorageLocation>> OnConfirm;
        public event Action OnCancel;

        public ICommand ConfirmCommand { get; }
        public ICommand CancelCommand { get; }

        public ObservableCollection<Shared.IDiscoveredLocation> DiscoveredLocations
        {
            get
            {
                return discoveredLocations;
            }
            set
            {
                if (discoveredLocations != value)
                {
                    discoveredLocations = value;
                    OnPropertyChanged(nameof(DiscoveredLocations));
                }
            }
        }

        public IList<Shared.IDiscoveredLocation> SelectedLocations
        {
            get
            {
                return selectedLocations;
            }
            set
            {
                if (selectedLocations != value)
                {
                    selectedLocations = value;
                    OnPropertyChanged(nameof(SelectedLocations));
                    OnPropertyChanged(nameof(HasSelectedItems));
                }
            }
        }

        public bool HasSelectedItems
        {
            get
            {
                return hasSelectedItems;
            }
            set
            {
                if (hasSelectedItems != value)
                {
                    hasSelectedItems = value;
                    OnPropertyChanged(nameof(HasSelectedItems));
                }
            }
        }

        /// <summary>
        /// Example: descriptor "GitHub repository URL" gives "GitHub repository URL locations
        /// found:".
        /// </summary>
        public string FoundHeadingStr { get { return uriDescriptor + " locations found:"; } }

        public string DiscoveryStatusStr
        {
            get { return discoveryStatusStr; }
            set
            {
                discoveryStatusStr = value;
                OnPropertyChanged("DiscoveryStatusStr");
            }
        }

        public string UriToolTip { get => uriToolTip; }

        /// <summary>
        /// Leaves the context, the factory and both commands null; Load on such an instance returns
        /// at once.
        /// </summary>
        public DiscoverLocationsViewModel()
        {
        }

        /// <summary>
        /// Both collections are created here, before Load or any selection can run.
        /// </summary>
        public DiscoverLocationsViewModel(IAuthenticationContext authContext, Func<IAuthenticationContext, string, bool, IRemoteStorageLocation> locationFactoryFn,
            string uriDescriptor, string uriToolTip, Func<List<string>> getCurrentUrlsFn, IFileLogger logger)
        {
            this.uriDescriptor = uriDescriptor;
            this.authContext = authContext;
            this.locationFactoryFn = locationFactoryFn;
            this.uriToolTip = uriToolTip;
            this.getCurrentUrlsFn = getCurrentUrlsFn;

            discoveredLocations = new ObservableCollection<Shared.IDiscoveredLocation>();
            selectedLocations = new ObservableCollection<Shared.IDiscoveredLocation>();

            ConfirmCommand = new RelayCommand(Confirm);
            CancelCommand = new RelayCommand(Cancel);
        }


        /// <summary>
        /// Returns without setting any status when there is no context. Discovery is started before
        /// the list is cleared, so the clear happens on the calling thread while the query runs.
        /// </summary>
        internal async Task Load()
        {
            if (authContext == null)
            {
                return;
            }

            DiscoveryStatusStr = "Discovering ...";

            Task<List<Shared.IDiscoveredLocation>> task = Task.Run(async ()
                => await authContext.DiscoverLocations());

            discoveredLocations.Clear();

            List<Shared.IDiscoveredLocation> allDiscoveredLocations = await task;

            // A null result and an empty result both give the same message and leave the list
            // empty.
            if (allDiscoveredLocations == null || allDiscoveredLocations.Count == 0)
            {
                DiscoveryStatusStr = "Could not find any new available connections";
            }
            else
            {
                List<string> currentUrls = getCurrentUrlsFn.Invoke();

                // Keeps only discovered entries whose URL equals none of the current URLs.
                // Example: 5 found, 2 already present, gives 3 kept and "Found 3 new available
                // locations".
                List<Shared.IDiscoveredLocation> newDiscoveredLocations
                    = allDiscoveredLocations.Where(ndl => !currentUrls.Any(cu => Shared.UrlComparer.AreUrlsEqual(ndl.Url, cu))).ToList();

                if (newDiscoveredLocations == null || newDiscoveredLocations.Count == 0)
                {
                    DiscoveryStatusStr = "Could not find any new available unused locations";
                }
                else
                {
                    DiscoveryStatusStr = $"Found {newDiscoveredLocations.Count} new available locations";
                }

                if (newDiscoveredLocations != null && newDiscoveredLocations.Count > 0)
                {
                    DiscoveryStatusStr = $"Found {newDiscoveredLocations.Count} new available locations";

                    foreach (Shared.IDiscoveredLocation dl in newDiscoveredLocations)
                    {
                        discoveredLocations.Add(dl);
                    }
                }
            }

            // Raises the status notification once more after the list has been filled.
            OnPropertyChanged("DiscoveryStatusStr");
        }

        /// <summary>
        /// Runs as async void from the command. With no selection it does nothing at all.
        /// HasSelectedItems is cleared before the first await so the selection reads as empty while
        /// locations are prepared.
        /// </summary>
        private async void Confirm()
        {
            List<IRemoteStorageLocation> retStorageLocations = null;
            if (selectedLocations != null && selectedLocations.Count() > 0)
            {
                DiscoveryStatusStr = "Preparing location ...";
                List<Shared.IDiscoveredLocation> discoveredLocations = selectedLocations.Where(sc => sc != null).ToList();
                HasSelectedItems = false;

                List<IRemoteStorageLocation> inaccessible = new List<IRemoteStorageLocation>();

                foreach (Shared.IDiscoveredLocation dl in discoveredLocations)
                {
                    IRemoteStorageLocation newStorageLocation = locationFactoryFn.Invoke(authContext, dl.Url, true);
                    if (newStorageLocation != null)
                    {
                        // A location whose access is not yet known is queried once for the current
                        // user before it is judged.
                        if (newStorageLocation.StorageAccessType == Shared.StorageAccessType.NotYetSet)
                        {
                            await newStorageLocation.GetConnectionInfoForCurrentUser();
                        }
                        // Kept only when access became known and is not NoAccess; an unresolved
                        // NotYetSet counts as inaccessible.
                        if (newStorageLocation.StorageAccessType != Shared.StorageAccessType.NotYetSet && newStorageLocation.StorageAccessType != Shared.StorageAccessType.NoAccess)
                        {
                            if (retStorageLocations == null)
                            {
                                retStorageLocations = new List<IRemoteStorageLocation>();
                            }
                            retStorageLocations.Add(newStorageLocation);
                        }
                        else
                        {
                            inaccessible.Add(newStorageLocation);
                        }
                    }
                }

                // Any inaccessible location stops the whole confirm. Its label is listed, for
                // example "A, B were found to be inaccessible…", and OnConfirm is not raised, so
                // the dialog stays open for re-selection.
                if (inaccessible.Any())
                {
                    DiscoveryStatusStr = $"{string.Join(", ", inaccessible.Select(l => l.Label))} {(inaccessible.Count == 1 ? "was" : "were")} found to be inaccessible. Please de-select and try again";
                    return;
                }

                DiscoveryStatusStr = $"Preparation complete. Closing ...";

                // The list is still null when the factory returned null for every selected URL.
                OnConfirm?.Invoke(retStorageLocations);
            }
        }

        private void Cancel()
        {
            OnCancel?.Invoke();
        }
    }
}
