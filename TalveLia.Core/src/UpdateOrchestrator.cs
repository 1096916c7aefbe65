namespace TalveLia.Core;

/// <summary>Lifecycle state shown by the update banner.</summary>
public enum UpdateBannerKind
{
    /// <summary>
    /// None comes first and is the default banner kind.
    /// </summary>
    None,
    Ready,
    Launching,
    Error,
}

/// <summary>Actions taken after a peer handshake.</summary>
public enum UpdateHandshakeAction
{
    Wait,
    Close,
    Error,
}

/// <summary>Inspected state of a staged update folder.</summary>
public enum UpdateFolderState
{
    Missing,
    Empty,
    Installed,
    Foreign,
}
