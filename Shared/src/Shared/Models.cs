using System.Text.Json;

namespace Shared;

public sealed record AlarmCommandResult(bool Ok, string Error) : ControlMessage;

public sealed record AlarmStatus(
    string HostId, string HostName,
    string RegionId, string RegionName,
    string State, DateTime SinceUtc);

public sealed record ListAlarms : ControlMessage;
/// <summary>
/// Record equality compares the Alarms array by reference, not by its contents.
/// </summary>
public sealed record AlarmStatusList(AlarmStatus[] Alarms) : ControlMessage;
public sealed record AlarmEvent(AlarmStatus Status) : ControlMessage;
