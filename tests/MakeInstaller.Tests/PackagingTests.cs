/*
 * Tests the packaging steps on a throwaway publish folder: ReleaseZip, MakeInstaller, UpdateZip
 * and Delete. Each test starts from MakeSolution, which resets Program's static fields so no file
 * name or list leaks in from an earlier test. Outputs land in the current directory, the test
 * output folder. 7zS.sfx, installconfig.txt and the launcher are also read from there, and output
 * names carry today's date.
 */
using System.Diagnostics;
using System.IO.Compression;
using SmartGanttConfiguration;
using Xunit;

namespace MakeInstaller.Tests;

public class PackagingTests
{
    /// <summary>
    /// Same year, month and day digits the output names use, so expected names can be built here.
    /// </summary>
    private static readonly string Today = $"{DateTime.Now:yyyyMMdd}";

    // A solution folder with SmartGantt/publish (version.txt, a file, a sub-folder and a logs folder),
    // set into Program as Main sets it; the program's own folder is the current directory.
    public static string MakeSolution()
    {
        var publish = Path.Combine(Directory.CreateTempSubdirectory().FullName, "SmartGantt", "publish");
        Directory.CreateDirectory(Path.Combine(publish, "lib"));
        Directory.CreateDirectory(Path.Combine(publish, "logs"));
        // The trailing newline checks that UpdateZip trims it, since GanttVersion must come out as
        // 1.2.3.
        File.WriteAllText(Path.Combine(publish, "version.txt"), "1.2.3\n");
        File.WriteAllText(Path.Combine(publish, "SmartGantt.exe"), "app");
        File.WriteAllText(Path.Combine(publish, "lib", "a.dll"), "lib");
        File.WriteAllText(Path.Combine(publish, "logs", "x.log"), "log");
        // Outputs are written by relative name and the sfx module is read by relative name, so
        // both depend on this directory.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Program.SmartGanttDir = new DirectoryInfo(publish);
        Program.SmartGanttDirFullName = publish;
        Program.InstallPairs = new () { [publish] = FileType.Folder };
        Program.UpdateExclusionFiles = ["SmartGantt.exe"];
        Program.UpdateExclusionDirectories = ["update", "logs"];
        // Clearing the names stops a later Delete or assertion from seeing files made by an
        // earlier test.
        Program.installerFileName = Program.portableFileName = Program.updateFileName = Program.configFileName = null;
        return publish;
    }

    private static string[] Entries(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        // Ordinal order gives a fixed order to compare against: uppercase letters sort before
        // lowercase, so "SmartGantt.exe" comes before "lib/a.dll".
        return archive.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal).ToArray();
    }

    [Fact]
    public void ReleaseZip_ZipsThePublishFolder()
    {
        MakeSolution();

        Program.ReleaseZip();

        Assert.Equal($"스마트간트_Portable_{Today}.zip", Program.portableFileName);
        // The portable zip holds the whole publish folder, logs and the update-excluded
        // SmartGantt.exe included, with entry names relative to that folder.
        Assert.Equal(["SmartGantt.exe", "lib/a.dll", "logs/x.log", "version.txt"], Entries(Program.portableFileName));

        Program.SmartGanttDir = new DirectoryInfo(Program.SmartGanttDirFullName = "/nowhere/publish");
        // A publish folder that doesn't exist throws with the path before the message.
        Assert.Equal("/nowhere/publish The path was not found.", Assert.Throws<Exception>(Program.ReleaseZip).Message);
    }

    [Fact]
    public void MakeInstaller_JoinsTheSfxModuleConfigAndArchive()
    {
        MakeSolution();

        Program.MakeInstaller();

        Assert.Equal($"스마트간트_{Today}.exe", Program.installerFileName);
        // The intermediate archive is removed once it has been joined into the installer.
        Assert.False(File.Exists("Release.7z"));
        var head = File.ReadAllBytes("7zS.sfx").Concat(File.ReadAllBytes("installconfig.txt")).ToArray();
        var installer = File.ReadAllBytes(Program.installerFileName);
        Assert.Equal(head, installer[..head.Length]);
        // These six bytes are the 7z signature, so the archive starts right after the sfx module
        // and config.
        Assert.Equal(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C }, installer[head.Length..(head.Length + 6)]);
        // Needs 7za on the PATH; the listing shows that the folder name publish is kept inside the
        // archive.
        var list = Process.Start(new ProcessStartInfo("7za", $"l \"{Program.installerFileName}\"") { RedirectStandardOutput = true });
        Assert.Contains("publish/lib/a.dll", list.StandardOutput.ReadToEnd());

        Program.InstallPairs = new () { ["../missing"] = FileType.Folder };
        // A source folder that is missing stops MakeInstaller with the configured path in the
        // message.
        Assert.Equal("../missing The folder doesn't exist.", Assert.Throws<Exception>(Program.MakeInstaller).Message);
    }

    [Fact]
    public void UpdateZip_AllUpdateLeavesOutExclusionsAndAddsTheLauncher()
    {
        MakeSolution();
        Program.IsAllUpdate = Program.IsLauncherUpdate = true;
        // Only logs is excluded here, so the update zip can be compared without an update folder
        // rule mattering.
        Program.UpdateExclusionDirectories = ["logs"];
        // With IsLauncherUpdate set, UpdateZip takes the launcher from beside the test binaries
        // and puts it at the root of the zip.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "SmartGanttLauncher.exe"), "launcher");

        Program.UpdateZip();

        Assert.Equal(new Version(1, 2, 3), Program.GanttVersion);
        Assert.Equal($"update_1.2.3_{Today}.zip", Program.updateFileName);
        // SmartGantt.exe is left out by UpdateExclusionFiles and logs/x.log by the excluded
        // folder, while the launcher is added.
        Assert.Equal(["SmartGanttLauncher.exe", "lib/a.dll", "version.txt"], Entries(Program.updateFileName));
    }

    [Fact]
    public void UpdateZip_PartialUpdateHoldsOnlyTheListedFiles()
    {
        var publish = MakeSolution();
        Directory.CreateDirectory(Path.Combine(publish, "lib", "x"));
        File.WriteAllText(Path.Combine(publish, "lib", "x", "b.dll"), "b");
        Program.IsAllUpdate = false;
        // Listed paths are relative to the publish folder, and the nested one checks that its
        // folders come along.
        Program.UpdateFiles = ["SmartGantt.exe", Path.Combine("lib", "x", "b.dll")];

        Program.UpdateZip();

        // A listed file stays in even though it is on the exclusion list, and unlisted files such
        // as version.txt are left out.
        Assert.Equal(["SmartGantt.exe", "lib/x/b.dll"], Entries(Program.updateFileName));
    }

    [Fact]
    public void Delete_RemovesWhatTheStepsMade()
    {
        MakeSolution();
        Program.ReleaseZip();
        Program.MakeInstaller();
        Program.UpdateZip();
        string[] made = [Program.installerFileName, Program.portableFileName, Program.updateFileName];

        Program.Delete();

        Assert.All(made, file => Assert.False(File.Exists(file)));
    }

    [Fact]
    public void Delete_AfterAnErrorAtStep2_RemovesThePortableZip()
    {
        MakeSolution();
        Program.ReleaseZip();
        Program.InstallPairs = new () { ["../missing"] = FileType.Folder };
        // The installer step fails here, after the portable zip was already written.
        Assert.Throws<Exception>(Program.MakeInstaller);

        Program.Delete();

        // Delete still removes the output of the step that succeeded before the failure.
        Assert.False(File.Exists(Program.portableFileName));
    }
}
