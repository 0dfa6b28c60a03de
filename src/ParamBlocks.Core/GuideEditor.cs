using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ParamBlocks.Core;

/// <summary>
/// The session that edits the guide geometry of a placed parametric block. Each guide of the active
/// input is a temporary object on the edit layer. Switching guides copies the geometry being left into
/// the data store and clones the next. Commit collects the edit layer as that input's guides and updates the instance.
/// </summary>
public sealed class GuideEditor {
    public const string SessionKey = "pb.edit.session";
    public const string GuideKey = "pb.edit.guide";
    public const string HiddenKey = "pb.edit.hidden";
    const string StateSection = "ParamBlocks";
    const string StateEntry = "EditSession";

    readonly PBEngine _engine;
    Guid _previousLayer;
    readonly Dictionary<string, GeometryBase[]> _guides = new(StringComparer.Ordinal);
    readonly List<Guid> _lockedLayers = new();
    /// <summary>Objects moved onto the edit layer, with the layer they came from.</summary>
    readonly Dictionary<Guid, int> _adopted = new();

    GuideEditor(PBEngine engine) { _engine = engine; }

    public Guid SessionId { get; private set; }
    public Guid InstanceId { get; private set; }
    public DefinitionRecord? Definition { get; private set; }
    public InstanceRecord? Record { get; private set; }
    public IReadOnlyList<InputDefinition> Inputs { get; private set; }
    public InputDefinition? Active { get; private set; }
    /// <summary>Objects found on the edit layer in the last collection that the active guide does not take.</summary>
    public int Ignored { get; private set; }
    /// <summary>Definition-local to document units — what instance data stores. Never changes while a session is open.</summary>
    public Transform LocalToWorld { get; private set; }
    /// <summary>The placement of the instance when the session opened.</summary>
    public Transform InstanceXform { get; private set; }
    public int EditLayerIndex { get; private set; }

    RhinoDoc Doc => _engine.Doc;
    public bool OriginalVisible { get; private set; }

    /// <summary>Hide the instance being edited (expected initial state) and draw the active guide at its current value.</summary>
    public static GuideEditor? Start(PBEngine engine, Guid instanceId, string? input, out string? error,
        bool showOriginal = false) {
        if (engine.Doc.Objects.FindId(instanceId) is not InstanceObject instance
            || PBEngine.ReadInstance(instance, out error) is not InstanceRecord record) { error = "not a parametric block"; return null; }
        if (instance.IsReference) { error = "reference object (worksession or linked file)"; return null; }
        if (engine.ResolveDefinition(record) is not DefinitionRecord definition) {
            error = "its Parametric Block Definition is not in this document"; return null;
        }
        var guided = engine.SignatureOf(definition).GeometryInputs.ToList();
        if (guided.Count == 0) { error = $"{definition.Name} has no geometry parameters; use the Properties panel"; return null; }
        var active = input is null ? guided[0] : guided.FirstOrDefault(i => i.NickName == input);
        if (active is null) { error = $"{definition.Name} has no geometry parameter '{input}'"; return null; }

        // The unit scale is applied first, then the placement. With a scale of 0.001 and the
        // instance moved to (5,0,0), local (1000,0,0) lands at (6,0,0).
        var session = new GuideEditor(engine) {
            SessionId = Guid.NewGuid(), InstanceId = instanceId, Definition = definition, Record = record,
            Inputs = guided, Active = active,
            LocalToWorld = instance.InstanceXform * Transform.Scale(Point3d.Origin, DefinitionUnits.ToDocument(definition.Units, engine.Doc)),
            InstanceXform = instance.InstanceXform,
            OriginalVisible = true,
        };
        // Every geometry input gets an entry, empty when the instance stores none, so the _guides
        // lookups in CreateTempObjects and CountOf never miss.
        foreach (var i in guided)
            session._guides[i.NickName] = record.Guides.TryGetValue(i.NickName, out var g) ? g : [];

        // SaveState runs after LockOtherLayers so the saved state lists every layer this session
        // locked.
        using (new UndoSuspension(engine.Doc)) {
            session.EditLayerIndex = session.EnsureEditLayer();
            session.LockOtherLayers();
            session.SaveState();
        }
        // Created after the edit layer exists, since every temporary object is placed on
        // EditLayerIndex.
        session.CreateTempObjects();
        if (!showOriginal) session.SetOriginalVisible(false);
        error = null;
        return session;
    }

    public void SwitchTo(string input) {
        var next = Inputs.FirstOrDefault(i => i.NickName == input) ?? throw new ArgumentException($"no geometry parameter {input}");
        if (ReferenceEquals(next, Active)) return;
        // The guide being left is read from the edit layer before its objects are deleted; in the
        // other order its edits would be lost.
        _guides[Active!.NickName] = CollectActive();
        DeleteTempObjects();
        Active = next;
        CreateTempObjects();
    }

