namespace DefinitionLibrary.Shared
{
    /// <summary>
    /// Sign-in state of an authentication context. Two parts of the UI name the same states
    /// differently, so those names are aliases of one value.
    /// </summary>
    public enum AuthState
    {
        NotAuthenticated,
        Authenticated,
        Errored,
        InProgress,
        NeedsInteractiveAuthentication,
        Unauthenticated = NotAuthenticated,
        AuthenticationInProgress = InProgress,
    }

    /// <summary>
    /// What the current user may do in a storage location. NotYetSet (alias Unspecified) means the
    /// access has not been looked up.
    /// </summary>
    public enum StorageAccessType
    {
        NotYetSet,
        NoAccess,
        Read,
        Write,
        Unspecified = NotYetSet,
    }

    public enum PublishType
    {
        Ignore,
        New,
        Update,
        Fork,
    }

    /// <summary>
    /// InProgress is the state between NotStarted and Done or Errored, while the progress box shows.
    /// </summary>
    public enum PublishProgress
    {
        NotStarted,
        InProgress,
        Done,
        Errored,
    }

    /// <summary>
    /// A candidate of type None is marked finished without a change being made.
    /// </summary>
    public enum ChangeType
    {
        None,
        Update,
    }

    /// <summary>
    /// NotStarted is the state of a candidate before any change; it is the default value.
    /// </summary>
    public enum ChangeProgress
    {
        NotStarted,
        Starting,
        Finished,
    }

    public enum ContentFormat
    {
        Unknown,
        Invalid,
        GhFile,
        Definition,
    }
}
