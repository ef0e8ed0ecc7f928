/*
 * Loads a settings object of type T from a JSON file named after the type, such as
 * LauncherConfiguration.json for LauncherConfiguration. Enum values may be written by name, as
 * "Folder" for FileType.Folder.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SmartGanttConfiguration.reader;

public static class JsonConfigurationReader
{
    public static string GetPathWithConfigurationDirectory(string directory)
    {
        return Path.Combine(directory, "Configuration");
    }

    public static T Import<T>(string directory, bool ignoreCase)
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = ignoreCase,
            Converters = { new JsonStringEnumConverter() }
        };
        return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(directory, typeof(T).Name + ".json")), options);
    }
}
