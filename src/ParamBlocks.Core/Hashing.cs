/*
 * Produces the lowercase hex SHA-256 strings that identify definitions and variants, the checksum
 * stamped on generated geometry, and the gzip packing of stored payloads. VariantHash combines a
 * definition's identity with its sorted values and guides, so equal configurations give equal
 * keys. GeometryChecksum puts a scheme tag in front of its hash, and IsCurrentChecksum tests for
 * that tag.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Rhino;
using Rhino.Geometry;

namespace ParamBlocks.Core;

/// <summary>Content hashes, the variant key, geometry checksums and payload compression.</summary>
public static class Hashing
{
    // The scheme a checksum is written with; one without it is from an older build.
    private const string ChecksumScheme = "g1:";

    private static string Sha256(string text) => Sha256(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Lowercase hex, so every hash is 64 characters drawn from 0-9 and a-f.
    /// </summary>
    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static string DefinitionHash(byte[] bytes) => Sha256(bytes);

    public static byte[] Compress(byte[] bytes)
    {
        using var output = new MemoryStream();
        // The gzip stream is disposed before ToArray so its final block and footer are flushed
        // into the buffer; reading the buffer any earlier would return truncated data.
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
        {
            gzip.Write(bytes, 0, bytes.Length);
        }

        return output.ToArray();
    }

    public static byte[] Decompress(byte[] packed)
    {
        using var input = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// A null entry contributes an empty string, so it still takes a line and the items after it
    /// keep their positions in the hashed text.
    /// </summary>
    public static string GeometryChecksum(IEnumerable<GeometryBase> geometry) =>
        ChecksumScheme + Sha256(string.Join("\n", geometry.Select(g => g?.ToJSON() ?? "")));

    /// <summary>
    /// A null checksum, or one that lacks the scheme prefix, counts as not current.
    /// </summary>
    public static bool IsCurrentChecksum(string? checksum) =>
        checksum != null && checksum.StartsWith(ChecksumScheme, StringComparison.Ordinal);

    /// <summary>Equal for equal configurations: values, guides, document units and layer context.</summary>
    public static string VariantHash(Guid definitionId, string definitionHash, IReadOnlyDictionary<string, object> values,
        IReadOnlyDictionary<string, GeometryBase[]> guides, UnitSystem unitSystem, string layerContext)
    {
        var text = new StringBuilder();
        text.Append(definitionId).Append('|').Append(definitionHash).Append('|').Append((int)unitSystem).Append('|').Append(layerContext);
        // Ordinal key order makes the hash independent of dictionary insertion order. The type
        // name is included so an int 2 ("Int32:2") and a double 2 ("Double:2") give different
        // keys, and invariant culture keeps 1.5 from becoming "1,5".
        foreach (var kv in values.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            text.Append("\nv:").Append(kv.Key).Append('=').Append(kv.Value?.GetType().Name).Append(':')
                .Append(Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
        }

        foreach (var kv in guides.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            text.Append("\ng:").Append(kv.Key).Append('=').Append(string.Join(";", kv.Value.Select(g => g.ToJSON())));
        }

        return Sha256(text.ToString());
    }
}
