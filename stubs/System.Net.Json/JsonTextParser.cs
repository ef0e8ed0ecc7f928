// Stand-in for the System.Net.Json library, which no registry serves: only the members that
// MakeInstaller calls, handing the parsing on to System.Text.Json.
using System.Text.Json;

namespace System.Net.Json;

public class JsonTextParser
{
    public JsonObject Parse(string text)
    {
        var root = JsonDocument.Parse(text).RootElement;
        return root.ValueKind == JsonValueKind.Object ? new JsonObjectCollection(root) : new JsonObject(root);
    }
}

public class JsonObject(JsonElement element)
{
    protected readonly JsonElement Element = element;

    public object GetValue() => Element.ToString();
}

public class JsonObjectCollection(JsonElement element) : JsonObject(element)
{
    public JsonObject this[string name] => new(Element.GetProperty(name));
}
