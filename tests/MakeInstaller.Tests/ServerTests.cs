using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

namespace MakeInstaller.Tests;

// Starts the stand-in update server and webhook (stubs/UpdateServer) on 127.0.0.1 for the tests, over http and over https
// with a self-signed certificate that this machine doesn't trust, and stops it after.
public sealed class UpdateServerFixture : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The two addresses get separate free ports because one server process listens on both.
    /// </summary>
    public readonly string Address = $"http://127.0.0.1:{FreePort()}";
    public readonly string HttpsAddress = $"https://127.0.0.1:{FreePort()}";
    private readonly Process _server;

    private static int FreePort()
    {
        // Port 0 lets the system pick an unused port, which is read back and released for the
        // server to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public UpdateServerFixture()
    {
        var request = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        var certificate = Path.Combine(Folder, "server.pfx");
        File.WriteAllBytes(certificate, request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx));
        _server = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "UpdateServer.dll"), Folder, "--urls", $"{Address};{HttpsAddress}", "--Kestrel:Certificates:Default:Path=" + certificate]);
        using var client = new HttpClient();
        // Polls until the server answers at all; a 404 still counts, since GetAsync doesn't throw
        // on a status. Try 100 is no longer caught, so startup fails after about 20 seconds (100
        // sleeps of 200 ms).
        for (var tries = 0; ; tries++)
        {
            try
            {
                client.GetAsync(Address).Wait();
                return;
            }
            catch (AggregateException) when (tries < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>
    /// Kills the whole process tree so the server started under dotnet doesn't outlive the tests.
    /// </summary>
    public void Dispose() => _server.Kill(true);
}

public class ServerTests(UpdateServerFixture server) : IClassFixture<UpdateServerFixture>
{
    private string UploadedFile(string type, string version, string name) => Path.Combine(server.Folder, type, version, name);

    private void MakeFilesToUpload(string version)
    {
        var publish = PackagingTests.MakeSolution();
        // The version written here becomes the version folder the uploads go to.
        File.WriteAllText(Path.Combine(publish, "version.txt"), version);
        Program.IsAllUpdate = true;
        Program.ReleaseZip();
        Program.MakeInstaller();
        Program.UpdateZip();
        // The config file is placed beside the publish folder and uploaded under its own name.
        Program.configFileName = Path.Combine(publish, "..", "SystemConfiguration.json");
        File.WriteAllText(Program.configFileName, "{}");
        Program.UploadApi = server.Address + "/api/upload/{0}";
        Program.IsConfigUpload = true;
    }

    [Fact]
    public void Upload_PostsTheFourFilesAndReplacesAnUploadedVersion()
    {
        MakeFilesToUpload("1.0.0");

        Program.Upload();

        Assert.True(File.Exists(UploadedFile("installer", "1.0.0", Program.installerFileName)));
        Assert.True(File.Exists(UploadedFile("portable", "1.0.0", Program.portableFileName)));
        Assert.True(File.Exists(UploadedFile("update", "1.0.0", Program.updateFileName)));
        Assert.Equal("{}", File.ReadAllText(UploadedFile("config", "1.0.0", "SystemConfiguration.json")));
        Assert.Equal("prod", File.ReadAllText(UploadedFile("config", "1.0.0", "tag.txt")));
        Assert.Equal("", File.ReadAllText(UploadedFile("update", "1.0.0", "tag.txt")));

        File.WriteAllText(Program.configFileName, """{ "second": true }""");
        Program.Upload();

        Assert.Equal("""{ "second": true }""", File.ReadAllText(UploadedFile("config", "1.0.0", "SystemConfiguration.json")));
    }

    [Fact]
    public void Upload_WithConfigUploadOff_SkipsConfigAndGoesOn()
    {
        MakeFilesToUpload("2.0.0");
        Program.IsConfigUpload = false;

        Program.Upload();

        Assert.True(File.Exists(UploadedFile("update", "2.0.0", Program.updateFileName)));
        // Only the config upload is skipped; the other packages still go up.
        Assert.False(Directory.Exists(Path.Combine(server.Folder, "config", "2.0.0")));
    }

    [Fact]
    public void Upload_StopsOnAServerError()
    {
        var url = server.Address + "/api/upload/update";
        var ex = Assert.Throws<Exception>(() => Program.DeleteFile(url, new Version(9, 9, 9)));
        // The server's message for a failed answer becomes the exception message.
        Assert.Equal("update 9.9.9 is not on the server.", ex.Message);

        var file = Path.Combine(AppContext.BaseDirectory, "installconfig.txt");
        // A connection that can't be made gives a fixed message instead of the socket error.
        ex = Assert.Throws<Exception>(() => Program.UploadFile("http://127.0.0.1:9/api/upload/update", file, false));
        Assert.Equal("The update failed, please check the update server address.", ex.Message);

        Program.UseCertificate = true;
        // With UseCertificate on, the untrusted self-signed certificate is rejected, which ends in
        // the same message as an unreachable server.
        ex = Assert.Throws<Exception>(() => Program.UploadFile(server.HttpsAddress + "/api/upload/update", file, false));
        Assert.Equal("The update failed, please check the update server address.", ex.Message);
    }

    [Fact]
    public void SendErrorNotification_PostsTheEmbedAndCutsALongStackTrace()
    {
        var notifier = new DiscordNotifier(server.Address + "/api/webhooks/1/token");

        Assert.True(notifier.SendErrorNotification("Title", "Message", new string('x', 1001)));

        // Each post is one line in webhook.log, so the last line holds this test's payload.
        var embed = JsonDocument.Parse(File.ReadLines(Path.Combine(server.Folder, "webhook.log")).Last()).RootElement.GetProperty("embeds")[0];
        Assert.Equal("🚨 Title", embed.GetProperty("title").GetString());
        Assert.Equal("Message", embed.GetProperty("fields")[0].GetProperty("value").GetString());
        // 1001 characters of stack trace are cut to 997 plus "...", 1000 in all, inside a code
        // block.
        Assert.Equal("```" + new string('x', 997) + "...```", embed.GetProperty("fields")[1].GetProperty("value").GetString());

        // An unreachable webhook gives false instead of an exception.
        Assert.False(new DiscordNotifier("http://127.0.0.1:9/api/webhooks/1/token").SendErrorNotification("Title", "Message"));
    }
}
