/*
 * Event arguments whose single storage location is assigned after construction through a public
 * setter, because the constructor sets nothing.
 */
using DefinitionLibrary.Shared;
using System;

namespace DefinitionLibrary.UI
{
    internal class RemoveLocationWindowArgs : EventArgs
    {
        public IRemoteStorageLocation Location { get; set; }

        public RemoveLocationWindowArgs()
        {
        }
    }
}