    /// <summary>Clone stored guide geometry to document space, tagged and on the edit layer.</summary>
    void CreateTempObjects() {
        using var _ = new UndoSuspension(Doc);
        foreach (var source in _guides[Active!.NickName]) {
            var worldCopy = source.Duplicate();
            worldCopy.Transform(LocalToWorld);
            var attributes = new ObjectAttributes { LayerIndex = EditLayerIndex, Name = $"{Definition!.Name} · {Active.NickName}" };
            attributes.SetUserString(SessionKey, SessionId.ToString());
            attributes.SetUserString(GuideKey, Active.NickName);
            var id = Doc.Objects.Add(worldCopy, attributes);
            if (Doc.Objects.FindId(id) is { } obj) obj.GripsOn = true;
        }
    }

    void DeleteTempObjects() {
        using var _ = new UndoSuspension(Doc);
        // Objects are found both by layer and by session tag, so a temporary object moved off the
        // edit layer is still removed. The list is materialized before the table is changed.
        foreach (var obj in EditLayerObjects().Concat(Tagged(Doc, SessionId)).Distinct().ToList()) {
            // An adopted object is the user's: it goes back to its own layer.
            if (!_adopted.TryGetValue(obj.Id, out var layer)) { Doc.Objects.Delete(obj.Id, quiet: true); continue; }
            var attributes = obj.Attributes.Duplicate();
            attributes.LayerIndex = layer;
            Doc.Objects.ModifyAttributes(obj.Id, attributes, quiet: true);
        }
    }

    /// <summary>Live objects on the edit layer.</summary>
    public List<RhinoObject> EditLayerObjects() =>
        Doc.Objects.Where(o => !o.IsDeleted && o.Attributes.LayerIndex == EditLayerIndex).ToList();

    /// <summary>Move an existing object onto the edit layer when the active guide accepts its geometry.</summary>
    public bool Adopt(Guid objectId) {
        var obj = Doc.Objects.FindId(objectId);
        // Refuses the instance being edited and anything already on the edit layer.
        if (obj is null || obj.IsDeleted || obj.Id == InstanceId || obj.Attributes.LayerIndex == EditLayerIndex) return false;
        if (!GeometryKinds.Accepts(Active!.GeometryType, obj.Geometry)) return false;
        var attributes = obj.Attributes.Duplicate();
        attributes.LayerIndex = EditLayerIndex;
        // The original layer is recorded so DeleteTempObjects can send the object back there.
        _adopted[objectId] = obj.Attributes.LayerIndex;
        using var _ = new UndoSuspension(Doc);
        if (!Doc.Objects.ModifyAttributes(objectId, attributes, quiet: true)) return false;
        if (Doc.Objects.FindId(objectId) is { } found) found.GripsOn = true;
        return true;
    }

    /// <summary>On the edit layer or tagged with this session.</summary>
    public bool Owns(RhinoObject? obj) =>
        obj is not null && (obj.Attributes.LayerIndex == EditLayerIndex
                            || obj.Attributes.GetUserString(SessionKey) == SessionId.ToString());

    /// <summary>Edit-layer geometry placed at the instance, copied into definition-local coordinates.</summary>
    GeometryBase[] CollectActive() {
        // Guides are stored in definition-local coordinates, so edit-layer geometry is mapped back
        // with the inverse; a singular placement throws instead.
        if (!LocalToWorld.TryGetInverse(out var worldToLocal))
            throw new InvalidOperationException("instance transform is not invertible");
        var found = EditLayerObjects();
        var accepted = found.Where(o => GeometryKinds.Accepts(Active!.GeometryType, o.Geometry)).ToList();
        // A single-item input keeps only the first accepted object. Example: three objects, two of
        // them accepted, single input: one kept, Ignored = 2.
        var kept = Active!.IsList ? accepted : accepted.Take(1).ToList();
        Ignored = found.Count - kept.Count;
        return kept.Select(o => {
            var copy = o.Geometry.Duplicate();
            copy.Transform(worldToLocal);
            return copy;
        }).ToArray();
    }

    /// <summary>Every guide, the active one from the edit layer.</summary>
    public Dictionary<string, GeometryBase[]> CollectGuides() =>
        new(_guides, StringComparer.Ordinal) { [Active!.NickName] = CollectActive() };

    /// <summary>Everything the block already has that is not being edited, placed, for the preview to solve against.</summary>
    public IEnumerable<GeometryBase> ContextGeometry() =>
        _guides.Where(kv => kv.Key != Active!.NickName).SelectMany(kv => kv.Value)
            .Select(g => { var copy = g.Duplicate(); copy.Transform(LocalToWorld); return copy; });

