// Stand-in for the Grasshopper kernel: documents with objects, groups, wires and a solution, the
// parameters and special objects Parametric Blocks reads, one component (Scale), the component server
// and what opening a file in the editor needs. Nothing is drawn. Written for Parametric Blocks; not McNeel's code.
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper
{
    using Grasshopper.Kernel;

    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new();
        public static GH_DocumentServer DocumentServer { get; } = new();
        public static GH_Canvas ActiveCanvas { get; private set; }

        /// <summary>
        /// This call only creates a canvas the first time, leaves its Document unset and opens no
        /// window, while in Grasshopper it shows the editor.
        /// </summary>
        public static void ShowDocumentEditor() => ActiveCanvas ??= new GH_Canvas();
    }
}

namespace Grasshopper.GUI.Base
{
    public enum GH_SliderAccuracy { Float, Integer, Even, Odd }

    public class GH_SliderBase
    {
        public GH_SliderAccuracy Type { get; set; }
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 1;
        public int DecimalPlaces { get; set; }
        public decimal Value { get; set; }
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_RuntimeMessageLevel { Remark, Warning, Error }
    public enum GH_SolutionMode { Default, Silent, CommandLine }

    public class GH_Canvas
    {
        public GH_Document Document { get; set; }
    }

    public class GH_DocumentServer
    {
        readonly List<GH_Document> _documents = new();
        public void AddDocument(GH_Document document) => _documents.Add(document);
    }

    /// <summary>Reads a .gh file into a document.</summary>
    public class GH_DocumentIO
    {
        public GH_Document Document { get; private set; }

        /// <summary>
        /// Every file is read as a binary archive with the definition in a Definition chunk, so an
        /// XML .ghx file fails here, although Grasshopper's GH_DocumentIO opens both formats.
        /// </summary>
        public bool Open(string fileName)
        {
            if (!File.Exists(fileName)) return false;
            var archive = new GH_Archive();
            var doc = new GH_Document();
            if (!archive.Deserialize_Binary(File.ReadAllBytes(fileName)) || !archive.ExtractObject(doc, "Definition")) return false;
            doc.FilePath = fileName;
            Document = doc;
            return true;
        }
    }

    public interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        IGH_DocumentObject CreateInstance();
    }

    public class GH_ComponentServer
    {
        sealed class Proxy : IGH_ObjectProxy
        {
            public Guid Guid { get; init; }
            public Func<IGH_DocumentObject> Create { get; init; }
            public IGH_DocumentObject CreateInstance() => Create();
        }

        readonly List<Proxy> _proxies = new();

        /// <summary>
        /// The server knows only the object types in this array and creates one of each to read its
        /// ComponentGuid. EmitObject gives null for any other id, where Grasshopper's server lists
        /// every loaded component.
        /// </summary>
        public GH_ComponentServer()
        {
            foreach (var create in new Func<IGH_DocumentObject>[]
            {
                () => new GH_Group(), () => new GH_Panel(), () => new GH_NumberSlider(), () => new GH_ValueList(), () => new GH_BooleanToggle(),
                () => new Param_Number(), () => new Param_Integer(), () => new Param_Boolean(), () => new Param_String(),
                () => new Param_Point(), () => new Param_Curve(), () => new Param_Surface(), () => new Param_Brep(), () => new Param_Mesh(),
                () => new Param_Plane(), () => new Param_Geometry(), () => new Components.ScaleComponent(),
            })
                _proxies.Add(new Proxy { Guid = create().ComponentGuid, Create = create });
        }

