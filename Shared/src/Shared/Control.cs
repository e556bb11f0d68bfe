/*
 * Declares the messages sent over the control channel as records under one abstract base,
 * ControlMessage. Each concrete record is registered on the base with nameof as its discriminator.
 * System.Text.Json therefore writes a "$type" property holding the record's name, and can rebuild
 * the concrete record when deserializing as ControlMessage. Renaming a record changes its wire
 * name, and a record left unregistered cannot be serialized through the base type.
 */
using System.Text.Json.Serialization;

namespace Shared;

/// <summary>
/// Kontrol kanalındaki her mesajın tabanı. JSON'da "$type" alanı somut kaydın adını taşır,
/// böylece <see cref="ControlChannel.ReceiveAsync(CancellationToken)"/> gönderilen kaydı geri verir.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(ViewerLogin), nameof(ViewerLogin))]
[JsonDerivedType(typeof(ViewerLoginResult), nameof(ViewerLoginResult))]
[JsonDerivedType(typeof(ListHosts), nameof(ListHosts))]
[JsonDerivedType(typeof(HostList), nameof(HostList))]
[JsonDerivedType(typeof(ConnectToHost), nameof(ConnectToHost))]
[JsonDerivedType(typeof(ConnectToHostResult), nameof(ConnectToHostResult))]
[JsonDerivedType(typeof(SessionRequest), nameof(SessionRequest))]
[JsonDerivedType(typeof(SessionAuthReport), nameof(SessionAuthReport))]
[JsonDerivedType(typeof(JoinSession), nameof(JoinSession))]
[JsonDerivedType(typeof(JoinSessionResult), nameof(JoinSessionResult))]
[JsonDerivedType(typeof(AccessRequest), nameof(AccessRequest))]
[JsonDerivedType(typeof(AccessResult), nameof(AccessResult))]
[JsonDerivedType(typeof(AlarmCommandResult), nameof(AlarmCommandResult))]
[JsonDerivedType(typeof(ListAlarms), nameof(ListAlarms))]
[JsonDerivedType(typeof(AlarmStatusList), nameof(AlarmStatusList))]
[JsonDerivedType(typeof(AlarmEvent), nameof(AlarmEvent))]
[JsonDerivedType(typeof(AlarmConfig), nameof(AlarmConfig))]
[JsonDerivedType(typeof(AlarmStateReport), nameof(AlarmStateReport))]
[JsonDerivedType(typeof(ListAlarmRegions), nameof(ListAlarmRegions))]
[JsonDerivedType(typeof(AlarmRegionList), nameof(AlarmRegionList))]
[JsonDerivedType(typeof(AddAlarmRegion), nameof(AddAlarmRegion))]
[JsonDerivedType(typeof(RemoveAlarmRegion), nameof(RemoveAlarmRegion))]
[JsonDerivedType(typeof(AckAlarm), nameof(AckAlarm))]
public abstract record ControlMessage;

/// <summary>
/// In this positional record, the JSON property names come from the constructor parameter names, so
/// renaming a parameter changes the message format; the same holds for the other positional records
/// below.
/// </summary>
public sealed record ViewerLogin(string Username, string Password) : ControlMessage;

public sealed record ViewerLoginResult(bool Ok, string? Error, string? Role) : ControlMessage;

/// <summary>
/// It has no members, so it serializes to an object holding only the "$type" discriminator.
/// </summary>
public sealed record ListHosts : ControlMessage;

/// <summary>
/// It does not derive from ControlMessage and is not registered, so it cannot be sent as a message
/// of its own; here it appears as the element type of HostList.Hosts.
/// </summary>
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
