// Stand-in for the update server and the Discord webhook that MakeInstaller posts to, keeping what it
// receives in the folder given first on its command line:
//   dotnet run --project stubs/UpdateServer -- <folder> --urls http://127.0.0.1:5080
var folder = Directory.CreateDirectory(args[0]).FullName;
var app = WebApplication.Create(args[1..]);

app.MapPost("/api/upload/{type}", async (string type, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var file = form.Files["file"];
    var version = form["version"].ToString();
    if (file == null || version == string.Empty)
    {
        return Answer(1, "A file and a version are needed.");
    }
    var dir = Path.Combine(folder, type, version);
    if (Directory.Exists(dir))
    {
        return Answer(25, $"{type} {version} is already uploaded.");
    }
    Directory.CreateDirectory(dir);
    await using (var stream = File.Create(Path.Combine(dir, Path.GetFileName(file.FileName))))
    {
        await file.CopyToAsync(stream);
    }
    await File.WriteAllTextAsync(Path.Combine(dir, "tag.txt"), form["tag"]);
    return Answer(0, $"{type} {version} is uploaded.");
});

app.MapDelete("/api/upload/{type}/{version}", (string type, string version) =>
{
    var dir = Path.Combine(folder, type, version);
    if (!Directory.Exists(dir))
    {
        return Answer(1, $"{type} {version} is not on the server.");
    }
    Directory.Delete(dir, true);
    return Answer(0, $"{type} {version} is deleted.");
});

app.MapGet("/api/upload/{type}", (string type) =>
{
    var dir = new DirectoryInfo(Path.Combine(folder, type));
    var latest = (dir.Exists ? dir.GetDirectories() : [])
        .Select(versionDir => Version.TryParse(versionDir.Name, out var version) ? version : null)
        .Max();
    return latest == null
        ? Answer(1, $"No {type} is on the server.")
        : Results.Json(new { code = 0, version = latest.ToString() });
});

// Any id and token are accepted here, and the body is only appended to webhook.log. Discord, by
// contrast, rejects an unknown webhook and posts the message to a channel.
app.MapPost("/api/webhooks/{id}/{token}", async (HttpRequest request) =>
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    await File.AppendAllTextAsync(Path.Combine(folder, "webhook.log"), body + Environment.NewLine);
    return Results.NoContent();
});

app.Run();

static IResult Answer(int code, string message) => Results.Json(new { code, message });
