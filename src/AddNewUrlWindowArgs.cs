/*
 * Event arguments bundling an authentication context with the descriptor and tool-tip text that
 * AddLocationWindow's constructor also takes; all three are set once and exposed through get-only
 * properties.
 */
using DefinitionLibrary.Shared;
using System;

namespace DefinitionLibrary.UI
{
    internal class AddNewUrlWindowArgs : EventArgs
    {
        public IAuthenticationContext AuthContext { get; }
        public string UriDescriptor { get; }
        public string UriToolTip { get; }

        public AddNewUrlWindowArgs(IAuthenticationContext authContext, string uriDescriptor, string uriToolTip)
        {
            AuthContext = authContext;
            UriDescriptor = uriDescriptor;
            UriToolTip = uriToolTip;
        }
    }
}
