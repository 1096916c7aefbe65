/*
 * Pauses automatic installation after a failed handshake; a manual retry or a newly downloaded
 * update lifts the pause.
 */
namespace TalveLia.Core;

public sealed class UpdateAutoInstallGate
{
    public bool Suspended { get; private set; }
    public bool AllowAuto => !Suspended;

    public void OnHandshakeFailed() => Suspended = true;

    public void OnManualRetry() => Suspended = false;

    public void OnNewUpdateDownloaded() => Suspended = false;
}
