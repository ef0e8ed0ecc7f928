/*
 * Holds the launcher settings read from LauncherConfiguration.json, with defaults for anything the
 * file leaves out. Formatting must run after loading, since it normalizes the server address and
 * reports whether the settings are usable.
 */
namespace SmartGanttConfiguration;

public class LauncherConfiguration
{
    public string UpdateServer { get; set; } = string.Empty;
    public bool UseCertificate { get; set; }
    public bool IsAllUpdate { get; set; }
    public bool IsLauncherUpdate { get; set; }
    public bool IsConfigUpload { get; set; } = true;
    public Dictionary<string, FileType> InstallPairs { get; set; } = new ();
    public List<string> UpdateFiles { get; set; } = [];
    public List<string> UpdateExclusionFiles { get; set; } = [];
    public List<string> UpdateExclusionDirectories { get; set; } = [];
    public ApiConfiguration Apis { get; set; } = new ();

    /// <summary>
    /// Returns false when the trimmed server address is null or empty (a value of "/" trims to "")
    /// or when Apis or its Upload template is null or empty.
    /// </summary>
    public bool Formatting()
    {
        // The null-conditional keeps a null address null instead of throwing, so the check below
        // can reject it.
        UpdateServer = UpdateServer?.TrimEnd('/');
        return !string.IsNullOrEmpty(UpdateServer) && !string.IsNullOrEmpty(Apis?.Upload);
    }

    public class ApiConfiguration
    {
        // {0}: the update server, {1}: the file type
        public string Upload { get; set; } = string.Empty;
    }
}
