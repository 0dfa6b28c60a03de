// Stand-in for GH_IO: the archive and its chunk tree. The byte form is plain UTF-8 text, one item or
// chunk a line ("Name {" / "Name 2 {" opens a chunk, "}" closes it, "Key = value" or "Key 2 = value"
// is an item), so that a definition can be written and read by hand. Written for Parametric Blocks;
// not McNeel's code.
using System.Globalization;
using System.Text;

namespace GH_IO.Serialization;

public interface GH_ISerializable
{
    bool Write(GH_IWriter writer);
    bool Read(GH_IReader reader);
}

public interface GH_IReader
{
    GH_IReader FindChunk(string name);
    GH_IReader FindChunk(string name, int index);
    bool ItemExists(string name);
    bool ItemExists(string name, int index);
    int GetInt32(string name);
    int GetInt32(string name, int index);
    decimal GetDecimal(string name);
    bool GetBoolean(string name);
    string GetString(string name);
    string GetString(string name, int index);
    Guid GetGuid(string name);
    Guid GetGuid(string name, int index);
}

public interface GH_IWriter
{
    GH_IWriter CreateChunk(string name);
    GH_IWriter CreateChunk(string name, int index);
    void SetInt32(string name, int value);
    void SetInt32(string name, int index, int value);
    void SetDecimal(string name, decimal value);
    void SetBoolean(string name, bool value);
    void SetString(string name, string value);
    void SetString(string name, int index, string value);
    void SetGuid(string name, Guid value);
    void SetGuid(string name, int index, Guid value);
}

public sealed class GH_Chunk : GH_IReader, GH_IWriter
{
    readonly List<(string Name, int Index, string Value)> _items = new();
    readonly List<GH_Chunk> _chunks = new();

    public GH_Chunk(string name, int index = -1) { Name = name; Index = index; }
    public string Name { get; }
    public int Index { get; }

    public GH_IReader FindChunk(string name) => FindChunk(name, -1);
    public GH_IReader FindChunk(string name, int index) => _chunks.FirstOrDefault(c => c.Name == name && (index < 0 || c.Index == index));

    string Raw(string name, int index)
    {
        foreach (var item in _items)
            if (item.Name == name && item.Index == index) return item.Value;
        throw new KeyNotFoundException("no item '" + name + (index >= 0 ? " " + index : "") + "' in chunk " + Name);
    }

    public bool ItemExists(string name) => ItemExists(name, -1);
    public bool ItemExists(string name, int index) => _items.Any(i => i.Name == name && i.Index == index);
    public int GetInt32(string name) => GetInt32(name, -1);
    public int GetInt32(string name, int index) => int.Parse(Raw(name, index), CultureInfo.InvariantCulture);
    public decimal GetDecimal(string name) => decimal.Parse(Raw(name, -1), NumberStyles.Float, CultureInfo.InvariantCulture);
    public bool GetBoolean(string name) => bool.Parse(Raw(name, -1));
    public string GetString(string name) => GetString(name, -1);
    public string GetString(string name, int index) => Raw(name, index);
    public Guid GetGuid(string name) => GetGuid(name, -1);
    public Guid GetGuid(string name, int index) => Guid.Parse(Raw(name, index));

