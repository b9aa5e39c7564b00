namespace DDO_Launcher.Mods;

/// <summary>
/// Reported once a mod's manifest is read: the name and author it gives.
/// </summary>
public class ModInstallProgress
{
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
}
