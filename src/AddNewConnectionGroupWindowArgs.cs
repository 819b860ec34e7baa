/*
 * Event arguments carrying a list of AuthClientInfo records, readable after construction; the list
 * is kept by reference, so later changes to it show through the property.
 */
using DefinitionLibrary.Shared;
using System;
using System.Collections.Generic;

namespace DefinitionLibrary.UI
{
    internal class AddNewConnectionGroupWindowArgs : EventArgs
    {
        public List<AuthClientInfo> existingClientInfo { get; }

        public AddNewConnectionGroupWindowArgs(List<AuthClientInfo> existingClientInfo)
        {
            this.existingClientInfo = existingClientInfo;
        }
    }
}
