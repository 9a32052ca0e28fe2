namespace PririVel.Options;

/// <summary>
/// RootFolderName is the app root under which each company folder is kept when the Drive
/// connection names none; null falls back to the default app root name.
/// </summary>
public sealed class DriveFolderOptions
{
    public string? RootFolderName { get; set; }
}
