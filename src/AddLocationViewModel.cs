using System;
using System.Windows;
using System.Windows.Input;
using System.Drawing.Imaging;
using DefinitionLibrary.Shared;
using Eto.Forms;
using System.Linq;

namespace DefinitionLibrary.UI
{
    /// <summary>
    /// View model for the add-location dialog; the location is created and checked on Check, and
    /// Confirm passes on that checked object.
    /// </summary>
    public class AddLocationViewModel : BaseViewModel
    {
        string url;
        string checkStatusText = "";
        bool canConfirm;
        string confirmText;
        IAuthenticationContext authContext;
        IFileLogger logger;
        string uriDescriptor;
        string uriToolTip;
        IRemoteStorageLocation newStorageLocation;

        Func<IAuthenticationContext, string, bool, IRemoteStorageLocation> locationFactoryFn;

        /// <summary>
        /// The text shown above and in the box to enter the URI in the window
        /// </summary>
        public string Url {
            get
            {
                return url;
            }
            set
            {
                if (url != value)
                {
                    url = value;
                    // A location checked for the previous address must not be confirmed for this one.
                    CanConfirm = false;
                    OnPropertyChanged("CheckStatusText");
                    OnPropertyChanged("CanCheck");
                }
            }
        }

        public bool CanCheck => !string.IsNullOrWhiteSpace(url);

        public bool CanConfirm { get => canConfirm; set { if (canConfirm != value) { canConfirm = value; OnPropertyChanged("CanConfirm"); } } }

        /// <summary>
        /// The descriptive label shown above the box to enter the URI in the window
        /// </summary>
        public string EnterUrlPathText => "Enter " + uriDescriptor + ":";

        /// <summary>
        /// The text to use to show the result when the user clicks to check Url 
        /// </summary>
        public string CheckStatusText { get => checkStatusText; set { if (!DefinitionLibrary.Shared.Extensions.Eq(checkStatusText, value)) { checkStatusText = value; OnPropertyChanged("CheckStatusText"); } } }


        /// <summary>
        /// The text to use to show the confirm button 
        /// </summary>
        public string ConfirmText { get => confirmText; set { if (!DefinitionLibrary.Shared.Extensions.Eq(confirmText, value)) { confirmText = value; OnPropertyChanged("ConfirmText"); } } }

        public string UriToolTip => uriToolTip;

        public ICommand CheckCommand { get; }

        public ICommand ConfirmCommand { get; }

        public ICommand CancelCommand { get; }

        public AddLocationViewModel() { }
        public AddLocationViewModel(IAuthenticationContext authContext, Func<IAuthenticationContext,string, bool, IRemoteStorageLocation> locationFactoryFn, string uriDescriptor, string uriToolTip, IFileLogger logger)
        {
            this.authContext = authContext;
            this.logger = logger;
            this.uriDescriptor = uriDescriptor;
            this.uriToolTip = uriToolTip;
            this.locationFactoryFn = locationFactoryFn;
            
            CheckCommand = new RelayCommand(Check);

            // Passes whatever the last Check produced, which can be null or a failed location if
            // Confirm is reached.
            ConfirmCommand = new RelayCommand(() => OnConfirm?.Invoke(newStorageLocation));

            // Command to close the window
            CancelCommand = new RelayCommand(() => OnCancel?.Invoke());
            confirmText = "Close & add " + uriDescriptor;
            OnPropertyChanged("EnterUrlPathText");

            OnPropertyChanged("CheckStatusText");
            OnPropertyChanged("ConfirmText");
            OnPropertyChanged("UriToolTip");
            OnPropertyChanged("CanConfirm");
        }

        /// <summary>
        /// async void: runs from the command without being awaited, and exceptions after an await
        /// are not returned to it.
        /// </summary>
        private async void Check() {

            // Backing fields are set directly, with notifications raised manually at the end,
            // except for the "Checking" text.
            checkStatusText = "Checking ...";
            OnPropertyChanged("CheckStatusText");
            bool urlResolved = false;
            
            // The false argument is passed through to the factory unchanged. A null result is
            // treated as a failed check.
            // Kept in a local until the end, so an overlapping check cannot swap the object this
            // one reads after its awaits.
            var location = locationFactoryFn.Invoke(authContext, url, false);
            string resolutionError = null;
            Tuple<bool,string> spec = null;
            if (location != null)
            {
                spec = await location.ResolveUrl();
            }
            // Null means no location was created or ResolveUrl returned no result.
            if (spec == null)
            {
                checkStatusText = "Unable to perform check. Please consult the logs for more information";
                canConfirm = false;
            }
            else
            {
                urlResolved = spec.Item1;
                resolutionError = spec.Item2;
                var canonicalUrl = location.LocationId;

                if (urlResolved && !string.IsNullOrEmpty(canonicalUrl))
                {
                    // Access level is fetched only if resolution did not already set it.
                    if (location.StorageAccessType == StorageAccessType.Unspecified)
                    {
                        await location.GetConnectionInfoForCurrentUser();
                    }

                    if (location.StorageAccessType != StorageAccessType.Unspecified && location.StorageAccessType != StorageAccessType.NoAccess)
                    {
                        // If the address resolved to a different canonical form, that form is
                        // reported so the user can see what will be added.
                        checkStatusText = DefinitionLibrary.Shared.Extensions.Eq(canonicalUrl, url) ? "Successfully checked " + url : "Successfully resolved to " + canonicalUrl;
                        canConfirm = true;
                    }
                    else
                    {
                        checkStatusText = "Resolved to " + canonicalUrl + " but this was found to be inaccessible";
                        canConfirm = false;
                    }
                }
                else if (!string.IsNullOrEmpty(resolutionError))
                {
                    checkStatusText = resolutionError;
                    canConfirm = false;
                }
                else
                {
                    checkStatusText = "Unexpected result from check. Please consult the logs for more information";
                    canConfirm = false;
                }
            }
            newStorageLocation = location;
            OnPropertyChanged("CanConfirm");
            OnPropertyChanged("CheckStatusText");
            OnPropertyChanged("ConfirmText");
        }

        /// <summary>
        /// Each key release clears the previous result; an edited address also needs a new check
        /// before it can be confirmed.
        /// </summary>
        internal void ReviewCanCheck(string currentUrl)
        {
            Url = currentUrl;
            checkStatusText = "";
            OnPropertyChanged("CanCheck");
            OnPropertyChanged("CheckStatusText");
        }

        public event Action<IRemoteStorageLocation> OnConfirm;
        public event Action OnCancel;
    }
}
