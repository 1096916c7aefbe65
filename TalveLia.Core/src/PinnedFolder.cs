/*
 * Describes a project folder pinned from a session, tied to one profile id and server address,
 * along with the session it came from. FromSession returns null when the project or the session
 * does not qualify.
 */
namespace TalveLia.Core;

public sealed record PinnedFolder(
    string ProfileId, string Server, string ProjectId, string Cwd,
    string SourceCli, string SourceSessionId)
{
    /// <summary>
    /// Both the id and the server must match, so a profile whose server changes no longer owns its
    /// pins.
    /// </summary>
    public bool ForProfile(ConnectionProfile profile) =>
        ProfileId == profile.Id && Server == profile.Server;

    /// <summary>
    /// The source CLI and session are ignored here, so pins from two sessions in the same folder
    /// count as one location.
    /// </summary>
    public bool SameLocation(PinnedFolder other) =>
        ProfileId == other.ProfileId && Server == other.Server
        && ProjectId == other.ProjectId && Cwd == other.Cwd;

    public static PinnedFolder? FromSession(
        ConnectionProfile profile, WorkspaceProject? project, SessionInfo session)
    {
        // The cwd must be 1 to 4000 characters, start with '/', contain more than slashes (so "/"
        // is refused), and have no control characters. Session ids starting with launch- are
        // refused.
        if (project is null || project.Hidden || project.Archived
            || string.IsNullOrWhiteSpace(project.Id) || session.Cwd is not { Length: > 0 and <= 4000 } cwd
            || !cwd.StartsWith('/') || cwd.TrimEnd('/').Length == 0 || cwd.Any(char.IsControl)
            || string.IsNullOrWhiteSpace(session.Cli) || string.IsNullOrWhiteSpace(session.SessionId)
            || session.SessionId.StartsWith("launch-", StringComparison.Ordinal))
            return null;
        return new PinnedFolder(profile.Id, profile.Server, project.Id, cwd, session.Cli, session.SessionId);
    }
}
