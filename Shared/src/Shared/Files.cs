using System.IO;
using System.Text.Json;

namespace Shared;

// Dosya gezgini: dizin listesi.
public sealed record RemoteEntry(string Name, bool IsDir, long Size, DateTime Modified);

/// <summary>
/// Record equality compares Entries by list reference, not element by element.
/// </summary>
public sealed record RemoteListing(string Path, string Parent, string Error, List<RemoteEntry> Entries);
