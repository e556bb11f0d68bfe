namespace Viewer;

/// <summary>An error whose message is shown to the user as it is.</summary>
public sealed class UserFacingException(string message) : Exception(message);
