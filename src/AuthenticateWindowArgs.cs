/*
 * Carries a context, a list of storage locations and a label to AddAuthContextWindow's handler,
 * which passes all three to the GitHub or Graph sign-in window; AddAuthContextViewModel sends a
 * null list.
 */
using DefinitionLibrary.Shared;
using System.Collections.Generic;

namespace DefinitionLibrary.UI
{
    internal class AuthenticateWindowArgs
    {
        public IAuthenticationContext authContext { get; }
        public List<IRemoteStorageLocation> locations { get; }
        public string label { get; }

        public AuthenticateWindowArgs(IAuthenticationContext authContext, List<IRemoteStorageLocation> locations,string label)
        {
            this.authContext = authContext;
            this.locations = locations;
            this.label = label;
        }

    }
}
