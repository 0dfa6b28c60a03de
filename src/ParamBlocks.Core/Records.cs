/*
 * Converts instance records, variant records and definition signatures to and from Rhino
 * ArchivableDictionary trees for storage in the document. Each writer stamps the current schema
 * number, and each reader rejects a dictionary whose schema is missing or newer before it reads
 * any field. Parameter values, guides and input defaults all go through the shared RecordIO
 * helpers: numbers and booleans are stored natively, geometry as an index-keyed sub-dictionary,
 * and everything else as invariant text. Missing fields read back as empty strings, zero, NaN or
 * empty collections instead of failing.
 */
using System.Globalization;
using Rhino.Collections;
using Rhino.Geometry;

namespace ParamBlocks.Core;

/// <summary>The schema check every saved record passes before it is read.</summary>
public static class RecordIO
{
    public const int Schema = 2;

    public static bool TryCheckSchema(ArchivableDictionary d, out int schema, out string error)
    {
        // A null dictionary, or one without a "schema" entry, reads as 0 and fails with "no
        // schema". Schema 3 against this build's 2 fails as newer, while 1 or 2 pass.
        schema = d?.GetInteger("schema", 0) ?? 0;
        error = schema <= 0 ? "no schema"
            : schema > Schema ? "schema " + schema + " is newer than this build reads (" + Schema + ")"
            : null;
        return error == null;
    }

    internal static ArchivableDictionary Values(IReadOnlyDictionary<string, object> values)
    {
        var d = new ArchivableDictionary();
        foreach (var kv in values)
        {
            // Only int, double, bool and geometry arrays keep their type; any other value, such as
            // a string or a decimal, is written as invariant text and reads back as a string.
            switch (kv.Value)
            {
                case int i: d.Set(kv.Key, i); break;
                case double x: d.Set(kv.Key, x); break;
                case bool b: d.Set(kv.Key, b); break;
                case GeometryBase[] geometry: d.Set(kv.Key, Geometry(geometry)); break;
                default: d.Set(kv.Key, Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? ""); break;
            }
        }

        return d;
    }

    internal static Dictionary<string, object> Values(ArchivableDictionary? d)
    {
        var values = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var key in d?.Keys ?? Enumerable.Empty<string>())
        {
            // Any nested dictionary is taken to be a geometry list written by Geometry; plain
            // values come back exactly as stored.
            values[key] = d![key] is ArchivableDictionary g ? Geometry(g) : d[key];
        }

        return values;
    }

    internal static ArchivableDictionary Geometry(IEnumerable<GeometryBase> geometry)
    {
        var d = new ArchivableDictionary();
        var i = 0;
        foreach (var g in geometry)
        {
            // Keys are the positions "0", "1" and so on, which lets the reader rebuild the array
            // in its original order from the count alone.
            d.Set((i++).ToString(CultureInfo.InvariantCulture), g);
        }

        return d;
    }

    /// <summary>
    /// Duplicate returns copies, so the result is not tied to the objects held in the dictionary.
    /// </summary>
    internal static GeometryBase[] Geometry(ArchivableDictionary d) =>
        Enumerable.Range(0, d.Count).Select(i => ((GeometryBase)d[i.ToString(CultureInfo.InvariantCulture)]).Duplicate()).ToArray();

    internal static ArchivableDictionary Strings(IReadOnlyDictionary<string, string> values)
    {
        var d = new ArchivableDictionary();
        foreach (var kv in values)
        {
            d.Set(kv.Key, kv.Value);
        }

        return d;
    }

    /// <summary>
    /// A missing key, or a value that is not a string array, gives an empty list.
    /// </summary>
    internal static List<string> List(ArchivableDictionary d, string key) =>
        d.TryGetValue(key, out var v) && v is string[] list ? list.ToList() : new List<string>();
}

/// <summary>A placed block's state, kept in its attributes under "pb".</summary>
public sealed class InstanceRecord
{
    public Guid DefinitionId { get; set; }
    public string? DefinitionHash { get; set; }
    public string? VariantHash { get; set; }

    /// <summary>"ok", "stale" or "missing-definition".</summary>
    public string State { get; set; } = "ok";

