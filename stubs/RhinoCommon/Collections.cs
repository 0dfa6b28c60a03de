// Stand-in for RhinoCommon's ArchivableDictionary (Rhino.Collections): a keyed store of typed
// values that the stand-in document saves as JSON. Written for Parametric Blocks; not McNeel's code.
using System.Globalization;
using System.Text.Json.Nodes;
using Rhino.Geometry;

namespace Rhino.Collections;

public class ArchivableDictionary
{
    readonly Dictionary<string, object> _items = new(StringComparer.Ordinal);

    public int Count => _items.Count;
    public IEnumerable<string> Keys => _items.Keys;

    /// <summary>
    /// These Set overloads return nothing here; RhinoCommon's return a bool that tells whether the
    /// value was stored.
    /// </summary>
    public void Set(string key, int value) => _items[key] = value;
    public void Set(string key, double value) => _items[key] = value;
    public void Set(string key, bool value) => _items[key] = value;
    public void Set(string key, string value) => _items[key] = value;
    public void Set(string key, Guid value) => _items[key] = value;
    public void Set(string key, byte[] value) => _items[key] = value;
    public void Set(string key, GeometryBase value) => _items[key] = value.Duplicate();
    public void Set(string key, IEnumerable<string> value) => _items[key] = value.ToArray();
    public void Set(string key, ArchivableDictionary value) => _items[key] = value;

    public bool ContainsKey(string key) => _items.ContainsKey(key);
    public bool Remove(string key) => _items.Remove(key);
    public bool TryGetValue(string key, out object value) => _items.TryGetValue(key, out value);
    public object this[string key] => _items[key];

    public string GetString(string key, string defaultValue) => _items.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
    public int GetInteger(string key, int defaultValue) => _items.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
    public double GetDouble(string key, double defaultValue) => _items.TryGetValue(key, out var v) && v is double d ? d : defaultValue;
    public bool GetBool(string key, bool defaultValue) => _items.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
    public Guid GetGuid(string key, Guid defaultValue) => _items.TryGetValue(key, out var v) && v is Guid g ? g : defaultValue;

    public bool TryGetDictionary(string key, out ArchivableDictionary value)
    {
        value = _items.TryGetValue(key, out var v) ? v as ArchivableDictionary : null;
        return value != null;
    }

    public ArchivableDictionary Clone() => FromJson(ToJson());

    /// <summary>The stand-in's file form: each value with its type.</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        foreach (var kv in _items)
        {
            o[kv.Key] = kv.Value switch
            {
                int i => new JsonObject { ["int"] = i },
                double d => new JsonObject { ["double"] = d.ToString("R", CultureInfo.InvariantCulture) },
                bool b => new JsonObject { ["bool"] = b },
                string s => new JsonObject { ["string"] = s },
                Guid g => new JsonObject { ["guid"] = g.ToString() },
                byte[] bytes => new JsonObject { ["bytes"] = Convert.ToBase64String(bytes) },
                GeometryBase geometry => new JsonObject { ["geometry"] = geometry.ToJSON() },
                string[] list => new JsonObject { ["strings"] = new JsonArray(list.Select(x => (JsonNode)x).ToArray()) },
                ArchivableDictionary d => new JsonObject { ["dictionary"] = d.ToJson() },
                var other => throw new NotSupportedException(other.GetType().Name),
            };
        }
        return o;
    }

    public static ArchivableDictionary FromJson(JsonObject o)
    {
        var d = new ArchivableDictionary();
        foreach (var kv in o)
        {
            var (type, value) = kv.Value!.AsObject().Single();
            d._items[kv.Key] = type switch
            {
                "int" => (int)value!,
                "double" => double.Parse((string)value!, CultureInfo.InvariantCulture),
                "bool" => (bool)value!,
                "string" => (string)value!,
                "guid" => Guid.Parse((string)value!),
                "bytes" => Convert.FromBase64String((string)value!),
                "geometry" => GeometryBase.FromJSON((string)value!),
                "strings" => value!.AsArray().Select(x => (string)x!).ToArray(),
                "dictionary" => FromJson(value!.AsObject()),
                _ => throw new FormatException("unknown value type " + type),
            };
        }
        return d;
    }
}
