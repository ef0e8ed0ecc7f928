/*
 * Checks that ImportLauncherConfiguration copies the shipped LauncherConfiguration.json into
 * Program's static fields, and that an empty update server makes it throw. Parallel runs are
 * switched off for the whole assembly because every test class shares Program's statics, the
 * current directory and files under the test output.
 */
using MakeInstaller;
using SmartGanttConfiguration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MakeInstaller.Tests;

public class ConfigurationTests
{
    private static readonly string ConfigurationDir = Path.Combine(AppContext.BaseDirectory, "Configuration");

    [Fact]
    public void ImportLauncherConfiguration_FillsTheProgramsFields()
    {
        Program.ImportLauncherConfiguration();

        Assert.Equal(FileType.Folder, Program.InstallPairs["../SmartGantt/publish"]);
        Assert.Equal("http://127.0.0.1:5080", Program.UpdateServer);
        // The template's {0} is filled with the server and its {1} becomes the {0} that later
        // takes the file type.
        Assert.Equal("http://127.0.0.1:5080/api/upload/{0}", Program.UploadApi);
        Assert.Contains("update", Program.UpdateExclusionDirectories);
    }

    [Fact]
    public void ImportLauncherConfiguration_StopsOnAnInvalidFile()
    {
        var file = Path.Combine(ConfigurationDir, "LauncherConfiguration.json");
        var shipped = File.ReadAllText(file);
        try
        {
            // The file is overwritten in place because ImportLauncherConfiguration reads it from
            // the Configuration folder under the test output.
            File.WriteAllText(file, """{ "UpdateServer": "", "Apis": { "Upload": "{0}/api/upload/{1}" } }""");
            var ex = Assert.Throws<Exception>(Program.ImportLauncherConfiguration);
            Assert.Equal("The LauncherConfiguration file is invalid.", ex.Message);
        }
        finally
        {
            // Restoring the shipped text keeps later tests reading the real settings even when an
            // assertion fails.
            File.WriteAllText(file, shipped);
        }
    }
}
