/*
 * Generates, validates and formats nine-digit host IDs. Generate draws from 100,000,000 to
 * 999,999,999, so every result passes IsValid, and Normalize undoes Format's spacing, turning "123
 * 456 789" back into "123456789".
 */
using System.Security.Cryptography;

namespace Shared;

/// <summary>9 haneli, rakamdan oluşan host kimliği (ilk hane 0 değil).</summary>
public static class HostIds
{
    public const int Length = 9;

    public static bool IsValid(string id) =>
        id is { Length: Length } && id.All(char.IsAsciiDigit) && id[0] != '0';

    public static string Normalize(string input) =>
        new(input.Where(c => !char.IsWhiteSpace(c)).ToArray());

    public static string Format(string id) =>
        IsValid(id) ? $"{id[..3]} {id[3..6]} {id[6..]}" : id;

    public static string Generate() =>
        RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
}
