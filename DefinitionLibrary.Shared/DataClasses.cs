using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DefinitionLibrary.Shared
{
    /// <summary>
    /// Identifies one version of a definition: its name, its slug in the library, the version
    /// number and the library's URL.
    /// </summary>
    [DataContract]
    public class SlugNameVersion
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Slug { get; set; }
        [DataMember] public int Version { get; set; }
        [DataMember] public string Url { get; set; }

        public SlugNameVersion()
        {
        }

        public SlugNameVersion(string name, string slug, int version)
        {
            Name = name;
            Slug = slug;
            Version = version;
        }
    }

    /// <summary>
    /// The version of a definition that a node on the canvas was made from.
    /// </summary>
    [DataContract]
    public class Revision : SlugNameVersion
    {
        [DataMember] public DateTime Date { get; set; }
        [DataMember] public string RelativePath { get; set; }
    }

    /// <summary>
    /// Everything the library stores about one version of a definition.
    /// </summary>
    public class MetaData : SlugNameVersion
    {
        public ContentFormat ContentFormat { get; set; }
        public string Note { get; set; }
        public List<string> Tags { get; set; }
        public string Author { get; set; }
        public string Maintainer { get; set; }
        public DateTime DateTimeUtc { get; set; }
        public List<PluginInfo> Plugins { get; set; }
        public SlugNameVersion OriginalHost { get; set; }
        public List<SlugNameVersion> Nested { get; set; }
        public List<SlugNameVersion> Lineage { get; set; }
        public bool Clusterable { get; set; }
        public bool Hopable { get; set; }
    }

    public class PluginInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }

    public class UserInfo
    {
        public string Login { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The authors of a definition's latest change, as display names by login, and its date.
    /// </summary>
    public class PRAuthorDateSummary
    {
        public string Slug { get; set; }
        public Dictionary<string, string> AuthorNamesByLogin { get; set; }
        public DateTime Date { get; set; }
    }

    public class DownloadHierarchyResult
    {
        public bool Success { get; set; }
        public string FilePath { get; set; }
        public IHierarchy Hierarchy { get; set; }
    }

    public class DownloadSourceCodeResult
    {
        public bool Success { get; set; }
        public string SourceCode { get; set; }
    }

    /// <summary>
    /// Raised when a candidate was published: its index among the canvas context's candidates, the
    /// containers to reformat and the groups of its nodes.
    /// </summary>
    public class PublishSetEventArgs : EventArgs
    {
        public int OriginalIndex { get; }
        public IEnumerable<Guid> ContainerIdsToReformat { get; }
        public IEnumerable<Guid> GroupIds { get; }

        public PublishSetEventArgs(int originalIndex, IEnumerable<Guid> containerIdsToReformat, IEnumerable<Guid> groupIds)
        {
            OriginalIndex = originalIndex;
            ContainerIdsToReformat = containerIdsToReformat;
            GroupIds = groupIds;
        }
    }

    /// <summary>
    /// Raised when instances changed version (each: instance id, new version, distance from the
    /// highest version, library URL), or when a definition was removed from the library.
    /// </summary>
    public class UpdateRemoveEventArgs : EventArgs
    {
        public List<Tuple<Guid, SlugNameVersion, int, string>> UpdateInfo { get; }
        public Guid[] AncestorInstanceIds { get; }
        public SlugNameVersion Removed { get; }

        public UpdateRemoveEventArgs(List<Tuple<Guid, SlugNameVersion, int, string>> updateInfo, Guid[] ancestorInstanceIds)
        {
            UpdateInfo = updateInfo;
            AncestorInstanceIds = ancestorInstanceIds;
        }

        public UpdateRemoveEventArgs(SlugNameVersion removed)
        {
            Removed = removed;
        }
    }

    /// <summary>
    /// Raised when a definition was placed on the canvas.
    /// </summary>
    public class ImportEventArgs : EventArgs
    {
        public Revision Revision { get; }
        public IEnumerable<Revision> NestedRevisions { get; }
        public IEnumerable<Guid> InstanceIds { get; }
        public Type ContainerNodeType { get; }
        public Guid[] OtherIds { get; }

        public ImportEventArgs(Revision revision, IEnumerable<Revision> nestedRevisions, IEnumerable<Guid> instanceIds, Type containerNodeType, Guid[] otherIds)
        {
            Revision = revision;
            NestedRevisions = nestedRevisions;
            InstanceIds = instanceIds;
            ContainerNodeType = containerNodeType;
            OtherIds = otherIds;
        }
    }
}