    public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);
    public GH_IWriter CreateChunk(string name, int index)
    {
        var chunk = new GH_Chunk(name, index);
        _chunks.Add(chunk);
        return chunk;
    }

    void Set(string name, int index, string value)
    {
        _items.RemoveAll(i => i.Name == name && i.Index == index);
        _items.Add((name, index, value));
    }

    public void SetInt32(string name, int value) => SetInt32(name, -1, value);
    public void SetInt32(string name, int index, int value) => Set(name, index, value.ToString(CultureInfo.InvariantCulture));
    public void SetDecimal(string name, decimal value) => Set(name, -1, value.ToString(CultureInfo.InvariantCulture));
    public void SetBoolean(string name, bool value) => Set(name, -1, value ? "true" : "false");
    public void SetString(string name, string value) => SetString(name, -1, value);
    public void SetString(string name, int index, string value) => Set(name, index, value ?? "");
    public void SetGuid(string name, Guid value) => SetGuid(name, -1, value);
    public void SetGuid(string name, int index, Guid value) => Set(name, index, value.ToString());

    internal void Add(GH_Chunk chunk) => _chunks.Add(chunk);
    internal void AddItem(string name, int index, string value) => _items.Add((name, index, value));

    static string Head(string name, int index) => index >= 0 ? name + " " + index.ToString(CultureInfo.InvariantCulture) : name;

    internal void WriteText(StringBuilder text, int depth)
    {
        var indent = new string(' ', depth * 2);
        foreach (var (name, index, value) in _items)
            text.Append(indent).Append(Head(name, index)).Append(" = ").Append(value.Replace("\\", "\\\\").Replace("\r", "").Replace("\n", "\\n")).Append('\n');
        foreach (var chunk in _chunks)
        {
            text.Append(indent).Append(Head(chunk.Name, chunk.Index)).Append(" {\n");
            chunk.WriteText(text, depth + 1);
            text.Append(indent).Append("}\n");
        }
    }
}

public class GH_Archive
{
    GH_Chunk _root = new("Root");

    public GH_IReader GetRootNode => _root;

    static (string Name, int Index) Head(string text)
    {
        var parts = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1) return (parts[0], -1);
        if (parts.Length == 2 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)) return (parts[0], index);
        throw new FormatException("bad name: " + text);
    }

    static string Unescape(string value)
    {
        var s = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '\\' && i + 1 < value.Length) { i++; s.Append(value[i] == 'n' ? '\n' : value[i]); }
            else s.Append(value[i]);
        }
        return s.ToString();
    }

    /// <summary>Reads the text form; false when the bytes are not an archive.</summary>
    public bool Deserialize_Binary(byte[] bytes)
    {
        try
        {
            var stack = new Stack<GH_Chunk>();
            var root = new GH_Chunk("Root");
            stack.Push(root);
            // The bytes are read as the UTF-8 text form above, not GH_IO's binary layout, so an
            // archive that Grasshopper itself wrote does not load here.
            foreach (var raw in Encoding.UTF8.GetString(bytes).Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line == "}")
                {
                    stack.Pop();
                    if (stack.Count == 0) return false;
                    continue;
                }
                if (line.EndsWith("{", StringComparison.Ordinal))
                {
                    var (name, index) = Head(line[..^1]);
                    var chunk = new GH_Chunk(name, index);
                    stack.Peek().Add(chunk);
                    stack.Push(chunk);
                    continue;
                }
                var at = raw.IndexOf(" = ", StringComparison.Ordinal);
                if (at < 0) return false;
                var (key, i) = Head(raw[..at]);
                stack.Peek().AddItem(key, i, Unescape(raw[(at + 3)..].TrimEnd('\r')));
            }
            // This stub also turns down a well-formed archive whose root has no Definition chunk;
            // GH_IO's own archive does not ask for any particular chunk.
            if (stack.Count != 1 || root.FindChunk("Definition") == null) return false;
            _root = root;
            return true;
        }
        catch (FormatException) { return false; }
    }

    public byte[] Serialize_Binary()
    {
        var text = new StringBuilder();
        // The result is this stub's indented UTF-8 text, not the binary bytes that GH_IO's archive
        // writes.
        _root.WriteText(text, 0);
        return Encoding.UTF8.GetBytes(text.ToString());
    }

    public bool AppendObject(GH_ISerializable obj, string name) => obj.Write(_root.CreateChunk(name));

    public bool ExtractObject(GH_ISerializable obj, string name)
    {
        var chunk = _root.FindChunk(name);
        return chunk != null && obj.Read(chunk);
    }
}
