// Stand-in for Rhino's file IO (Rhino.FileIO): the document saved to and read from a plain JSON file,
// each plug-in's chunk through its WriteDocument/ReadDocument. Written for Parametric Blocks; not McNeel's code.
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino.FileIO
{
    /// <summary>
    /// Rhino's FileWriteOptions carries settings such as writing only selected objects; this stub
    /// has no members, and Write only hands it on to plug-ins.
    /// </summary>
    public class FileWriteOptions
    {
    }

    public class FileReadOptions
    {
    }

    public class BinaryArchiveWriter
    {
        /// <summary>
        /// Rhino's archive writes binary 3dm chunks; this stub appends each value as a JSON node,
        /// and the reader hands nodes back strictly in the order written, with no chunk or type
        /// check.
        /// </summary>
        internal readonly JsonArray Items = new();
        public void Write3dmChunkVersion(int major, int minor) => Items.Add(new JsonArray(major, minor));
        public void WriteDictionary(ArchivableDictionary dictionary) => Items.Add(dictionary.ToJson());
    }

    public class BinaryArchiveReader
    {
        readonly JsonArray _items;
        int _next;
        internal BinaryArchiveReader(JsonArray items) { _items = items; }

        public void Read3dmChunkVersion(out int major, out int minor)
        {
            var v = _items[_next++]!.AsArray();
            major = (int)v[0]!;
            minor = (int)v[1]!;
        }

        public ArchivableDictionary ReadDictionary() => ArchivableDictionary.FromJson(_items[_next++]!.AsObject());
    }

    /// <summary>The stand-in's document file.</summary>
    internal static class DocumentFile
    {
        static JsonObject Attributes(ObjectAttributes a)
        {
            var strings = new JsonObject();
            var all = a.GetUserStrings();
            foreach (var key in all.AllKeys) strings[key!] = all[key];
            return new JsonObject { ["layer"] = a.LayerIndex, ["name"] = a.Name, ["user"] = a.UserDictionary.ToJson(), ["strings"] = strings };
        }

        static ObjectAttributes Attributes(JsonNode n)
        {
            var a = new ObjectAttributes { LayerIndex = (int)n["layer"]!, Name = (string)n["name"], UserDictionary = ArchivableDictionary.FromJson(n["user"]!.AsObject()) };
            foreach (var kv in n["strings"]!.AsObject()) a.SetUserString(kv.Key, (string)kv.Value);
            return a;
        }

        public static void Write(RhinoDoc doc, string path, FileWriteOptions options)
        {
            var root = new JsonObject
            {
                ["units"] = (int)doc.ModelUnitSystem,
                ["currentLayer"] = doc.Layers.CurrentLayerIndex,
                ["strings"] = new JsonObject(doc.Strings.Values.Select(kv => new KeyValuePair<string, JsonNode>(kv.Key, kv.Value))),
                ["layers"] = new JsonArray(doc.Layers.Select(l => (JsonNode)new JsonObject
                {
                    ["id"] = l.Id.ToString(), ["name"] = l.Name, ["parent"] = l.ParentLayerId.ToString(), ["visible"] = l.IsVisible,
                    ["locked"] = l.IsLocked, ["deleted"] = l.IsDeleted, ["color"] = l.Color.ToArgb(),
                }).ToArray()),
                ["definitions"] = new JsonArray(doc.InstanceDefinitions.Select(d => (JsonNode)new JsonObject
                {
                    ["name"] = d.Name, ["description"] = d.Description, ["deleted"] = d.IsDeleted, ["user"] = d.UserDictionary.ToJson(),
                    ["members"] = new JsonArray(d.GetObjects().Select(m => (JsonNode)new JsonObject { ["geometry"] = m.Geometry.ToJSON(), ["attributes"] = Attributes(m.Attributes) }).ToArray()),
                }).ToArray()),
                ["objects"] = new JsonArray(doc.Objects.All.Where(o => !o.IsDeleted).Select(o =>
                {
                    var n = new JsonObject { ["id"] = o.Id.ToString(), ["hidden"] = o.IsHidden, ["attributes"] = Attributes(o.Attributes) };
                    if (o is InstanceObject i) { n["definition"] = i.DefinitionIndex; n["xform"] = i.InstanceXform.ToString(); }
                    else n["geometry"] = o.Geometry.ToJSON();
                    return (JsonNode)n;
                }).ToArray()),
            };
            var plugins = new JsonObject();
            foreach (var plugIn in PlugIn.Loaded)
            {
                var writer = new BinaryArchiveWriter();
                if (plugIn.CallWriteDocument(doc, writer, options)) plugins[plugIn.Id.ToString()] = writer.Items;
            }
            root["plugins"] = plugins;
            // Rhino saves a binary .3dm file; this stub saves the document as indented JSON text.
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        public static void Read(RhinoDoc doc, string path)
        {
            var root = JsonNode.Parse(File.ReadAllText(path))!;
            doc.ModelUnitSystem = (UnitSystem)(int)root["units"]!;
            foreach (var kv in root["strings"]!.AsObject())
            {
                var at = kv.Key.IndexOf('\\');
                doc.Strings.SetString(kv.Key[..at], kv.Key[(at + 1)..], (string)kv.Value);
            }
            foreach (var n in root["layers"]!.AsArray())
            {
                var layer = new Layer
                {
                    Id = Guid.Parse((string)n!["id"]!), Name = (string)n["name"], ParentLayerId = Guid.Parse((string)n["parent"]!),
                    IsVisible = (bool)n["visible"]!, IsLocked = (bool)n["locked"]!, Color = Color.FromArgb((int)n["color"]!),
                };
                doc.Layers.Add(layer);
                layer.IsDeleted = (bool)n["deleted"]!;
            }
            doc.Layers.SetCurrentLayerIndex((int)root["currentLayer"]!, true);
            foreach (var n in root["definitions"]!.AsArray())
            {
                var members = n!["members"]!.AsArray().Select(m => new RhinoObject(doc, GeometryBase.FromJSON((string)m!["geometry"]!), Attributes(m["attributes"]!))).ToList();
                doc.InstanceDefinitions.Restore((string)n["name"], (string)n["description"], (bool)n["deleted"]!, ArchivableDictionary.FromJson(n["user"]!.AsObject()), members);
            }
            foreach (var n in root["objects"]!.AsArray())
            {
                var attributes = Attributes(n!["attributes"]!);
                RhinoObject obj = n["definition"] is { } index
                    ? new InstanceObject(doc, (int)index, Transform.Parse((string)n["xform"]!), attributes)
                    : new RhinoObject(doc, GeometryBase.FromJSON((string)n["geometry"]!), attributes);
                obj.Id = Guid.Parse((string)n["id"]!);
                obj.IsHidden = (bool)n["hidden"]!;
                doc.Objects.AddObject(obj);
            }
            foreach (var kv in root["plugins"]!.AsObject())
                PlugIn.Loaded.FirstOrDefault(p => p.Id.ToString() == kv.Key)?.CallReadDocument(doc, new BinaryArchiveReader(kv.Value!.AsArray()), new FileReadOptions());
            doc.Modified = false;
        }
    }
}
