/*
 * Stores imported definitions as records that round-trip through Rhino ArchivableDictionary, and
 * holds them in a registry keyed by id plus content hash. ToDictionary writes a schema tag, the
 * meta fields, the compressed .gh bytes and an optional signature. FromDictionary checks the
 * schema, decompresses the bytes and recomputes their hash. The registry saves records under index
 * keys plus a count, and Merge reads them back through FromDictionary and Add, so reloading a
 * record it already holds adds nothing. Revision rises on each add or removal that changes the
 * list.
 */
using System.Globalization;
using Rhino.Collections;

namespace ParamBlocks.Core;

/// <summary>
/// An imported definition: its meta, content hash and .gh bytes, saved with the document.
/// </summary>
public sealed class DefinitionRecord
{
    public Guid Id { get; set; }
    public int Version { get; set; }
    public string? Name { get; set; }
    public string? Units { get; set; }
    public string? ContentHash { get; set; }
    public byte[]? GhBytes { get; set; }
    public DateTime ImportedUtc { get; set; }
    public string? SourcePath { get; set; }
    public DefinitionSignature? Signature { get; set; }

    /// <summary>
    /// Shows at most the first ten hash characters; a null hash gives empty parentheses, e.g. "Beam
    /// v3 ()".
    /// </summary>
    public override string ToString() =>
        $"{Name} v{Version} ({(ContentHash ?? "").Substring(0, Math.Min(10, (ContentHash ?? "").Length))})";

    public ArchivableDictionary ToDictionary()
    {
        var d = new ArchivableDictionary();
        d.Set("schema", RecordIO.Schema);
        d.Set("id", Id);
        d.Set("version", Version);
        d.Set("name", Name ?? "");
        d.Set("units", Units ?? "");
        d.Set("contentHash", ContentHash ?? "");
        // Stored compressed; FromDictionary decompresses them and rehashes the result.
        d.Set("ghBytes", Hashing.Compress(GhBytes!));
        // Round-trip "o" format with the invariant culture, so FromDictionary's RoundtripKind
        // parse restores the same instant and kind.
        d.Set("importedAt", ImportedUtc.ToString("o", CultureInfo.InvariantCulture));
        d.Set("sourcePath", SourcePath ?? "");
        if (Signature is not null)
        {
            // Optional: without this key, FromDictionary passes null to
            // SignatureIO.FromDictionary.
            d.Set("definition", SignatureIO.ToDictionary(Signature));
        }

        return d;
    }

    public static DefinitionRecord? FromDictionary(ArchivableDictionary d, out string error)
    {
        if (!RecordIO.TryCheckSchema(d, out _, out error))
        {
            return null;
        }

        if (!d.TryGetValue("ghBytes", out var raw) || raw is not byte[] packed)
        {
            error = "definition record has no .gh bytes";
            return null;
        }

        // The hash is recomputed from the decompressed bytes. An empty stored hash skips the
        // comparison, and the record keeps the computed hash, so a record saved without a hash
        // gets one on load.
        var bytes = Hashing.Decompress(packed);
        var computedHash = Hashing.DefinitionHash(bytes);
        var storedHash = d.GetString("contentHash", "");
        if (storedHash.Length > 0 && storedHash != computedHash)
        {
            error = "definition bytes don't match their content hash (corrupted?)";
            return null;
        }

        // A missing or unparsable timestamp leaves DateTime.MinValue, which ranks last in Latest's
        // tie-break.
        DateTime.TryParse(d.GetString("importedAt", ""), CultureInfo.InvariantCulture,
                          DateTimeStyles.RoundtripKind, out var imported);
        return new DefinitionRecord
        {
            Id = d.GetGuid("id", Guid.Empty),
            Version = d.GetInteger("version", 0),
            Name = d.GetString("name", ""),
            Units = d.GetString("units", ""),
            ContentHash = computedHash,
            GhBytes = bytes,
            ImportedUtc = imported,
            SourcePath = d.GetString("sourcePath", ""),
            Signature = SignatureIO.FromDictionary(
                d.TryGetDictionary("definition", out var def) ? def : null),
        };
    }
}

/// <summary>
/// The document's defined parameter blocks, keyed by (id, content hash). Two definitions with
/// one id that differ in content coexist; Latest picks an id's newest version.
/// </summary>
public sealed class DefinitionRegistry
{
    private readonly List<DefinitionRecord> _definitions = new();

    public IReadOnlyList<DefinitionRecord> Definitions => _definitions;

    public DefinitionRecord? Find(Guid id, string contentHash) =>
        _definitions.FirstOrDefault(f => f.Id == id && f.ContentHash == contentHash);

    /// <summary>The newest definition defined for an id.</summary>
    public DefinitionRecord? Latest(Guid id) => _definitions
        .Where(f => f.Id == id)
        .OrderByDescending(f => f.Version)
        .ThenByDescending(f => f.ImportedUtc)
        .FirstOrDefault();

    /// <summary>
    /// The latest definition with a given name. Null if the name is unknown or several ids
    /// share it.
    /// </summary>
    public DefinitionRecord? FindByName(string name)
    {
        // Names compare ignoring case. For example, "Beam" under two different ids gives two ids
        // and a null result, so an ambiguous name never resolves.
        var ids = _definitions
            .Where(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
            .Select(f => f.Id).Distinct().ToList();
        return ids.Count != 1 ? null : Latest(ids[0]);
    }

    public DefinitionRecord? Add(DefinitionRecord record)
    {
        // Duplicate (id, hash) pairs return the record already held and leave Revision unchanged,
        // so callers should use the returned instance.
        var existing = Find(record.Id, record.ContentHash!);
        if (existing is not null)
        {
            return existing;
        }

        _definitions.Add(record);
        Revision++;
        return record;
    }

    public bool Remove(DefinitionRecord record)
    {
        // DefinitionRecord does not override Equals, so this removes by reference.
        var removed = _definitions.Remove(record);
        if (removed)
        {
            Revision++;
        }

        return removed;
    }

    /// <summary>
    /// Counts each add and removal that changed the list; Merge raises it only through Add.
    /// </summary>
    public int Revision { get; private set; }

    internal Dictionary<string, int> Unrecoverable { get; } = new(StringComparer.Ordinal);
    public List<string> RecoveryErrors { get; } = new();

    public ArchivableDictionary ToDictionary()
    {
        var d = new ArchivableDictionary();
        d.Set("schema", RecordIO.Schema);
        d.Set("count", _definitions.Count);
        for (var i = 0; i < _definitions.Count; i++)
        {
            // Records go under decimal index keys "0", "1", ..., which Merge reads back up to
            // "count".
            d.Set(i.ToString(CultureInfo.InvariantCulture), _definitions[i].ToDictionary());
        }

        return d;
    }

    /// <summary>Merge saved definitions in. Bad entries are skipped and reported.</summary>
    public void Merge(ArchivableDictionary d, List<string> errors)
    {
        if (!RecordIO.TryCheckSchema(d, out _, out var schemaErr))
        {
            errors.Add("registry: " + schemaErr);
            return;
        }

        var count = d.GetInteger("count", 0);
        for (var i = 0; i < count; i++)
        {
            if (!d.TryGetDictionary(i.ToString(CultureInfo.InvariantCulture), out var sub))
            {
                // An absent index entry is skipped without an error.
                continue;
            }

            var record = DefinitionRecord.FromDictionary(sub, out var err);
            if (record is null)
            {
                errors.Add("registry entry " + i + ": " + err);
                continue;
            }

            // The result is ignored; an entry matching a held record is dropped.
            Add(record);
        }
    }
}
