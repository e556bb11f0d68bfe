namespace Shared;

/// <summary>
/// Alarm durumlarının ortak string değerleri.
/// </summary>
public static class AlarmStates
{
    /// <summary>
    /// Lowercase string values; editing one changes the text every caller gets.
    /// </summary>
    public const string Normal = "normal";
    public const string Alarm = "alarm";
    public const string Unknown = "unknown";
    public const string Offline = "offline";
}
