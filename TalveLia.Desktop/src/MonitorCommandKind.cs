/*
 * Named commands for switching, moving, zooming and arranging monitor slots.
 */
namespace TalveLia.Desktop;
public enum MonitorCommandKind
{
    None = 0,
    SelectSlot = 1,
    Next = 2,
    Previous = 3,
    MoveSelection = 4,
    SwapSelection = 5,
    Zoom = 6,
    Restore = 7,
    Fullscreen = 8,
    Palette = 9,
}
