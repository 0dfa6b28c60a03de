using System.Collections;
using System.Globalization;
using Rhino;

namespace ParamBlocks.Core;

/// <summary>
/// Reserved META group nicknames. Case-insensitive comparison; group names in Grasshopper are
/// case-sensitive, so the scanner compares with OrdinalIgnoreCase.
/// </summary>
public static class DefinitionGroups
{
    public const string In = "PB:IN";
    public const string Out = "PB:OUT";
    public const string Meta = "PB:META";
    public const string ObsoleteMsg = "PB:MSG";

    /// <summary>
    /// Nickname prefix that marks a soft-gate warning relay (e.g. "WARN:units").
    /// </summary>
    public const string WarningPrefix = "WARN:";

    /// <summary>
    /// OnlyMissing compares errors against this exact text, so changing the wording changes how
    /// errors are classified.
    /// </summary>
    public const string MissingMetaGroupError = "missing group PB:META";

    /// <summary>
    /// Null reads as empty and surrounding spaces are ignored, so " pb:in " matches In, and null
    /// never matches a non-empty group.
    /// </summary>
    public static bool Matches(string? nickName, string group) =>
        string.Equals((nickName ?? "").Trim(), group, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The META block of a definition, parsed as `key: value` lines. Blank lines, `#` comments and
/// ``` fences are skipped.
/// </summary>
public sealed class DefinitionMeta
{
    // Prefix of the error reported for a missing required key.
    public const string MissingPrefix = "META: missing '";

    /// <summary>
    /// Order is kept in the units error message. UnitsFor and DefinitionUnits.Parse must accept the
    /// same spellings.
    /// </summary>
    public static readonly string[] ValidUnits = { "mm", "cm", "m", "in", "ft" };
    public static readonly string[] RequiredKeys = { "name", "id", "version", "units" };

    // Characters a definition name can't contain.
    public const string InvalidNameChars = "\\/:*?\"<>|";

    private readonly List<string> _missing = new();
    /// <summary>
    /// Keys compare case-insensitively, so "Name" and "name" count as a duplicate.
    /// </summary>
    private readonly Dictionary<string, string> _values =
        new(StringComparer.OrdinalIgnoreCase);

    public string? Name { get; private set; }
    public Guid Id { get; private set; }
    public int Version { get; private set; }
    public string? Units { get; private set; }
    public string? Author { get; private set; }
    public string? Description { get; private set; }
    public string? Origin { get; private set; }

    public IReadOnlyList<string> Missing => _missing;

    /// <summary>Raw key→value meta, for surfaces that want every valid key (not just the four).</summary>
    public IReadOnlyDictionary<string, string> Values => _values;

    /// <summary>
    /// Bad content never throws; it is reported through errors and leaves the property at its
    /// default. A null text parses as empty, so all four required keys are reported missing.
    /// </summary>
    public static DefinitionMeta Parse(string text, IList<string> errors)
    {
        var meta = new DefinitionMeta();
        // The Trim below also strips a trailing '\r', so CRLF text parses the same as LF.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)
                || line.StartsWith("```", StringComparison.Ordinal))
            {
                continue;
            }

            // Only the first colon splits, so values may contain colons: "origin: a:b" gives key
            // "origin" and value "a:b". A line starting with ':' has an empty key and is rejected.
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                errors.Add("META: line without 'key: value': " + line);
                continue;
            }

            var key = line.Substring(0, colon).Trim();
            var value = line.Substring(colon + 1).Trim();
            // The first occurrence wins; later ones are reported and ignored.
            if (meta._values.ContainsKey(key))
            {
                errors.Add("META: duplicate key '" + key + "'");
                continue;
            }

            meta._values[key] = value;
        }

        foreach (var key in RequiredKeys)
        {
            // A key present with an empty value counts as missing.
            if (!meta._values.TryGetValue(key, out var value) || value.Length == 0)
            {
                meta._missing.Add(key);
                errors.Add(MissingPrefix + key + "'");
            }
        }

