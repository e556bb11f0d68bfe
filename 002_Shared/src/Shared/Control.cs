using System.Text.Json.Serialization;

namespace Shared;

public sealed record HostInfo(string Id, string Name, string MachineName, bool Online, DateTime? LastSeenUtc);

public sealed record HostList(HostInfo[] Hosts) : ControlMessage;

public sealed record ConnectToHost(string HostId) : ControlMessage;

public sealed record ConnectToHostResult(bool Ok, string? Error, string? Token, string? HostName, string? MachineName, string? HostFingerprint)
    : ControlMessage;

public sealed record SessionRequest(string Token, string Username, string ViewerAddress) : ControlMessage;

public sealed record SessionAuthReport(string Token, bool Success) : ControlMessage;

public sealed record JoinSession(string Token, bool IsHost) : ControlMessage;

public sealed record JoinSessionResult(bool Ok, string? Error) : ControlMessage;

public sealed record AccessRequest(string? Password) : ControlMessage;

public sealed record AccessResult(bool Ok, string? Error) : ControlMessage;