    public Dictionary<string, object> Params { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Labels { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, GeometryBase[]> Guides { get; set; } = new(StringComparer.Ordinal);
    public List<string> Errors { get; set; } = new();

    public ArchivableDictionary ToDictionary()
    {
        var d = new ArchivableDictionary();
        d.Set("schema", RecordIO.Schema);
        d.Set("definitionId", DefinitionId);
        // Nulls are stored as empty strings, so a record read back holds "" rather than null for a
        // hash it never had.
        d.Set("definitionHash", DefinitionHash ?? "");
        d.Set("variantHash", VariantHash ?? "");
        d.Set("state", State);
        d.Set("params", RecordIO.Values(Params));
        d.Set("labels", RecordIO.Strings(Labels));
        // Each guide array is passed as an object so Values stores it through its geometry branch;
        // on reading, that nested dictionary is what turns it back into geometry.
        d.Set("guides", RecordIO.Values(Guides.ToDictionary(kv => kv.Key, kv => (object)kv.Value)));
        d.Set("errors", Errors);
        return d;
    }

    public static InstanceRecord? FromDictionary(ArchivableDictionary d, out string error)
    {
        if (!RecordIO.TryCheckSchema(d, out _, out error))
        {
            return null;
        }

        // A missing sub-dictionary leaves its out value null, which RecordIO.Values reads as an
        // empty map, so partial records still load.
        d.TryGetDictionary("guides", out var guides);
        d.TryGetDictionary("labels", out var labels);
        d.TryGetDictionary("params", out var values);
        // Labels were written as strings by RecordIO.Strings, so each value casts straight back to
        // string.
        return new InstanceRecord
        {
            DefinitionId = d.GetGuid("definitionId", Guid.Empty),
            DefinitionHash = d.GetString("definitionHash", ""),
            VariantHash = d.GetString("variantHash", ""),
            State = d.GetString("state", "ok"),
            Params = RecordIO.Values(values),
            Labels = RecordIO.Values(labels).ToDictionary(kv => kv.Key, kv => (string)kv.Value, StringComparer.Ordinal),
            Guides = RecordIO.Values(guides).ToDictionary(kv => kv.Key, kv => (GeometryBase[])kv.Value, StringComparer.Ordinal),
            Errors = RecordIO.List(d, "errors"),
        };
    }
}

/// <summary>A variant's identity and payload, kept in its instance definition under "pb".</summary>
public sealed class VariantRecord
{
    public Guid DefinitionId { get; set; }
    public string? DefinitionHash { get; set; }
    public string? DefinitionName { get; set; }
    public int DefinitionVersion { get; set; }
    public string? VariantHash { get; set; }
    public Dictionary<string, object> Params { get; set; } = new(StringComparer.Ordinal);
    public int DocUnits { get; set; }

    /// <summary>The compressed .gh the variant was solved from.</summary>
    public byte[]? Payload { get; set; }

    public List<string> Messages { get; set; } = new();
    public string? GeomChecksum { get; set; }

    public ArchivableDictionary ToDictionary()
    {
        var d = new ArchivableDictionary();
        d.Set("schema", RecordIO.Schema);
        d.Set("definitionId", DefinitionId);
        d.Set("definitionHash", DefinitionHash ?? "");
        d.Set("definitionName", DefinitionName ?? "");
        d.Set("definitionVersion", DefinitionVersion);
        d.Set("variantHash", VariantHash ?? "");
        d.Set("params", RecordIO.Values(Params));
        d.Set("docUnits", DocUnits);
        // The payload key is written only when a payload exists; on reading, its absence or a
        // value that is not a byte array gives null.
        if (Payload != null)
        {
            d.Set("payload", Payload);
        }

        d.Set("messages", Messages);
        d.Set("geomChecksum", GeomChecksum ?? "");
        return d;
    }

    public static VariantRecord? FromDictionary(ArchivableDictionary d, out string error)
    {
        if (!RecordIO.TryCheckSchema(d, out _, out error))
        {
            return null;
        }

        d.TryGetDictionary("params", out var values);
        return new VariantRecord
        {
            DefinitionId = d.GetGuid("definitionId", Guid.Empty),
            DefinitionHash = d.GetString("definitionHash", ""),
            DefinitionName = d.GetString("definitionName", ""),
            DefinitionVersion = d.GetInteger("definitionVersion", 0),
            VariantHash = d.GetString("variantHash", ""),
            Params = RecordIO.Values(values),
            DocUnits = d.GetInteger("docUnits", 0),
            Payload = d.TryGetValue("payload", out var payload) ? payload as byte[] : null,
            Messages = RecordIO.List(d, "messages"),
            GeomChecksum = d.GetString("geomChecksum", ""),
        };
    }
}

/// <summary>A definition's signature saved with its record.</summary>
public static class SignatureIO
{
    public static ArchivableDictionary ToDictionary(DefinitionSignature signature)
    {
        var d = new ArchivableDictionary();
        // Meta is flattened to "key: value" lines, which are handed to DefinitionMeta.Parse on
        // reading; a signature without Meta stores an empty string.
        d.Set("meta", string.Join("\n", (signature.Meta?.Values ?? new Dictionary<string, string>()).Select(kv => kv.Key + ": " + kv.Value)));
        var inputs = new ArchivableDictionary();
        for (var i = 0; i < signature.Inputs.Count; i++)
        {
            var input = signature.Inputs[i];
            var x = new ArchivableDictionary();
            x.Set("nickName", input.NickName ?? "");
            x.Set("description", input.Description ?? "");
            x.Set("kind", (int)input.Kind);
            x.Set("min", input.Min);
            x.Set("max", input.Max);
            x.Set("decimals", input.Decimals);
            x.Set("geometryType", input.GeometryType ?? "");
            x.Set("isList", input.IsList);
            // Choices are stored as two parallel lists, labels and expressions, and zipped back
            // together on reading; if the lengths differ, only as many pairs as the shorter list
            // are kept.
            x.Set("labels", input.Choices.Select(c => c.Label));
            x.Set("expressions", input.Choices.Select(c => c.Expression));
            if (input.Default != null)
            {
                // The default is wrapped in a one-entry dictionary under "value" so it goes
                // through RecordIO.Values and keeps its int, double, bool or geometry type.
                x.Set("default", RecordIO.Values(new Dictionary<string, object> { ["value"] = input.Default }));
            }

            // Inputs are keyed by position, so the reader restores their order by counting up from
            // "0".
            inputs.Set(i.ToString(CultureInfo.InvariantCulture), x);
        }

        d.Set("inputs", inputs);
        // Only output nicknames are saved; the other output fields come back at their defaults.
        d.Set("outputs", signature.Outputs.Select(o => o.NickName ?? ""));
        d.Set("dependencies", signature.Dependencies);
        d.Set("hasMessages", signature.HasMessages);
        return d;
    }

    public static DefinitionSignature? FromDictionary(ArchivableDictionary? d)
    {
        if (d == null)
        {
            return null;
        }

        var signature = new DefinitionSignature
        {
            Meta = DefinitionMeta.Parse(d.GetString("meta", ""), new List<string>()),
            Outputs = RecordIO.List(d, "outputs").Select(n => new OutputDefinition { NickName = n }).ToList(),
            HasMessages = d.GetBool("hasMessages", false),
        };
        signature.Dependencies.AddRange(RecordIO.List(d, "dependencies"));
        var inputs = new List<InputDefinition>();
        d.TryGetDictionary("inputs", out var all);
        // The input count is the number of entries under "inputs"; when none were saved the loop
        // does not run and the signature has no inputs.
        for (var i = 0; i < (all?.Count ?? 0); i++)
        {
            all!.TryGetDictionary(i.ToString(CultureInfo.InvariantCulture), out var x);
            var labels = RecordIO.List(x, "labels");
            var expressions = RecordIO.List(x, "expressions");
            // Missing bounds read back as NaN rather than zero, and a missing kind reads as 0.
            inputs.Add(new InputDefinition
            {
                NickName = x.GetString("nickName", ""),
                Description = x.GetString("description", ""),
                Kind = (InputKind)x.GetInteger("kind", 0),
                Min = x.GetDouble("min", double.NaN),
                Max = x.GetDouble("max", double.NaN),
                Decimals = x.GetInteger("decimals", 0),
                GeometryType = x.GetString("geometryType", ""),
                IsList = x.GetBool("isList", false),
                Choices = labels.Zip(expressions, (l, e) => new ChoiceItem(l, e)).ToList(),
                Default = x.TryGetDictionary("default", out var value) ? RecordIO.Values(value)["value"] : null,
            });
        }

        signature.Inputs = inputs;
        return signature;
    }
}