    /// <summary>
    /// The active input is counted from what is on the edit layer now; the others from their stored
    /// guides.
    /// </summary>
    public int CountOf(string input) => input == Active!.NickName ? CollectActive().Length : _guides[input].Length;

    public SolveResult Preview(out List<(string Output, GeometryBase Geometry)> geometry) =>
        _engine.PreviewGeometry(Definition!, _engine.WithChanges(Definition!, Record!, null, CollectGuides(), []), out geometry);

    /// <remarks>
    /// Refused while the preview solve fails or produces no geometry; otherwise the session ends and the instance is updated.
    /// </remarks>
    public InstanceResult Commit() {
        var guides = CollectGuides();
        var preview = _engine.PreviewGeometry(Definition!, _engine.WithChanges(Definition!, Record!, null, guides, []), out var geometry);
        // A refused commit leaves the session open, so the user can keep editing.
        if (!preview.Ok || geometry.Count == 0) {
            var failed = new InstanceResult { InstanceId = InstanceId };
            failed.Errors.AddRange(preview.Errors);
            if (preview.Ok) failed.Errors.Add("the edited geometry produces nothing");
            return failed;
        }
        // Clearing the adopted list first means adopted objects are deleted with the temporary
        // ones instead of going back to their layers; their geometry is now part of the committed
        // guides.
        _adopted.Clear();
        // The session ends before the update, so the instance is shown again and the layers
        // restored before its definition is swapped.
        EndSession();
        return _engine.Update(InstanceId, values: null, guides, rebuild: false);
    }

    public void Cancel() => EndSession();

    /// <summary>Guides back to what the instance stores.</summary>
    public void Reset() {
        DeleteTempObjects();
        foreach (var input in Inputs)
            _guides[input.NickName] = Record!.Guides.TryGetValue(input.NickName, out var g) ? g : [];
        CreateTempObjects();
    }

    void EndSession() {
        DeleteTempObjects();
        using var _ = new UndoSuspension(Doc);
        SetHiddenTag(Doc, InstanceId, null);
        Doc.Objects.Show(InstanceId, true);
        RestoreLayers(Doc, _previousLayer, _lockedLayers);
        RemoveEditLayer(Doc);
        // The saved state is deleted last, so a crash partway through cleanup still leaves it for
        // RemoveStrayTempObjects.
        Doc.Strings.Delete(StateSection, StateEntry);
    }

    /// <summary>Show or hide the instance being edited; true when the document agrees afterwards.</summary>
    public bool SetOriginalVisible(bool visible) {
        using (new UndoSuspension(Doc)) {
            // The hidden tag holds the session id, so stray cleanup can tell this session's hidden
            // instance from one left behind by a crash.
            SetHiddenTag(Doc, InstanceId, visible ? null : SessionId.ToString());
            if (visible) Doc.Objects.Show(InstanceId, true);
            else Doc.Objects.Hide(InstanceId, true);
        }
        OriginalVisible = visible;
        // Checked against the document: false when the instance is gone or its hidden state
        // doesn't match the request.
        return Doc.Objects.FindId(InstanceId) is { } obj && obj.IsHidden == !visible;
    }

    /// <summary>The instance's visibility no longer matches what this session set.</summary>
    public bool VisibilityDrifted() =>
        Doc.Objects.FindId(InstanceId) is { } obj && obj.IsHidden == OriginalVisible;

    static void SetHiddenTag(RhinoDoc doc, Guid instanceId, string? session) {
        if (doc.Objects.FindId(instanceId) is not { } obj) return;
        var attributes = obj.Attributes.Duplicate();
        if (session is null) attributes.DeleteUserString(HiddenKey);
        else attributes.SetUserString(HiddenKey, session);
        doc.Objects.ModifyAttributes(instanceId, attributes, true);
    }

    int EnsureEditLayer() {
        var index = OutputLayers.Ensure(Doc, "Parametric block (editing)");
        var layer = Doc.Layers[index];
        layer.IsVisible = true;
        layer.IsLocked = false;
        layer.Color = _engine.EditColor;
        // The current layer is remembered before switching, so EndSession can make it current
        // again.
        _previousLayer = Doc.Layers.CurrentLayer.Id;
        Doc.Layers.SetCurrentLayerIndex(index, true);
        return index;
    }

