/*
 * Event arguments holding an authentication context, the descriptor and tool-tip text for an
 * address, and a list of address strings; each value is set once in the constructor and read
 * through get-only properties, and the list is kept by reference.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;

namespace DefinitionLibrary.UI
{
    internal class DiscoverLocationsWindowArgs : EventArgs
    {
        public IAuthenticationContext AuthContext { get; }
        public string UriDescriptor { get; }
        public string UriToolTip { get; }
        public List<string> CurrentUrls { get; }


        public DiscoverLocationsWindowArgs(IAuthenticationContext authContext, string uriDescriptor, string uriToolTip, List<string> currentUrls)
        {
            AuthContext = authContext;
            UriDescriptor = uriDescriptor;
            UriToolTip = uriToolTip;
            CurrentUrls = currentUrls;
        }
    }
}
