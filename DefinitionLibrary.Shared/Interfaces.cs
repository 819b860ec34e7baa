using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DefinitionLibrary.Shared
{
    // The plug-in that opens the dialogs implements these interfaces and hands the objects in.

    public interface IFileLogger
    {
        void Log(string message, params object[] args);
        void Log(string message, Exception ex, params object[] args);
        void Log(Exception ex, params object[] args);
    }

    /// <summary>
    /// Marks a type that carries a client ID and tenant ID.
    /// </summary>
    public interface IAuthenticationContextIds
    {
    }

    public interface IAuthenticationContextWithTenantId
    {
        string TenantId { get; }
    }

    /// <summary>
    /// One sign-in to a storage service. The UI picks its sign-in window from the runtime type
    /// name, which contains "GitHub", "Graph" or "FileSystem".
    /// </summary>
    public interface IAuthenticationContext
    {
        string AuthenticationContextType { get; }
        string ClientId { get; }
        string DefaultClientId { get; }
        AuthState State { get; }
        UserInfo UserInfo { get; }
        List<string> AuthLogs { get; }
        /// <summary>
        /// Receives each sign-in log line. The line that offers a device code must contain
        /// "one-time code": only then does the GitHub sign-in window show its copy button.
        /// </summary>
        Action<string> AuthLogCallback { set; }
        /// <summary>
        /// The device code of a sign-in in progress, copied by the GitHub sign-in window after a
        /// log line containing "one-time code".
        /// </summary>
        string OneTimeToken { get; }
        bool UsePat { get; set; }
        string PatGroupId { set; }
        bool PatHasWriteAccess { get; }
        bool HasDiscoverableLocations { get; }

        Task GetPublicRepoInfoAndTrySavedAuthToken();
        Task<bool> GetAndSaveNewTokenToFile();
        Task<bool> GetAndSavePatToFile(string pat);
        void ResetAuth();
        Task<List<IDiscoveredLocation>> DiscoverLocations();
    }

    public interface IDiscoveredLocation
    {
        string Url { get; }
    }

    /// <summary>
    /// One library: a repository, a SharePoint or OneDrive folder, or a local or network folder.
    /// </summary>
    public interface IRemoteStorageLocation
    {
        string LocationId { get; }
        string Label { get; }
        string LocationType { get; }
        string Owner { get; }
        StorageAccessType StorageAccessType { get; }
        IAuthenticationContext AuthContext { get; }

        /// <summary>Item1: resolved; Item2: the error text when it was not.</summary>
        Task<Tuple<bool, string>> ResolveUrl();
        Task GetConnectionInfoForCurrentUser();
        Task<List<MetaData>> GetMetaDataHistory(string slug, ContentFormat contentFormat);
        Task<string> GetDescriptionMarkdown(string slug);
        string GetDescriptionViewInBrowserUrl(string slug);
        Task<bool> UpdateMaintainer(string slug, ContentFormat contentFormat, string newMaintainerLogin);
        Task<bool> RemoveDefinition(string slug);
        Task<bool> RemoveCode(ContentFormat contentFormat, string slug);
    }

    /// <summary>
    /// Holds the authentication contexts and their locations; locations are also addressed by
    /// index across all contexts.
    /// </summary>
    public interface IRemoteStorageManager
    {
        List<IAuthenticationContext> AuthenticationContexts { get; }

        void SetLabel(IAuthenticationContext authContext, string label);
        string GetLabel(IAuthenticationContext authContext);
        List<IRemoteStorageLocation> GetRemoteStorageLocations(IAuthenticationContext authContext);
        void Add(IAuthenticationContext authContext, IRemoteStorageLocation[] locations);
        void RemoveLocation(IAuthenticationContext authContext, IRemoteStorageLocation[] locations);
        void RemoveAuthenticationContext(IAuthenticationContext authContext);

        /// <summary>Indices of the locations the user may publish to; a first value below 0 means none.</summary>
        List<int> GetPublishableIndices();
        IRemoteStorageLocation GetLocationByIndex(int index);
        IRemoteStorageLocation GetLocationByUrl(string url);

        /// <summary>Every definition's metadata with the index of its location (below 0: none).</summary>
        Task<List<Tuple<MetaData, int>>> GetMetaData();
        Task<Dictionary<int, List<PRAuthorDateSummary>>> GetAllLatestAuthoringInfo();
        Task<Dictionary<int, List<UserInfo>>> GetAllCurrentCollaboratorsInfo();

        bool ReadSettings(Settings settings);
        void ApplyAuthContextsAndLocationsToSettings(Settings settings);

        /// <summary>Creates a context of the given type; a null client ID means the type's default client.</summary>
        IAuthenticationContext CreateAuthenticationContext(string contextType, string clientId, string tenantId, string groupId);

        /// <summary>Creates a location for a URL or path; isDiscovered is true for a URL that discovery found.</summary>
        IRemoteStorageLocation CreateLocation(IAuthenticationContext authContext, string url, bool isDiscovered);
    }

    /// <summary>
    /// The Grasshopper documents open in the host: publish and change candidates, and the actions
    /// on them.
    /// </summary>
    public interface ICanvasContext
    {
        Action<string> LogCallback { set; }

        void CreatePublishCandidates();
        List<IPublishCandidate> PublishCandidates { get; }
        Task<bool> Publish(int index);

        Task<bool> CreateChangeCandidates();
        List<IChangeCandidate> ChangeCandidates { get; }
        Task<List<Tuple<Guid, SlugNameVersion>>> Change(int index, MetaData metaData);

        Task<DownloadHierarchyResult> DownloadHierarchy(int locationIndex, SlugNameVersion snv, bool saveToFile);
        Task<DownloadSourceCodeResult> DownloadSourceCode(ContentFormat contentFormat, int locationIndex, SlugNameVersion snv);
    }

    /// <summary>
    /// Moves the canvas view between the places registered under a key, and back to home.
    /// </summary>
    public interface ICanvasPositioner
    {
        bool IsHome { get; }
        void SetCurrentAsHome();
        void ReturnToHome();
        void NavigateToNext(string key);
        void NavigateToPrevious(string key);
        int GetNumNavigations(string key);
        void RegisterComponentNavigations(string key, IContainerNode[] navigations);
    }

    public interface IHierarchy
    {
        ICanvasDocumentNode RootDocumentNode { get; }
    }

    public interface IDocumentNode
    {
        Revision Revision { get; }
        ContentFormat ContentFormat { get; }
        bool IsModified { get; }
        bool HasModifiedDescendants { get; }
        Guid GroupId { get; }
        List<IContainerNode> ParentContainers { get; }
        List<IContainerNode> AncestorContainerNodes { get; }
        List<IDocumentNode> AncestorDocumentNodes { get; }
        List<IDocumentNode> DescendantDocumentNodes { get; }
    }

    public interface ICanvasDocumentNode : IDocumentNode
    {
    }

    public interface ISnippetDocumentNode : IDocumentNode
    {
    }

    /// <summary>
    /// A component on a canvas that holds a document: a cluster, snippet, script or Hops component.
    /// </summary>
    public interface IContainerNode
    {
        Guid InstanceId { get; }
        string DisplayName { get; }
        bool IsExternalised { get; }
        string FilePath { get; }
        List<List<string>> Traversals { get; }
        IDocumentNode DocumentNode { get; }
        IDocumentNode ParentDocumentNode { get; }
    }

    public interface IClusterContainerNode : IContainerNode
    {
    }

    public interface ISnippetContainerNode : IContainerNode
    {
    }

    public interface IScriptContainerNode : IContainerNode
    {
    }

    public interface IHopsContainerNode : IContainerNode
    {
    }

    public interface IPublishCandidate
    {
        int Depth { get; }
        List<IDocumentNode> Nodes { get; }
        MetaData NewMetaData { get; }
        MetaData LatestMetaData { get; }
        string LatestDescriptionMarkdown { get; }
        PublishType PublishType { get; }
        PublishProgress PublishProgress { get; }
        List<IPublishCandidate> Downstream { get; }
        string NewUrl { get; set; }
        string ExistingRepoUrl { get; }
        bool CanConvertToUpdate { get; }
        bool CanConvertToFork { get; }
        void ConvertToUpdate();
        void ConvertToFork();
    }

    public interface IChangeCandidate
    {
        string Label { get; }
        string Platform { get; }
        string Owner { get; }
        List<IContainerNode> ContainerNodes { get; }
        ChangeType ChangeType { get; }
        ChangeProgress ChangeProgress { get; set; }
        List<IChangeCandidate> Downstream { get; }
        MetaData LatestMetaData { get; }
    }
}