    /// <summary>Layer lock is persistent, so the layer of every lock this session made is remembered and restored.</summary>
    void LockOtherLayers() {
        var keep = new HashSet<Guid>();
        // The edit layer and all its parents stay unlocked, since a locked parent would also lock
        // the edit layer.
        for (Layer? l = Doc.Layers[EditLayerIndex]; l is not null; l = Doc.Layers.FindId(l.ParentLayerId)) keep.Add(l.Id);
        // Only layers that are still unlocked get locked and remembered, so restoring never
        // unlocks a layer the user had locked.
        foreach (var layer in Doc.Layers.Where(l => !l.IsDeleted && !l.IsLocked && !keep.Contains(l.Id)).ToList()) {
            layer.IsLocked = true;
            _lockedLayers.Add(layer.Id);
        }
    }

    static void RestoreLayers(RhinoDoc doc, Guid previousCurrent, IEnumerable<Guid> locked) {
        foreach (var id in locked)
            if (doc.Layers.FindId(id) is { } layer) layer.IsLocked = false;
        if (doc.Layers.FindId(previousCurrent) is { } prior && !prior.IsDeleted) doc.Layers.SetCurrentLayerIndex(prior.Index, true);
    }

    static void RemoveEditLayer(RhinoDoc doc) {
        const string name = "Parametric block (editing)";
        var edit = doc.Layers.FirstOrDefault(l =>
            !l.IsDeleted && l.ParentLayerId == Guid.Empty && l.Name == name);
        // An edit layer that still holds objects is kept, so nothing on it is lost.
        if (edit is null || (doc.Objects.FindByLayer(edit)?.Length ?? 0) > 0) return;
        // The current layer can't be deleted, so another layer is made current first; if there is
        // no other layer, the edit layer stays.
        if (doc.Layers.CurrentLayerIndex == edit.Index) {
            var other = doc.Layers.FirstOrDefault(l => !l.IsDeleted && l.Index != edit.Index);
            if (other is null) return;
            doc.Layers.SetCurrentLayerIndex(other.Index, true);
        }
        doc.Layers.Delete(edit.Index, quiet: true);
    }

    /// <remarks>Layer state of the open session, kept in the document so a crash can be cleaned up.</remarks>
    void SaveState() =>
        Doc.Strings.SetString(StateSection, StateEntry,
            string.Join("|", new[] { SessionId, _previousLayer }.Concat(_lockedLayers)));

    static IEnumerable<RhinoObject> Tagged(RhinoDoc doc, Guid? session) => doc.Objects.Where(o => {
        var s = o.Attributes.GetUserString(SessionKey);
        return s is not null && (session is null || s == session.ToString());
    });

    /// <summary>Leftovers from a crash: temporary objects, hidden instances and locked layers.</summary>
    public static int RemoveStrayTempObjects(RhinoDoc doc, Guid? activeSession) {
        // With no active session, every tag counts as stray.
        bool Stray(string s) => activeSession is null || s != activeSession.ToString();
        var temps = Tagged(doc, null).Where(o => Stray(o.Attributes.GetUserString(SessionKey)!)).ToList();
        // A source hidden by a session that never finished must come back; tags left by a living session stay.
        var leftHidden = doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true })
            .Where(o => o.Attributes.GetUserString(HiddenKey) is { } s && Stray(s)).ToList();
        // A session that never ended left its layer state behind; it is only read when no session is active.
        var state = activeSession is null ? doc.Strings.GetValue(StateSection, StateEntry)?.Split('|') : null;
        var lockedLayers = state is null ? new List<Guid>()
            : state.Skip(2).Select(s => Guid.TryParse(s, out var id) ? id : Guid.Empty).ToList();
        if (temps.Count == 0 && leftHidden.Count == 0 && state is null) return 0;
        using var _ = new UndoSuspension(doc);
        foreach (var obj in temps) doc.Objects.Delete(obj.Id, quiet: true);
        foreach (var obj in leftHidden) { SetHiddenTag(doc, obj.Id, null); doc.Objects.Show(obj.Id, true); }
        if (state is not null) {
            RestoreLayers(doc, state.Length >= 2 && Guid.TryParse(state[1], out var previous) ? previous : Guid.Empty, lockedLayers);
            RemoveEditLayer(doc);
            doc.Strings.Delete(StateSection, StateEntry);
        }
        // The count includes every remembered locked layer, whether or not it still exists.
        return temps.Count + leftHidden.Count + lockedLayers.Count;
    }

    /// <summary>Keeps the session's bulk document changes out of the undo history.</summary>
    sealed class UndoSuspension : IDisposable {
        readonly RhinoDoc _doc;
        readonly bool _was;
        /// <summary>
        /// The previous setting is restored, not simply re-enabled, so nested suspensions leave
        /// recording as they found it.
        /// </summary>
        public UndoSuspension(RhinoDoc doc) { _doc = doc; _was = doc.UndoRecordingEnabled; doc.UndoRecordingEnabled = false; }
        public void Dispose() => _doc.UndoRecordingEnabled = _was;
    }
}
