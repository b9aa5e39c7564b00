namespace DDO_Launcher.Services;

/// <summary>
/// The patch host cannot supply a file listing — a directory listing request failed
/// or did not return a JSON listing.
/// </summary>
public sealed class DirectoryListingUnavailableException(string message) : Exception(message);