        public IGH_ObjectProxy EmitObjectProxy(Guid id) => _proxies.FirstOrDefault(p => p.Guid == id);
        public IGH_DocumentObject EmitObject(Guid id) => EmitObjectProxy(id)?.CreateInstance();
    }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes GetTopLevel { get; }
    }

    public class GH_Attributes : IGH_Attributes
    {
        readonly IGH_Attributes _parent;
        public GH_Attributes(IGH_DocumentObject owner, IGH_Attributes parent = null) { DocObject = owner; _parent = parent; }
        public PointF Pivot { get; set; }
        public RectangleF Bounds { get; set; }
        public IGH_DocumentObject DocObject { get; }
        public IGH_Attributes GetTopLevel => _parent?.GetTopLevel ?? this;
    }

    public interface IGH_DocumentObject
    {
        Guid ComponentGuid { get; }
        Guid InstanceGuid { get; set; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        GH_Document OnPingDocument();
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ExpireSolution(bool recompute);
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        Type Type { get; }
        string TypeName { get; }
        GH_ParamAccess Access { get; set; }
        IList<IGH_Param> Sources { get; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
        IGH_Structure VolatileData { get; }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new();
        public List<IGH_Param> Output { get; } = new();
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickName, string description)
        {
            Name = name;
            NickName = nickName;
            Description = description;
        }

        public abstract Guid ComponentGuid { get; }
        public Guid InstanceGuid { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public IGH_Attributes Attributes { get; set; }
        internal GH_Document Document { get; set; }
        /// <summary>
        /// Document is set only by GH_Document.AddObject, so a component's own input and output
        /// parameters return null here, where Grasshopper finds the owning component's document.
        /// </summary>
        public GH_Document OnPingDocument() => Document;
        public virtual void CreateAttributes() => Attributes = new GH_Attributes(this);

        /// <summary>The object's own state; Name, NickName, Description, InstanceGuid and attributes are written for every object.</summary>
        public virtual void Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            writer.SetString("Description", Description);
            if (Attributes == null) return;
            var a = writer.CreateChunk("Attributes");
            a.SetString("Bounds", string.Join(";", new[] { Attributes.Bounds.X, Attributes.Bounds.Y, Attributes.Bounds.Width, Attributes.Bounds.Height }.Select(v => v.ToString(CultureInfo.InvariantCulture))));
            a.SetString("Pivot", Attributes.Pivot.X.ToString(CultureInfo.InvariantCulture) + ";" + Attributes.Pivot.Y.ToString(CultureInfo.InvariantCulture));
        }

        public virtual void Read(GH_IReader reader)
        {
            InstanceGuid = reader.GetGuid("InstanceGuid");
            if (reader.ItemExists("Name")) Name = reader.GetString("Name");
            if (reader.ItemExists("NickName")) NickName = reader.GetString("NickName");
            if (reader.ItemExists("Description")) Description = reader.GetString("Description");
            CreateAttributes();
            if (reader.FindChunk("Attributes") is { } a)
            {
                float[] F(string name) => a.ItemExists(name) ? a.GetString(name).Split(';').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray() : new float[4];
                var b = F("Bounds");
                var p = F("Pivot");
                Attributes.Bounds = new RectangleF(b[0], b[1], b[2], b[3]);
                Attributes.Pivot = new PointF(p[0], p[1]);
            }
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new();
        protected GH_ActiveObject(string name, string nickName, string description) : base(name, nickName, description) { }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) => _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => _messages.Add((level, text));
        public void ClearRuntimeMessages() => _messages.Clear();
        /// <summary>Every solution recomputes all objects, so nothing is kept.</summary>
        public void ExpireSolution(bool recompute) { }

        /// <summary>Computes this object's output once per solution.</summary>
        internal abstract void Solve(Func<IGH_Param, IGH_Structure> collect);
        internal virtual void ClearData() => ClearRuntimeMessages();
    }

    internal interface IOwnedParam
    {
        IGH_Component Owner { set; }
        List<object> Computed { set; }
        void ResolveSources(GH_Document doc);
    }

    /// <summary>A parameter holding goo of type T: its sources' data, else its own.</summary>
    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IOwnedParam where T : class, IGH_Goo
    {
        readonly List<IGH_Param> _sources = new();
        internal readonly List<Guid> SourceIds = new();
        readonly GH_Structure<T> _volatile = new();

        protected GH_Param(string name, string nickName, string description) : base(name, nickName, description) { }

        public virtual Type Type => typeof(T);
        public abstract string TypeName { get; }
        public GH_ParamAccess Access { get; set; } = GH_ParamAccess.item;
        public IList<IGH_Param> Sources => _sources;
        public int SourceCount => _sources.Count;
        public IGH_Structure VolatileData => _volatile;
        public IGH_Component Owner { get; set; }

        /// <summary>What the owning component computed for this output.</summary>
        public List<object> Computed { get; set; }

        public void AddSource(IGH_Param source) { _sources.Add(source); SourceIds.Add(source.InstanceGuid); }

        public void ResolveSources(GH_Document doc)
        {
            _sources.Clear();
            foreach (var id in SourceIds)
                if (doc.FindObject(id, false) is IGH_Param p) _sources.Add(p);
        }

        protected virtual T Cast(object data)
        {
            if (data is T t) return (T)t.Duplicate();
            var goo = (T)Activator.CreateInstance(typeof(T));
            return goo.CastFrom(data) ? goo : null;
        }

        /// <summary>The data the parameter has of its own (persistent data, a slider's value, …).</summary>
        protected virtual IEnumerable<object> OwnData() => (IEnumerable<object>)Computed ?? Enumerable.Empty<object>();

        internal override void ClearData() { base.ClearData(); _volatile.Clear(); Computed = null; }

        internal override void Solve(Func<IGH_Param, IGH_Structure> collect)
        {
            // Sources' data is flattened into one list whatever its branch paths, and the
            // parameter's own data is used only when it has no sources. Grasshopper keeps each
            // item's tree path.
            var data = _sources.Count > 0 ? _sources.SelectMany(s => collect(s).AllData(true)) : OwnData();
            foreach (var item in data)
            {
                var goo = Cast(item);
                if (goo == null) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Data conversion failed from " + ((item as IGH_Goo)?.TypeName ?? item?.GetType().Name) + " to " + TypeName);
                else _volatile.Append(goo);
            }
        }

        public override void Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("Access", (int)Access);
            writer.SetInt32("SourceCount", _sources.Count);
            for (var i = 0; i < _sources.Count; i++) writer.SetGuid("Source", i, _sources[i].InstanceGuid);
        }

        public override void Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("Access")) Access = (GH_ParamAccess)reader.GetInt32("Access");
            SourceIds.Clear();
            for (var i = 0; reader.ItemExists("SourceCount") && i < reader.GetInt32("SourceCount"); i++) SourceIds.Add(reader.GetGuid("Source", i));
        }

        public override void CreateAttributes() => Attributes = new GH_Attributes(this, Owner?.Attributes);
    }

    /// <summary>A parameter with internalised (persistent) data.</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        protected GH_PersistentParam(string name, string nickName, string description) : base(name, nickName, description) { }

        public GH_Structure<T> PersistentData { get; } = new();

        /// <summary>Replaces the persistent data; values that don't convert are left out.</summary>
        public void SetPersistentData(params object[] values)
        {
            PersistentData.Clear();
            foreach (var v in values)
                if (Cast(v) is { } goo) PersistentData.Append(goo);
        }

        protected override IEnumerable<object> OwnData() => (IEnumerable<object>)Computed ?? PersistentData.AllData(true).Cast<object>();

        public override void Write(GH_IWriter writer)
        {
            base.Write(writer);
            var data = writer.CreateChunk("PersistentData");
            var items = PersistentData.AllData(true).ToList();
            data.SetInt32("Count", items.Count);
            for (var i = 0; i < items.Count; i++) data.SetString("Item", i, items[i].Write());
        }

        public override void Read(GH_IReader reader)
        {
            base.Read(reader);
            var data = reader.FindChunk("PersistentData");
            var items = new List<object>();
            for (var i = 0; data != null && i < data.GetInt32("Count"); i++) items.Add(data.GetString("Item", i));
            SetPersistentData(items.ToArray());
        }
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component
    {
        protected GH_Component(string name, string nickName, string description) : base(name, nickName, description) { }

        public GH_ComponentParamServer Params { get; } = new();

        protected void AddParam(List<IGH_Param> list, IGH_Param param)
        {
            ((IOwnedParam)param).Owner = this;
            list.Add(param);
        }

        public override void CreateAttributes()
        {
            base.CreateAttributes();
            foreach (var p in Params.Input.Concat(Params.Output)) p.CreateAttributes();
        }

        protected abstract void SolveInstance(List<IGH_Goo>[] inputs, Action<int, IGH_Goo> output);

        internal override void ClearData()
        {
            base.ClearData();
            foreach (GH_ActiveObject p in Params.Input.Concat(Params.Output)) p.ClearData();
        }

        /// <summary>
        /// SolveInstance runs once with each input's whole flattened data, and each input's Access
        /// is ignored. Grasshopper instead calls SolveInstance once per iteration, handing out an
        /// item, a list or a tree according to each input's access.
        /// </summary>
        internal override void Solve(Func<IGH_Param, IGH_Structure> collect)
        {
            var inputs = Params.Input.Select(p => collect(p).AllData(true).ToList()).ToArray();
            var outputs = Params.Output.Select(p => new List<object>()).ToArray();
            SolveInstance(inputs, (i, goo) => outputs[i].Add(goo));
            for (var i = 0; i < outputs.Length; i++)
            {
                ((IOwnedParam)Params.Output[i]).Computed = outputs[i];
                ((GH_ActiveObject)Params.Output[i]).Solve(collect);
            }
        }

        public override void Write(GH_IWriter writer)
        {
            base.Write(writer);
            for (var i = 0; i < Params.Input.Count; i++) ((GH_DocumentObject)Params.Input[i]).Write(writer.CreateChunk("param_input", i));
            for (var i = 0; i < Params.Output.Count; i++) ((GH_DocumentObject)Params.Output[i]).Write(writer.CreateChunk("param_output", i));
        }

        public override void Read(GH_IReader reader)
        {
            base.Read(reader);
            for (var i = 0; i < Params.Input.Count; i++) if (reader.FindChunk("param_input", i) is { } c) ((GH_DocumentObject)Params.Input[i]).Read(c);
            for (var i = 0; i < Params.Output.Count; i++) if (reader.FindChunk("param_output", i) is { } c) ((GH_DocumentObject)Params.Output[i]).Read(c);
        }
    }

    public class GH_Document : GH_ISerializable, IDisposable
    {
        readonly List<IGH_DocumentObject> _objects = new();
        readonly List<(Guid Id, string Name, string Version, string Author)> _libraries = new();

        public IList<IGH_DocumentObject> Objects => _objects;
        public bool Enabled { get; set; } = true;
        public string FilePath { get; set; }

        public bool AddObject(IGH_DocumentObject obj, bool update, int index = -1)
        {
            if (obj is GH_DocumentObject o) o.Document = this;
            if (obj.Attributes == null) obj.CreateAttributes();
            _objects.Insert(index < 0 || index > _objects.Count ? _objects.Count : index, obj);
            return true;
        }

        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var o in _objects)
            {
                if (o.InstanceGuid == id) return o;
                if (!topLevelOnly && o is IGH_Component c && c.Params.Input.Concat(c.Params.Output).FirstOrDefault(p => p.InstanceGuid == id) is { } p) return p;
            }
            return null;
        }

        public List<IGH_ActiveObject> ActiveObjects() => _objects.OfType<IGH_ActiveObject>().ToList();

        /// <summary>Each active object is computed once, after what feeds it.</summary>
        public void NewSolution(bool expireAllObjects, GH_SolutionMode mode = GH_SolutionMode.Default)
        {
            if (!Enabled) return;
            // Every call clears and recomputes every active object, whatever expireAllObjects and
            // mode say, while Grasshopper recomputes only the objects that were expired.
            var active = _objects.OfType<GH_ActiveObject>().ToList();
            foreach (var o in active) o.ClearData();
            var done = new HashSet<GH_ActiveObject>();
            var busy = new HashSet<GH_ActiveObject>();
            IGH_Structure Collect(IGH_Param p)
            {
                var top = (p.Attributes?.GetTopLevel?.DocObject ?? p) as GH_ActiveObject;
                Run(top);
                return p.VolatileData;
            }
            void Run(GH_ActiveObject o)
            {
                if (o == null || done.Contains(o) || !busy.Add(o)) return;
                if (o is IGH_Component component)
                    foreach (GH_ActiveObject input in component.Params.Input) input.Solve(Collect);
                o.Solve(Collect);
                done.Add(o);
            }
            foreach (var o in active) Run(o);
        }

        public bool Write(GH_IWriter writer)
        {
            var objects = writer.CreateChunk("DefinitionObjects");
            objects.SetInt32("ObjectCount", _objects.Count);
            for (var i = 0; i < _objects.Count; i++)
            {
                var chunk = objects.CreateChunk("Object", i);
                chunk.SetGuid("GUID", _objects[i].ComponentGuid);
                chunk.SetString("Name", _objects[i].Name);
                ((GH_DocumentObject)_objects[i]).Write(chunk.CreateChunk("Container"));
            }
            if (_libraries.Count == 0) return true;
            var libraries = writer.CreateChunk("GHALibraries");
            libraries.SetInt32("Count", _libraries.Count);
            for (var i = 0; i < _libraries.Count; i++)
            {
                var l = libraries.CreateChunk("Library", i);
                l.SetGuid("Id", _libraries[i].Id);
                l.SetString("Name", _libraries[i].Name);
                l.SetString("Version", _libraries[i].Version);
                l.SetString("Author", _libraries[i].Author);
            }
            return true;
        }

        /// <summary>Objects of a type the component server doesn't know are skipped.</summary>
        public bool Read(GH_IReader reader)
        {
            _objects.Clear();
            _libraries.Clear();
            var objects = reader.FindChunk("DefinitionObjects");
            for (var i = 0; objects != null && i < objects.GetInt32("ObjectCount"); i++)
            {
                var chunk = objects.FindChunk("Object", i);
                if (chunk == null || Instances.ComponentServer.EmitObject(chunk.GetGuid("GUID")) is not GH_DocumentObject obj) continue;
                obj.Read(chunk.FindChunk("Container") ?? throw new FormatException("object " + i + " has no Container"));
                AddObject(obj, false);
            }
            foreach (var o in _objects)
            {
                if (o is IGH_Component c)
                    foreach (IOwnedParam p in c.Params.Input) p.ResolveSources(this);
                else if (o is IOwnedParam p) p.ResolveSources(this);
            }
            var libraries = reader.FindChunk("GHALibraries");
            for (var i = 0; libraries != null && i < libraries.GetInt32("Count"); i++)
                if (libraries.FindChunk("Library", i) is { } l)
                    _libraries.Add((l.GetGuid("Id"), l.GetString("Name"), l.GetString("Version"), l.GetString("Author")));
            return true;
        }

        public void Dispose() => _objects.Clear();
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers") { }
        public override Guid ComponentGuid => new("a1f0c0de-0001-4000-8000-000000000001");
        public override string TypeName => "Number";
    }

    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers") { }
        public override Guid ComponentGuid => new("a1f0c0de-0001-4000-8000-000000000002");
        public override string TypeName => "Integer";
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Contains a collection of boolean values") { }
        public override Guid ComponentGuid => new("a1f0c0de-0001-4000-8000-000000000003");
        public override string TypeName => "Boolean";
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Contains a collection of text fragments") { }
        public override Guid ComponentGuid => new("a1f0c0de-0001-4000-8000-000000000004");
        public override string TypeName => "Text";
    }

    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Contains a collection of points") { }
        public override Guid ComponentGuid => new("a1f0c0de-0001-4000-8000-000000000005");
        public override string TypeName => "Point";
    }

    public class Param_Curve : GH_PersistentParam<GH_Curve>
    {
        public Param_Curve() : base("Curve", "Crv", "Contains a collection of curves") { }
        public override Guid ComponentGuid => new("a1f0c0de-0001-4000-8000-000000000006");
        public override string TypeName => "Curve";
    }

    public class Param_Surface : GH_PersistentParam<GH_Surface>
    {
        public Param_Surface() : base("Surface", "Srf", "Contains a collection of surfaces") { }
        public override Guid ComponentGuid => new("a1f0c0de-0001-4000-8000-000000000007");
        public override string TypeName => "Surface";
    }

    public class Param_Brep : GH_PersistentParam<GH_Brep>
    {
        public Param_Brep() : base("Brep", "Brep", "Contains a collection of Breps") { }
        public override Guid ComponentGuid => new("a1f0c0de-0001-4000-8000-000000000008");
        public override string TypeName => "Brep";
    }

    public class Param_Mesh : GH_PersistentParam<GH_Mesh>
    {
        public Param_Mesh() : base("Mesh", "Mesh", "Contains a collection of meshes") { }
        public override Guid ComponentGuid => new("a1f0c0de-0001-4000-8000-000000000009");
        public override string TypeName => "Mesh";
    }

    public class Param_Plane : GH_PersistentParam<GH_Plane>
    {
        public Param_Plane() : base("Plane", "Pln", "Contains a collection of planes") { }
        public override Guid ComponentGuid => new("a1f0c0de-0001-4000-8000-00000000000a");
        public override string TypeName => "Plane";
    }

    /// <summary>Any geometry; also what a component's geometry input and output hold.</summary>
    public class Param_Geometry : GH_PersistentParam<IGH_GeometricGoo>
    {
        public Param_Geometry() : base("Geometry", "Geo", "Contains a collection of generic geometry") { }
        public override Guid ComponentGuid => new("a1f0c0de-0001-4000-8000-00000000000b");
        public override string TypeName => "Geometry";
        protected override IGH_GeometricGoo Cast(object data) => GH_Convert.ToGeometricGoo(data);
    }
}

