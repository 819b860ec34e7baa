/*
 * State behind the change-maintainer dialog. It keeps the collaborator map from display name to
 * login, a sorted copy of the names for the list, and the current typed or selected name. Setting
 * that name looks it up in the map, enables the set action only on a match, and refreshes the
 * warning text. The set and cancel commands report a true or false result to the window through
 * CloseAction.
 */
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace DefinitionLibrary.UI
{
    public class ChangeOwnerViewModel : BaseViewModel
    {
        public ICommand UpdateNewMaintainerEnabledCommand { get; }
        public ICommand SetNewMaintainerCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Assigned by the window after load; a null action makes both commands do nothing.
        /// </summary>
        public Action<bool?> CloseAction { get; set; }

        private Dictionary<string, string> originalOtherCollaborators;

        /// <summary>
        /// Updated only when the name matches a collaborator; a name that does not match leaves any
        /// earlier login in place.
        /// </summary>
        public string NewMaintainerLogin {get; private set;}

        private string currentNewMaintainer;

        /// <summary>
        /// Example: for Name "Lib" and a chosen name "x", the text reads "...if you set x as the
        /// new maintainer, you will not be able to publish any new versions of Lib."
        /// </summary>
        public string Warning
        {
            get
            {
                if(!string.IsNullOrEmpty(currentNewMaintainer))
                {
                    return "Attention: if you set " + currentNewMaintainer + " as the new maintainer, you will not be able to publish any new versions of " + this.Name + ".";
                }
                else
                {
                    return "Changing the maintainer will prevent you from publishing any new versions of " + this.Name + ".";
                }
            }
        }

        public string CurrentMaintainer { get; set; }

        public ObservableCollection<string> RepoNewMaintainers { get; set; }


        public string CurrentNewMaintainer
        {
            get
            {
                return currentNewMaintainer;
            }
            set
            {
                // Skipped when the value is unchanged, so repeated key-ups with the same text
                // raise no notifications.
                if(value != currentNewMaintainer)
                {
                    currentNewMaintainer = value;
                    // A cleared selection (null) is no collaborator; Dictionary keys cannot be null.
                    if(currentNewMaintainer != null && originalOtherCollaborators.ContainsKey(currentNewMaintainer))
                    {
                        // Key lookup is exact, which is why the window trims the text before
                        // setting it.
                        NewMaintainerLogin = originalOtherCollaborators[currentNewMaintainer];
                        newMaintainerEnabled = true;
                    }
                    else {
                        // Any name not in the map, including empty, disables the set action.
                        newMaintainerEnabled = false;
                    }
                    // Warning and NewMaintainerEnabled are derived from this value, so all three
                    // are announced together.
                    this.OnPropertyChanged("CurrentNewMaintainer");
                    this.OnPropertyChanged("Warning");
                    this.OnPropertyChanged("NewMaintainerEnabled");
                }
            }
        }

        private bool newMaintainerEnabled;
        public bool NewMaintainerEnabled
        {
            get
            {
                return newMaintainerEnabled;
            }
        }

        public ChangeOwnerViewModel(string name, string currentMaintainer, Dictionary<string, string> otherCollaborators)
        {
            this.Name = name;
            this.CurrentMaintainer = currentMaintainer;
            this.originalOtherCollaborators = otherCollaborators;
            // A sorted snapshot of the keys; later changes to the dictionary are not reflected in
            // the list.
            this.RepoNewMaintainers = new ObservableCollection<string>(otherCollaborators.Keys.OrderBy(c => c));
            SetNewMaintainerCommand = new RelayCommand(SetNewMaintainer);
            UpdateNewMaintainerEnabledCommand = new RelayCommand(UpdateNewMaintainerEnabled);
            CancelCommand = new RelayCommand(Cancel);
        }

        public void Load()
        {
            // Re-announces the list so bindings read it again once the window has loaded.
            this.OnPropertyChanged("RepoNewMaintainers");
        }

        public string Name
        {
            get;set;
        }

        /// <summary>
        /// Only ever sets the flag to true, and raises no notification for it.
        /// </summary>
        private void UpdateNewMaintainerEnabled()
        {
            if (!string.IsNullOrEmpty(currentNewMaintainer))
            {
                this.newMaintainerEnabled = true;
            }
        }

        private void SetNewMaintainer()
        {
            // Passes true whenever a name is present, false otherwise.
            CloseAction?.Invoke(!string.IsNullOrEmpty(currentNewMaintainer));
        }

        private void Cancel()
        {
            // Cancel always reports false.
            CloseAction?.Invoke(false);
        }
    }
}
