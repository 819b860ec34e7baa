/*
 * Microsoft variant of the authentication dialog, which adds only its own title and a log handler
 * that refreshes the AuthLog text on every line.
 */
using System.Collections.Generic;
using DefinitionLibrary.Shared;
using Eto.Forms;

namespace DefinitionLibrary.UI
{
    public class AuthenticateMicrosoftGraphViewModel : AuthenticateViewModelBase
    {
        /// <summary>
        /// Example: label "work" gives "Authenticate with Microsoft (work)"; without a label the
        /// plain title is used.
        /// </summary>
        public override string Title
        {
            get
            {
                if (!string.IsNullOrEmpty(label))
                {
                    return "Authenticate with Microsoft (" + label + ")";
                }
                else
                {
                    return "Authenticate with Microsoft";
                }
            }
        }

        public AuthenticateMicrosoftGraphViewModel(IAuthenticationContext authContext, List<IRemoteStorageLocation> locations, string label)
        : base(authContext, locations, label)
        {
            // Unlike the GitHub variant, log lines are not inspected; each one only triggers a
            // refresh of AuthLog.
            updateLogOnUi = new System.Action<string>((l) =>
            {
                //handler for this is checking if on UI thread, bringing over if not
                OnPropertyChanged("AuthLog");
            });
        }
    }
}
