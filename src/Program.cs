/*
 * Builds release artifacts from a published application folder, uploads them to an update server
 * and removes the local copies. Main fixes the working directory and paths, then runs
 * configuration import, portable ZIP, self-extracting installer, update ZIP, upload and cleanup in
 * that order. A failure logs the error, posts a Discord notice, runs the same cleanup and sets
 * exit code 1. Steps share static fields: the import fills server, list and flag fields, each
 * build step records its output in a field ending in FileName, and GetFile reads those by
 * reflection for Upload and Delete.
 */
using System.Diagnostics;
using System.IO.Compression;
using NLog;
using RestSharp;
using SmartGanttConfiguration;
using SmartGanttConfiguration.reader;

namespace MakeInstaller;

public partial class Program
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Falls back to a fixed URL when DISCORD_WEBHOOK_URL is unset, so the notifier always receives
    /// a non-null address.
    /// </summary>
    private static readonly string DiscordWebhookUrl = Environment.GetEnvironmentVariable("DISCORD_WEBHOOK_URL") ?? "https://discord.com/api/webhooks/YOUR_WEBHOOK_ID/YOUR_WEBHOOK_TOKEN";
    public static readonly string InstallerName = "스마트간트";
    public static readonly string PortableName = "스마트간트_Portable";
    public static readonly string UpdateName = "update";

    /// <summary>
    /// The order here is the upload order. Each entry followed by "FileName" must match one of the
    /// public static fields below, because GetFile finds them by reflection.
    /// </summary>
    public static readonly string[] FileTypes = ["installer", "portable", "update", "config"];
    public static Dictionary<string, FileType> InstallPairs = new ();
    public static List<string> UpdateFiles = [];
    public static bool IsConfigUpload = true;
    public static string UpdateServer = string.Empty;
    private const int LatestConfigVersionTimeout = 3000;
    public static bool UseCertificate;
    public static List<string> UpdateExclusionFiles = [];
    public static List<string> UpdateExclusionDirectories = [];
    public static string SmartGanttDirFullName = string.Empty;
    public static Version GanttVersion = new();
    public static bool IsAllUpdate;
    public static bool IsLauncherUpdate;
    /// <summary>
    /// Set by ImportLauncherConfiguration with the server already filled in and one {0} left for
    /// the file type. Upload refuses to run while it is null.
    /// </summary>
    public static string UploadApi;
    public static DirectoryInfo SolutionDir;
    public static DirectoryInfo SmartGanttDir;

    /// <summary>
    /// Read only through GetFile, so renaming any of these four breaks Upload and Delete. Each
    /// stays null until its step has produced the file, and that is how Delete knows what to remove
    /// after a partial run.
    /// </summary>
    public static string installerFileName;
    public static string portableFileName;
    public static string updateFileName;
    public static string configFileName;

    private static void Main()
    {
        var defaultColor = Console.ForegroundColor;
        try
        {
            // Makes every relative name used later resolve in the executable's folder: the ZIPs,
            // Release.7z, 7za.exe, 7zS.sfx, installconfig.txt and the InstallPairs keys. The
            // publish folder is expected at SmartGantt\publish under that folder's parent.
            var current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            Directory.SetCurrentDirectory(current.FullName);
            SolutionDir = current.Parent;
            SmartGanttDir = new DirectoryInfo(Path.Combine(SolutionDir.FullName, "SmartGantt", "publish"));
            SmartGanttDirFullName = SmartGanttDir.FullName;
            Logger.Info($"Current Directory : {current}");

            // The order matters. UpdateZip sets GanttVersion, which every upload sends, and Upload
            // needs all three build outputs plus the config path.
            Logger.Info("0. Import Launcher Configuration");
            ImportLauncherConfiguration();

            Logger.Info("1. SmartGantt Release folder ZIP");
            ReleaseZip();

            Logger.Info("2. Make Installer");
            MakeInstaller();

            Logger.Info("3. Update files ZIP");
            UpdateZip();

            Logger.Info("4. Uploading files to the update server");
            Upload();

            Logger.Info("5. Deleting files");
            Delete();
            
            Logger.Info("Normal shutdown");
        }
        catch (Exception ex)
        {
            // Any step's exception lands here. Notification and cleanup each have their own try,
            // so a failure in one does not stop the other or prevent the exit code from being set.
            Console.ForegroundColor = ConsoleColor.Red;
            Logger.Error("ERROR");
            Logger.Error(ex.Message); 
            Logger.Error(ex.StackTrace);
            Logger.Error("An error occurred and the installer was not successfully created.");
            
            // Send Discord notification
            try
            {
                var notifier = new DiscordNotifier(DiscordWebhookUrl);
                notifier.SendErrorNotification(
                    "Installer Creation Error",
                    ex.Message,
                    ex.StackTrace
                );
                Logger.Info("Discord notification has been sent.");
            }
            catch (Exception notifyEx)
            {
                Logger.Error("Error occurred while sending Discord notification: " + notifyEx.Message);
            }
            
            // Clean up generated files when an error occurs
            try
            {
                Logger.Info("Attempting to clean up generated files...");
                // Removes only outputs whose name fields were already set. For example, a failure
                // inside MakeInstaller leaves just the portable ZIP to delete.
                Delete();
                Logger.Info("Generated files have been cleaned up successfully.");
            }
            catch (Exception deleteEx)
            {
                Logger.Error("Failed to clean up generated files:");
                Logger.Error(deleteEx.Message);
            }
            
            Console.ForegroundColor = defaultColor;
            // The exception is not rethrown, so the exit code is how a calling script sees the
            // failure.
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Loads the launcher configuration from the configuration directory next to the executable and
    /// rejects it when Formatting() returns false. It then copies the settings into the static
    /// fields the later steps read.
    /// </summary>
    public static void ImportLauncherConfiguration()
    {
        try
        {
            var currentPath = JsonConfigurationReader.GetPathWithConfigurationDirectory(AppDomain.CurrentDomain.BaseDirectory);
            var launcherConfiguration = JsonConfigurationReader.Import<LauncherConfiguration>(currentPath, true);
            if (launcherConfiguration.Formatting() == false)
            {
                throw new Exception("The LauncherConfiguration file is invalid.");
            }

            InstallPairs = launcherConfiguration.InstallPairs;
            UpdateFiles = launcherConfiguration.UpdateFiles.ToList();
            IsAllUpdate = launcherConfiguration.IsAllUpdate;
            IsLauncherUpdate = launcherConfiguration.IsLauncherUpdate;
            IsConfigUpload = launcherConfiguration.IsConfigUpload;
            UpdateServer = launcherConfiguration.UpdateServer;
            UseCertificate = launcherConfiguration.UseCertificate;
            UpdateExclusionFiles = launcherConfiguration.UpdateExclusionFiles.ToList();
            UpdateExclusionDirectories = launcherConfiguration.UpdateExclusionDirectories.ToList();
            // Fills in the server and puts "{0}" back in the second slot for later formatting.
            // Example: template "{0}/files/{1}" with server "srv" gives "srv/files/{0}", which
            // Upload turns into "srv/files/portable".
            UploadApi = string.Format(launcherConfiguration.Apis.Upload, launcherConfiguration.UpdateServer, "{0}");
            Logger.Info("Update Server " + launcherConfiguration.UpdateServer);
            // The config upload sends SystemConfiguration.json straight from the configuration
            // directory; it is not a built copy.
            configFileName = Path.Combine(currentPath, "SystemConfiguration.json");
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
            Logger.Error(ex.Message);
            // Rethrowing lets Main's handler still run the notification and cleanup.
            throw;
        }
    }
    
    public static void Delete()
    {
        // config is skipped because its file is the source configuration, not a generated output.
        // Types whose name field is still unset return an empty string and are skipped as well.
        foreach (var fileType in FileTypes.Where(type => type != "config" && GetFile(type) != string.Empty))
        {
            File.Delete(GetFile(fileType));
        }
    }

    public static void ReleaseZip()
    {
        if (SmartGanttDir?.Exists != true)
        {
            throw new Exception(SmartGanttDirFullName + " The path was not found.");
        }

        // The ZIP is written to the working directory. ZipFile.CreateFromDirectory throws when the
        // target already exists, so a leftover from the same day is removed first.
        portableFileName = $"{PortableName}_{DateTime.Now:yyyyMMdd}.zip";
        Logger.Info("    zip " + portableFileName);
        if (File.Exists(portableFileName))
        {
            File.Delete(portableFileName);
        }
        
        ZipFile.CreateFromDirectory(SmartGanttDirFullName, portableFileName);
    }

    public static void UpdateZip()
    {
        if (SmartGanttDir?.Exists != true)
        {
            throw new Exception(SmartGanttDirFullName + " The path was not found.");
        }
        // The update folder sits inside the publish folder and is recreated empty on each run.
        // Stale files from an earlier build therefore never reach the archive, and copies made
        // without overwrite cannot collide.
        var updateDir = new DirectoryInfo(Path.Combine(SmartGanttDirFullName, UpdateName));
        if (updateDir.Exists)
        {
            updateDir.Delete(true);
        }
        updateDir.Create();

        if (IsAllUpdate)
        {
            AllUpdate();
        }
        else
        {
            PartialUpdate(updateDir);
        }

        // version.txt in the publish folder must hold a string Version can parse, such as 1.2.3.4.
        // Otherwise the constructor throws and the run fails here.
        GanttVersion = new Version(File.ReadAllText(Path.Combine(SmartGanttDirFullName, "version.txt")));
        Logger.Info($"    SmartGantt Version : {GanttVersion}");
        // Example: version 1.2.3 gives update_1.2.3_ followed by the day's yyyyMMdd date and .zip.
        updateFileName = $"{UpdateName}_{GanttVersion}_{DateTime.Now:yyyyMMdd}.zip";
        if (File.Exists(updateFileName))
        {
            File.Delete(updateFileName);
        }

        ZipFile.CreateFromDirectory(updateDir.FullName, updateFileName);
    }

    public static void AllUpdate()
    {
        // Copies the whole publish folder into its own update subfolder, then adds the launcher
        // executable when IsLauncherUpdate is set.
        CopyDirectoryAndFiles(SmartGanttDir, Path.Combine(SmartGanttDirFullName, UpdateName));
        CopyLauncherFile();
    }

    public static void CopyLauncherFile()
    {
        if (!IsLauncherUpdate)
        {
            return;
        }
        // The launcher comes from this tool's own folder. A missing source file is skipped
        // silently, while a failed copy is raised with the original exception as its inner
        // exception.
        var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SmartGanttLauncher.exe");
        var dest = Path.Combine(SmartGanttDirFullName, UpdateName, "SmartGanttLauncher.exe");
        if (File.Exists(source))
        {
            try
            {
                File.Copy(source, dest, true);
                Logger.Info("The SmartGanttLauncher file has been successfully copied.");
            }
            catch (Exception ex)
            {
                throw new Exception("An error occurred while copying the SmartGanttLauncher file.", ex);
            }
        }
    }
    
    /// <summary>
    /// Copies recursively, skipping excluded files and folders by name, case-insensitively, at
    /// every depth. destinationPath must already exist, and file copies do not overwrite, so the
    /// target must start empty.
    /// </summary>
    public static void CopyDirectoryAndFiles(DirectoryInfo sourceDirInfo, string destinationPath)
    {
        if (sourceDirInfo == null)
        {
            throw new Exception($"{sourceDirInfo} The path was not found.");
        }

        foreach (FileInfo file in sourceDirInfo.GetFiles())
        {
            var sourceFileName = file.Name;
            if (UpdateExclusionFiles.Contains(sourceFileName, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            var destFileName = Path.Combine(destinationPath, sourceFileName);
            file.CopyTo(destFileName);
        }

        foreach (DirectoryInfo subDir in sourceDirInfo.GetDirectories())
        {
            var subDirName = Path.Combine(destinationPath, subDir.Name);
            // The FullName check stops the top-level walk from descending into the update folder
            // being written, which would otherwise copy that folder into itself.
            if (UpdateExclusionDirectories.Contains(subDir.Name, StringComparer.OrdinalIgnoreCase) || subDir.FullName == destinationPath)
            {
                continue;
            }
            if (!Directory.Exists(subDirName))
            {
                Directory.CreateDirectory(subDirName);
            }
            CopyDirectoryAndFiles(subDir, subDirName);
        }
    }

    /// <summary>
    /// Copies each listed path, relative to the publish folder, to the same relative place under
    /// updateDir. Entries whose source is missing are skipped without error.
    /// </summary>
    public static void PartialUpdate(DirectoryInfo updateDir)
    {
        foreach (var file in UpdateFiles)
        {
            // Parent folders are created only for paths using the platform separator; for example,
            // "bin\x.dll" on Windows creates "bin" before the copy.
            if (file.Contains(Path.DirectorySeparatorChar))
            {
                var parentPath = file.Substring(0, file.LastIndexOf(Path.DirectorySeparatorChar));
                updateDir.CreateSubdirectory(parentPath);
            }
            
            var source = Path.Combine(SmartGanttDirFullName, file);
            var dest = Path.Combine(updateDir.FullName, file);
            // File.Copy without overwrite throws on an existing target, so a duplicate entry in
            // UpdateFiles has its earlier copy removed first.
            if (File.Exists(dest))
            {
                File.Delete(dest);
            }

            if (File.Exists(source))
            {
                File.Copy(source, dest);
            }
        }
    }

    /// <summary>
    /// Packs the InstallPairs entries into Release.7z with 7za.exe, then joins the 7zS.sfx stub,
    /// installconfig.txt and the archive into one executable. All names are relative to the working
    /// directory.
    /// </summary>
    public static void MakeInstaller()
    {
        if (File.Exists("Release.7z"))
        {
            File.Delete("Release.7z");
        }
        Logger.Info("    Release.7z");
        var files = string.Empty;
        // Each entry must exist as the kind it is declared to be, so a missing file or folder
        // stops the build before the archiver starts.
        foreach (var (key, value) in InstallPairs)
        {
            if (value == FileType.Folder)
            {
                if (!Directory.Exists(key))
                {
                    throw new Exception($"{key} The folder doesn't exist.");
                }
            }
            else
            {
                if (!File.Exists(key))
                {
                    throw new Exception($"{key} The file does not exist.");
                }
            }
            // Quotes inside a key are removed before the key is wrapped in quotes, so a path with
            // spaces stays one argument. For example, keys a.dll and lib give: a -t7z Release.7z
            // "a.dll" "lib".
            files += " \"" + key.Replace("\"", string.Empty) + "\"";
        }
        StartProcess(new ProcessStartInfo
        {
            FileName = "7za.exe",
            Arguments = "a -t7z Release.7z" + files,
            WindowStyle = ProcessWindowStyle.Hidden
        },"Release.7z Working Errors");
        
        Logger.Info($"    {InstallerName}_{DateTime.Now:yyyyMMdd}.exe");
        // copy /b joins the three files byte for byte in the listed order, and the result is the
        // self-extracting installer.
        StartProcess(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/C copy /b 7zS.sfx + installconfig.txt + Release.7z" + $" {InstallerName}_{DateTime.Now:yyyyMMdd}.exe",
            WindowStyle = ProcessWindowStyle.Hidden
        }, "Error creating installer");

        // Set only after both processes succeed, so Delete never tries to remove an installer that
        // was not made.
        installerFileName = $"{InstallerName}_{DateTime.Now:yyyyMMdd}.exe";
        File.Delete("Release.7z");
    }

    /// <summary>
    /// Blocks until the child process exits and turns a non-zero exit code into an exception
    /// carrying message. If Process.Start returns null, nothing is waited on or checked.
    /// </summary>
    public static void StartProcess(ProcessStartInfo info, string message)
    {
        var process = Process.Start(info);
        process?.WaitForExit();
        if (process is { ExitCode: not 0 })
        {
            throw new Exception(message);
        }
    }
    
    public static void Upload()
    {
        if (UploadApi == null)
        {
            throw new Exception("Please check the update server address.");
        }
        // Uploads each type in FileTypes order to its own URL. Only the config upload carries the
        // prod tag, and IsConfigUpload can switch that upload off.
        foreach (var fileType in FileTypes)
        {
            if (fileType == "config" && !IsConfigUpload)
            {
                Logger.Info("    config upload 생략 (IsConfigUpload=false)");
                LogCurrentConfigVersion();
                continue;
            }
            var file = GetFile(fileType);
            var url = string.Format(UploadApi, fileType);
            Logger.Info("    " + fileType + " upload");
            UploadFile(url, file, fileType == "config");
        }
    }

    public static string GetFile(string fileType)
    {
        var programType = typeof(Program);
        // For a static field the argument to GetValue is ignored. A missing field and a null value
        // both give an empty string.
        return programType.GetField(fileType + "FileName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(programType)?.ToString() ?? "";
    }
    
    /// <summary>
    /// Accepts a server certificate only when there are no policy errors. It is attached to clients
    /// only when UseCertificate is set.
    /// </summary>
    private static bool ValidateUpdateServerCertificate(
        object sender,
        System.Security.Cryptography.X509Certificates.X509Certificate? certificate,
        System.Security.Cryptography.X509Certificates.X509Chain? chain,
        System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Posts the file as a form with the current GanttVersion, then reads the JSON reply. Code 25
    /// means that version is already on the server, so it is deleted and the same request is sent
    /// again. Any final code other than 0 throws with the server's message.
    /// </summary>
    public static void UploadFile(string url, string file, bool addTag)
    {
        try
        {
            var client = new RestClient(url)
            {
                Timeout = -1,
                ReadWriteTimeout = -1,
            };
            if (UseCertificate)
            {
                client.RemoteCertificateValidationCallback = ValidateUpdateServerCertificate;
            }
            var request = new RestRequest(Method.POST);
            request.AddFile("file", file);
            request.AddParameter("version", $"{GanttVersion}");
            if (addTag)
            {
                request.AddParameter("tag", "prod");
            }
            else
            {
                request.AddParameter("tag", string.Empty);
            }
                
            var response = client.Execute(request);
            // An empty body cannot be parsed as JSON, so the status and transport error details
            // are logged and the upload stops here.
            if (string.IsNullOrEmpty(response.Content))
            {
                Logger.Error("Upload failed - Empty response content");
                Logger.Error("URL: " + url);
                Logger.Error("File: " + file);
                Logger.Error($"Status Code: {response.StatusCode}");
                Logger.Error("Status Description: " + response.StatusDescription);
                Logger.Error("Error Message: " + response.ErrorMessage);
                throw new Exception("The update failed, please check the update server address.");
            }
            var jsonObject = GetJsonObjectCollection(response);
            if (IsSameVersion(jsonObject))
            {
                DeleteFile(url, GanttVersion);
                response = client.Execute(request);
                jsonObject = GetJsonObjectCollection(response);
            }
            if (!IsFinished(jsonObject))
            {
                throw new Exception(jsonObject["message"].GetValue().ToString());
            }
        }
        catch (Exception ex)
        {
            // Every failure, including the server's own message, is rethrown as a plain Exception
            // that carries only the message text.
            throw new Exception(ex.Message);
        }
    }
    
    /// <summary>
    /// Deletes the given version at the upload URL followed by /version, using the same certificate
    /// setting, and throws unless the reply code is 0.
    /// </summary>
    public static void DeleteFile(string url, Version version)
    {
        var client = new RestClient(url + $"/{version}")
        {
            Timeout = -1,
            ReadWriteTimeout = -1,
        };
        if (UseCertificate)
        {
            client.RemoteCertificateValidationCallback = ValidateUpdateServerCertificate;
        }
        var request = new RestRequest(Method.DELETE);
        var response = client.Execute(request);
        var jsonObject = GetJsonObjectCollection(response);
        if (!IsFinished(jsonObject))
        {
            throw new Exception(jsonObject["message"].GetValue().ToString());
        }
    }
    
    public static bool IsFinished(System.Net.Json.JsonObjectCollection result)
    {
        // Code "0" is the success reply that both UploadFile and DeleteFile check for.
        return result["code"].GetValue().ToString() == "0";
    }
    
    public static bool IsSameVersion(System.Net.Json.JsonObjectCollection result)
    {
        return result["code"].GetValue().ToString() == "25";
    }

    /// <summary>
    /// The cast requires the reply to be a JSON object, which the callers' "code" and "message"
    /// lookups rely on.
    /// </summary>
    public static System.Net.Json.JsonObjectCollection GetJsonObjectCollection(IRestResponse response)
    {
        var parser = new System.Net.Json.JsonTextParser();
        return (System.Net.Json.JsonObjectCollection)parser.Parse(response.Content);
    }
}
