namespace TalveLia.Core;

/// <summary>
/// Outcome of one paste attempt. Path and Session may be null; Message may not.
/// </summary>
public sealed record PasteResult(
    PasteStatus Status, string? Path, SessionContext? Session, string Message);

public sealed class PasteWorkflow
{
    private readonly ApiClient api;
    private readonly SessionTracker state;
    private int busy;

    public PasteWorkflow(ApiClient api, SessionTracker state)
    {
        this.api = api;
        this.state = state;
    }
}
