/*
 * Two split directions for dividing a monitor area.
 */
namespace TalveLia.Desktop;
public enum MonitorSplitOrientation
{
    Horizontal = 0,
    Vertical = 1,
}