namespace Grasshopper.Kernel.Components
{
    /// <summary>Scale: G geometry scaled by factor F about the world origin.</summary>
    public class ScaleComponent : GH_Component
    {
        /// <summary>
        /// This stub has only the G and F inputs and one G output, so scaling is always about the
        /// world origin. Grasshopper's Scale also has a centre input C and a transform output X.
        /// </summary>
        public ScaleComponent() : base("Scale", "Scale", "Scale an object uniformly in all directions")
        {
            AddParam(Params.Input, new Param_Geometry { Name = "Geometry", NickName = "G", Access = GH_ParamAccess.item });
            AddParam(Params.Input, new Param_Number { Name = "Factor", NickName = "F", Access = GH_ParamAccess.item });
            AddParam(Params.Output, new Param_Geometry { Name = "Geometry", NickName = "G" });
        }

        public override Guid ComponentGuid => new("a1f0c0de-0002-4000-8000-000000000001");

        protected override void SolveInstance(List<IGH_Goo>[] inputs, Action<int, IGH_Goo> output)
        {
            var factors = inputs[1].OfType<GH_Number>().Select(n => n.Value).ToList();
            if (factors.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input parameter F failed to collect data"); return; }
            var geometry = inputs[0].OfType<IGH_GeometricGoo>().ToList();
            // Output follows the geometry count only. G = [box] with F = [2, 3] gives one box
            // scaled by 2, where Grasshopper's longest-list matching gives two results, scaled by
            // 2 and by 3, and empty G gives no output.
            for (var i = 0; i < geometry.Count; i++)
            {
                var f = factors[Math.Min(i, factors.Count - 1)];
                if (f == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Scale factor is zero"); continue; }
                output(0, geometry[i].Transform(Transform.Scale(Point3d.Origin, f)));
            }
        }
    }
}
