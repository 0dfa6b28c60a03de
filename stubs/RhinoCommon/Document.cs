// Stand-in for the Rhino document (RhinoDoc and its object, instance definition, layer and string
// tables) with the events Rhino raises on them. Written for Parametric Blocks; not McNeel's code.
using System.Collections;
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9 }

    public static class RhinoMath
    {
        static double MetersPer(UnitSystem u) => u switch
        {
            UnitSystem.Microns => 1e-6,
            UnitSystem.Millimeters => 0.001,
            UnitSystem.Centimeters => 0.01,
            UnitSystem.Kilometers => 1000,
            UnitSystem.Inches => 0.0254,
            UnitSystem.Feet => 0.3048,
            _ => 1,
        };

        public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPer(from) / MetersPer(to);
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
    }

    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        public DocumentSaveEventArgs(RhinoDoc doc, string fileName) : base(doc) { FileName = fileName; }
        public string FileName { get; }
        /// <summary>
        /// Always false in this stub; Rhino sets it when the save is an export of the selected
        /// objects only.
        /// </summary>
        public bool ExportSelected => false;
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        public DocumentOpenEventArgs(RhinoDoc doc, string fileName) : base(doc) { FileName = fileName; }
        public string FileName { get; }
        /// <summary>
        /// Merge and Reference are always false here; Rhino sets them when the file is being merged
        /// into the open model or attached as a reference.
        /// </summary>
        public bool Merge => false;
        public bool Reference => false;
    }

    public sealed class RhinoDoc
    {
        static uint s_nextSerial = 1;
        static readonly List<RhinoDoc> s_documents = new();

        RhinoDoc()
        {
            RuntimeSerialNumber = s_nextSerial++;
            Objects = new ObjectTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Layers = new LayerTable(this);
            Views = new ViewTable(this);
            Layers.Add(new Layer { Name = "Default" });
            s_documents.Add(this);
        }

        /// <summary>A new empty document, made the active one.</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            // The template name is ignored, so the document always starts empty apart from a
            // Default layer, in millimeters. Rhino builds the new model from the given template
            // file.
            var doc = new RhinoDoc();
            ActiveDoc = doc;
            return doc;
        }

        public static RhinoDoc ActiveDoc { get; set; }
        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) => s_documents.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);

        public uint RuntimeSerialNumber { get; }
        public ObjectTable Objects { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public LayerTable Layers { get; }
        public StringTable Strings { get; } = new();
        public ViewTable Views { get; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public string Path { get; internal set; }
        public bool Modified { get; set; }
        public bool UndoRecordingEnabled { get; set; } = true;

        uint _undoSerial;
        /// <summary>
        /// No undo record is kept; the call only hands out the next serial number, and
        /// EndUndoRecord always succeeds. In Rhino these calls group the changes made between them
        /// into one undoable step.
        /// </summary>
        public uint BeginUndoRecord(string description) => ++_undoSerial;
        public bool EndUndoRecord(uint undoRecordSerialNumber) => true;

        public ObjectAttributes CreateDefaultAttributes() => new() { LayerIndex = Layers.CurrentLayerIndex };

        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;

        internal void OnAdd(RhinoObject obj) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
        internal void OnDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
        internal void OnReplace(RhinoObject obj) => ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(obj));
        internal void OnDefinitionTable(InstanceDefinitionTableEventType type, InstanceDefinition idef)
            => InstanceDefinitionTableEvent?.Invoke(this, new InstanceDefinitionTableEventArgs(this, type, idef));

        /// <summary>Closes the document: CloseDocument is raised and it is no longer found by serial number.</summary>
        public void Dispose()
        {
            CloseDocument?.Invoke(this, new DocumentEventArgs(this));
            s_documents.Remove(this);
            if (ActiveDoc == this) ActiveDoc = null;
        }

        /// <summary>Writes the document to a file in the stand-in's own format.</summary>
        public bool Write3dmFile(string path, Rhino.FileIO.FileWriteOptions options)
        {
            BeginSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this, path));
            Rhino.FileIO.DocumentFile.Write(this, path, options);
            Path = path;
            Modified = false;
            return true;
        }

        /// <summary>Opens a file written by Write3dmFile as a new active document.</summary>
        public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
        {
            // Always false, and each call makes a new document even for a file that is already
            // open. Rhino reports the already-open case through this flag.
            wasAlreadyOpen = false;
            var doc = Create(null);
            doc.Layers.Clear();
            Rhino.FileIO.DocumentFile.Read(doc, filePath);
            doc.Path = filePath;
            EndOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(doc, filePath));
            return doc;
        }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        InstanceReference = 0x1000,
        SubD = 0x40000,
        Extrusion = 0x40000000,
        AnyObject = 0xFFFFFFFF,
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        public RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        public RhinoReplaceObjectEventArgs(RhinoObject obj) { NewRhinoObject = obj; }
        public RhinoObject NewRhinoObject { get; }
    }

    public class ObjectAttributes
    {
        readonly NameValueCollection _strings = new();

        public int LayerIndex { get; set; }
        public string Name { get; set; }
        public ArchivableDictionary UserDictionary { get; internal set; } = new();

        public bool SetUserString(string key, string value) { _strings[key] = value; return true; }
        public string GetUserString(string key) => _strings[key];
        public bool DeleteUserString(string key) { _strings.Remove(key); return true; }
        public NameValueCollection GetUserStrings() => new(_strings);

        public ObjectAttributes Duplicate()
        {
            var copy = new ObjectAttributes { LayerIndex = LayerIndex, Name = Name, UserDictionary = UserDictionary.Clone() };
            copy._strings.Add(_strings);
            return copy;
        }
    }

    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        public Guid Id { get; internal set; } = Guid.NewGuid();
        public RhinoDoc Document { get; }
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public bool IsHidden { get; internal set; }
        /// <summary>
        /// Always false here; Rhino gives true for objects that come from a reference or linked
        /// model.
        /// </summary>
        public bool IsReference => false;
        public bool Visible => !IsHidden && !IsDeleted;
        public bool GripsOn { get; set; }
        internal bool Selected { get; set; }
        public virtual ObjectType ObjectType => Geometry?.ObjectType ?? ObjectType.None;
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, int definitionIndex, Transform xform, ObjectAttributes attributes)
            : base(doc, null, attributes)
        {
            DefinitionIndex = definitionIndex;
            InstanceXform = xform;
        }

        internal int DefinitionIndex { get; set; }
        public Transform InstanceXform { get; internal set; }
        public InstanceDefinition InstanceDefinition => Document.InstanceDefinitions[DefinitionIndex];
        public override ObjectType ObjectType => ObjectType.InstanceReference;
    }

    public class InstanceDefinition
    {
        readonly RhinoDoc _doc;
        internal InstanceDefinition(RhinoDoc doc) { _doc = doc; }

        public int Index { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public ArchivableDictionary UserDictionary { get; internal set; } = new();
        internal List<RhinoObject> Members { get; set; } = new();

        public RhinoObject[] GetObjects() => Members.ToArray();

        /// <summary>The instances in the document that use this definition, hidden ones included.</summary>
        public InstanceObject[] GetReferences(int wheretoLook) => _doc.Objects.All
            .OfType<InstanceObject>().Where(o => !o.IsDeleted && o.DefinitionIndex == Index).ToArray();
    }

    public class Layer
    {
        internal LayerTable Table;

        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; }
        public string Name { get; set; }
        public Guid ParentLayerId { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsDeleted { get; internal set; }
        /// <summary>
        /// Always false here; Rhino gives true for layers that come from a reference model.
        /// </summary>
        public bool IsReference => false;
        public Color Color { get; set; } = Color.Black;

        public string FullPath => Table?.FindId(ParentLayerId) is { } parent ? parent.FullPath + "::" + Name : Name;
    }

    public class ObjectEnumeratorSettings
    {
        public bool HiddenObjects { get; set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public enum InstanceDefinitionTableEventType { Added, Deleted, Modified }

    public class InstanceDefinitionTableEventArgs : EventArgs
    {
        internal InstanceDefinitionTableEventArgs(RhinoDoc doc, InstanceDefinitionTableEventType type, InstanceDefinition idef)
        {
            Document = doc;
            EventType = type;
            NewState = idef;
        }

        public RhinoDoc Document { get; }
        public InstanceDefinitionTableEventType EventType { get; }
        public InstanceDefinition NewState { get; }
    }

    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        internal IEnumerable<RhinoObject> All => _objects;

        /// <summary>Live objects that are not hidden.</summary>
        public IEnumerator<RhinoObject> GetEnumerator() => _objects.Where(o => !o.IsDeleted && !o.IsHidden).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public int Count => _objects.Count(o => !o.IsDeleted);

        public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id && !o.IsDeleted);

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
            => _objects.Where(o => !o.IsDeleted && (settings.HiddenObjects || !o.IsHidden)).ToList();

        /// <summary>
        /// The includeLights and includeGrips arguments are ignored; in Rhino they decide whether
        /// selected lights and grips are returned as well.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
            => _objects.Where(o => !o.IsDeleted && o.Selected).ToList();

        public RhinoObject[] FindByLayer(Layer layer) => _objects.Where(o => !o.IsDeleted && o.Attributes.LayerIndex == layer.Index).ToArray();

        int _lastSerial = -1;

        /// <summary>The objects the last command that added any added.</summary>
        internal List<RhinoObject> LastAdded { get; } = new();

        internal Guid AddObject(RhinoObject obj)
        {
            if (_lastSerial != Rhino.Commands.Command.RunSerial) { LastAdded.Clear(); _lastSerial = Rhino.Commands.Command.RunSerial; }
            LastAdded.Add(obj);
            _objects.Add(obj);
            _doc.Modified = true;
            _doc.OnAdd(obj);
            return obj.Id;
        }

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
            => geometry == null ? Guid.Empty : AddObject(new RhinoObject(_doc, geometry.Duplicate(), attributes?.Duplicate() ?? _doc.CreateDefaultAttributes()));

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
        {
            if (instanceDefinitionIndex < 0 || instanceDefinitionIndex >= _doc.InstanceDefinitions.Count
                || _doc.InstanceDefinitions[instanceDefinitionIndex].IsDeleted) return Guid.Empty;
            return AddObject(new InstanceObject(_doc, instanceDefinitionIndex, instanceXform, attributes?.Duplicate() ?? _doc.CreateDefaultAttributes()));
        }

        public bool ReplaceInstanceObject(Guid objectId, int instanceDefinitionIndex)
        {
            if (FindId(objectId) is not InstanceObject obj || instanceDefinitionIndex < 0
                || instanceDefinitionIndex >= _doc.InstanceDefinitions.Count) return false;
            obj.DefinitionIndex = instanceDefinitionIndex;
            _doc.OnReplace(obj);
            return true;
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null) return false;
            obj.Attributes = newAttributes.Duplicate();
            _doc.OnReplace(obj);
            return true;
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            var obj = FindId(objectId);
            if (obj == null) return false;
            obj.IsDeleted = true;
            obj.Selected = false;
            _doc.OnDelete(obj);
            return true;
        }

        public bool Show(Guid objectId, bool ignoreLayerMode) => SetHidden(objectId, false);
        public bool Hide(Guid objectId, bool ignoreLayerMode) => SetHidden(objectId, true);

        bool SetHidden(Guid objectId, bool hidden)
        {
            var obj = FindId(objectId);
            if (obj == null) return false;
            obj.IsHidden = hidden;
            if (hidden) obj.Selected = false;
            return true;
        }

        public bool Select(Guid objectId)
        {
            var obj = FindId(objectId);
            if (obj == null || obj.IsHidden || _doc.Layers[obj.Attributes.LayerIndex] is { IsLocked: true }) return false;
            obj.Selected = true;
            return true;
        }

        public int Select(IEnumerable<Guid> objectIds) => objectIds.Count(Select);

        public int UnselectAll()
        {
            var n = 0;
            foreach (var o in _objects.Where(o => o.Selected)) { o.Selected = false; n++; }
            return n;
        }
    }

    public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly RhinoDoc _doc;
        readonly List<InstanceDefinition> _definitions = new();
        internal InstanceDefinitionTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _definitions.Count;
        public int ActiveCount => _definitions.Count(d => !d.IsDeleted);
        public InstanceDefinition this[int index] => _definitions[index];
        public IEnumerator<InstanceDefinition> GetEnumerator() => _definitions.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public InstanceDefinition Find(string instanceDefinitionName)
            => _definitions.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

        static List<RhinoObject> Members(RhinoDoc doc, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var attrs = attributes?.ToList() ?? new List<ObjectAttributes>();
            return geometry.Select((g, i) => new RhinoObject(doc, g.Duplicate(), i < attrs.Count ? attrs[i].Duplicate() : new ObjectAttributes())).ToList();
        }

        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            // The basePoint argument is ignored and the geometry is stored where it is. Rhino
            // places a definition's geometry relative to its base point.
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null) return -1;
            var idef = new InstanceDefinition(_doc) { Index = _definitions.Count, Name = name, Description = description, Members = Members(_doc, geometry, attributes) };
            _definitions.Add(idef);
            _doc.OnDefinitionTable(InstanceDefinitionTableEventType.Added, idef);
            return idef.Index;
        }

        public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
        {
            if (idefIndex < 0 || idefIndex >= _definitions.Count || _definitions[idefIndex].IsDeleted) return false;
            _definitions[idefIndex].Members = Members(_doc, newGeometry, newAttributes);
            _doc.OnDefinitionTable(InstanceDefinitionTableEventType.Modified, _definitions[idefIndex]);
            return true;
        }

        /// <summary>Refused while an instance still uses the definition.</summary>
        public bool Delete(int idefIndex, bool quiet, bool allowNested)
        {
            if (idefIndex < 0 || idefIndex >= _definitions.Count) return false;
            var idef = _definitions[idefIndex];
            if (idef.IsDeleted || idef.GetReferences(1).Length > 0) return false;
            idef.IsDeleted = true;
            _doc.OnDefinitionTable(InstanceDefinitionTableEventType.Deleted, idef);
            return true;
        }

        internal InstanceDefinition Restore(string name, string description, bool deleted, ArchivableDictionary user, List<RhinoObject> members)
        {
            var idef = new InstanceDefinition(_doc) { Index = _definitions.Count, Name = name, Description = description, IsDeleted = deleted, UserDictionary = user, Members = members };
            _definitions.Add(idef);
            return idef;
        }
    }

    public sealed class LayerTable : IEnumerable<Layer>
    {
        readonly RhinoDoc _doc;
        readonly List<Layer> _layers = new();
        internal LayerTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _layers.Count;
        public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;
        public IEnumerator<Layer> GetEnumerator() => _layers.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public int CurrentLayerIndex { get; private set; }
        public Layer CurrentLayer => this[CurrentLayerIndex];

        internal void Clear() => _layers.Clear();

        public Layer FindId(Guid id) => _layers.FirstOrDefault(l => l.Id == id && !l.IsDeleted);

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
            => _layers.FirstOrDefault(l => !l.IsDeleted && l.FullPath == layerPath)?.Index ?? notFoundReturnValue;

        public int Add(Layer layer)
        {
            if (string.IsNullOrWhiteSpace(layer.Name)) return -1;
            layer.Index = _layers.Count;
            layer.Table = this;
            _layers.Add(layer);
            return layer.Index;
        }

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (this[layerIndex] is not { IsDeleted: false }) return false;
            CurrentLayerIndex = layerIndex;
            return true;
        }

        /// <summary>Refused for the current layer and for a layer that holds objects.</summary>
        public bool Delete(int layerIndex, bool quiet)
        {
            var layer = this[layerIndex];
            if (layer == null || layer.IsDeleted || layerIndex == CurrentLayerIndex || _doc.Objects.FindByLayer(layer).Length > 0) return false;
            layer.IsDeleted = true;
            return true;
        }
    }

    public sealed class StringTable
    {
        readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
        internal Dictionary<string, string> Values => _values;

        public string SetString(string section, string entry, string value)
        {
            _values.TryGetValue(section + "\\" + entry, out var old);
            _values[section + "\\" + entry] = value;
            return old;
        }

        public string GetValue(string section, string entry) => _values.TryGetValue(section + "\\" + entry, out var v) ? v : null;
        public void Delete(string section, string entry) => _values.Remove(section + "\\" + entry);
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        /// <summary>
        /// Always false here; Rhino reports whether its interface is running in dark mode.
        /// </summary>
        public static bool RunningInDarkMode => false;
    }
}
