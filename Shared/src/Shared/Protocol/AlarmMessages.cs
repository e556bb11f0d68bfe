namespace Shared;

// =============================================================================
// Alarm Region messages
// =============================================================================

/// <summary>
/// A rectangular region on the screen to monitor for changes.
/// X/Y/Width/Height give the region in screen coordinates.
/// PageX/PageY/PageWidth/PageHeight optionally give the region's bounding box
/// on a page. HasPage is true only when both PageWidth and PageHeight are
/// positive; otherwise only the screen coordinates apply.
/// </summary>
public sealed record AlarmRegion(
    string Id,
    string Name,
    int X,
    int Y,
    int Width,
    int Height,
    int PageX = 0,
    int PageY = 0,
    int PageWidth = 0,
    int PageHeight = 0)
{
    /// <summary>
    /// PageX and PageY are not checked because 0 is a valid page origin, so only the size can mark
    /// the page box as absent. The zero defaults make regions built without page values report
    /// false, and negative sizes count as absent too. For example, PageWidth 200 with PageHeight 0
    /// gives false, so the page box is ignored entirely rather than half-used.
    /// </summary>
    public bool HasPage => PageWidth > 0 && PageHeight > 0;
}

/// <summary>
/// Send alarm regions to a ScreenHost (controller → host).
/// </summary>
public sealed record AlarmConfig(AlarmRegion[] Regions) : ControlMessage;

/// <summary>
/// Alarm region state reported by the host (host → controller).
/// </summary>
public sealed record AlarmStateReport(string RegionId, string State) : ControlMessage;

/// <summary>
/// Request the controller to list configured alarm regions for a specific ScreenHost.
/// </summary>
public sealed record ListAlarmRegions(string HostId) : ControlMessage;

/// <summary>
/// Alarm regions configured for a ScreenHost.
/// </summary>
public sealed record AlarmRegionList(AlarmRegion[] Regions) : ControlMessage;

/// <summary>
/// Add a new alarm region for a specific ScreenHost.
/// </summary>
public sealed record AddAlarmRegion(string HostId, string Name, int X, int Y, int Width, int Height,
    int PageX = 0, int PageY = 0, int PageWidth = 0, int PageHeight = 0) : ControlMessage;

/// <summary>
/// Remove an alarm region from a specific ScreenHost.
/// </summary>
public sealed record RemoveAlarmRegion(string HostId, string RegionId) : ControlMessage;

/// <summary>
/// Acknowledge/clear an active alarm for a specific ScreenHost region.
/// </summary>
public sealed record AckAlarm(string HostId, string RegionId) : ControlMessage;
