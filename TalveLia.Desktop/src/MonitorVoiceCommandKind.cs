/*
 * Voice command kinds for selecting, zooming, swapping and pinning monitors.
 */
namespace TalveLia.Desktop;
public enum MonitorVoiceCommandKind
{
    Select = 0,
    Zoom = 1,
    Restore = 2,
    Swap = 3,
    Grid = 4,
    Pin = 5,
    Unpin = 6,
}