        // A name with illegal characters is reported but not added to Missing, so Name stays null.
        if (meta._values.TryGetValue("name", out var name) && name.Length > 0)
        {
            var illegal = name.Where(c => InvalidNameChars.IndexOf(c) >= 0 || char.IsControl(c))
                              .Distinct().ToArray();
            if (illegal.Length > 0)
            {
                errors.Add("META: name can't contain "
                           + string.Join(" ", illegal.Select(c => "'" + c + "'")) + ": " + name);
            }
            else
            {
                meta.Name = name;
            }
        }

        if (meta._values.TryGetValue("id", out var id) && id.Length > 0)
        {
            // The empty GUID is rejected along with unparsable text, so Id is only set to a
            // non-empty value.
            if (Guid.TryParse(id, out var guid) && guid != Guid.Empty)
            {
                meta.Id = guid;
            }
            else
            {
                errors.Add("META: id is not a GUID: " + id);
            }
        }

        if (meta._values.TryGetValue("version", out var version) && version.Length > 0)
        {
            // Invariant culture with NumberStyles.Integer allows a sign and surrounding spaces but
            // no separators: "+2" gives 2, "1,000" fails. Version stays 0 unless a valid value is
            // given.
            if (int.TryParse(version, NumberStyles.Integer, CultureInfo.InvariantCulture,
                             out var v) && v >= 1)
            {
                meta.Version = v;
            }
            else
            {
                errors.Add("META: version must be an integer ≥ 1: " + version);
            }
        }

        if (meta._values.TryGetValue("units", out var units) && units.Length > 0)
        {
            // Case-sensitive: "m" is meters, "M" is not a unit.
            if (Array.IndexOf(ValidUnits, units) >= 0)
            {
                meta.Units = units;
            }
            else
            {
                errors.Add("META: units must be one of " + string.Join(", ", ValidUnits)
                           + ": " + units);
            }
        }

        // Optional keys are null when absent and kept verbatim, possibly empty, when present.
        meta._values.TryGetValue("author", out var author);
        meta.Author = author;
        meta._values.TryGetValue("description", out var description);
        meta.Description = description;
        meta._values.TryGetValue("origin", out var origin);
        meta.Origin = origin;
        return meta;
    }

    /// <summary>
    /// A META whose only problem is missing required keys: every error is a missing key or the
    /// missing META group.
    /// </summary>
    public static bool OnlyMissing(
        DefinitionSignature? signature, IEnumerable<string> errors) =>
        signature?.Meta != null && signature.Meta.Missing.Count > 0
        && errors.All(e => e.StartsWith(MissingPrefix, StringComparison.Ordinal)
                           || e == DefinitionGroups.MissingMetaGroupError);

    /// <summary>
    /// The META units for a Rhino unit system, or null for units outside the vocabulary.
    /// </summary>
    public static string? UnitsFor(UnitSystem system) => system switch
    {
        UnitSystem.Millimeters => "mm",
        UnitSystem.Centimeters => "cm",
        UnitSystem.Meters => "m",
        UnitSystem.Inches => "in",
        UnitSystem.Feet => "ft",
        _ => null,
    };

    /// <summary>
    /// A definition name from a file path: the base name with reserved characters replaced by
    /// spaces and runs of spaces collapsed; "Definition" if nothing is left.
    /// </summary>
    public static string NameFromFile(string? path)
    {
        var stem = Path.GetFileNameWithoutExtension(path ?? "") ?? "";
        var cleaned = new string(stem
            .Select(c => InvalidNameChars.IndexOf(c) >= 0 || char.IsControl(c) ? ' ' : c)
            .ToArray());
        // Splitting and rejoining collapses space runs: "a:b  c.gh" gives stem "a:b  c", which
        // becomes "a b c".
        var name = string.Join(" ", cleaned.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        return name.Length > 0 ? name : "Definition";
    }
}
