/*
 * Turns a Grasshopper definition, given as .gh bytes or as an open document, into a
 * DefinitionSignature and lets callers solve it with their own input values. The constructor runs
 * Read, which walks the PB:META, PB:IN and PB:OUT groups and fills the private maps and lists that
 * later calls use. Read also collects validation errors and warnings. Load adds library
 * dependencies and missing-plugin errors from the archive after that. Solve writes each value into
 * its bound object, runs a silent solution, sorts runtime messages by whether the object feeds an
 * output, and copies geometry and text out. CompleteMeta is a separate static path that rewrites a
 * .gh file with its missing META fields filled in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using ParamBlocks.Core;

namespace ParamBlocks.Solver {
    /// <summary>
    /// An opened, validated Grasshopper definition: the signature, and a binding of every
    /// <c>PB:IN</c> parameter object to a call with <see cref="Solve"/>.
    /// </summary>
    public sealed class DefinitionDocument : IDisposable {
        /// <summary>
        /// Owned by this instance: Dispose disposes it, including a document passed to
        /// FromDocument.
        /// </summary>
        private readonly GH_Document _doc;
        /// <summary>
        /// Keyed by input NickName with case-sensitive ordinal comparison. Each value is the
        /// slider, value list, toggle, panel or parameter that Bind writes to.
        /// </summary>
        private readonly Dictionary<string, IGH_DocumentObject> _inputs =
            new Dictionary<string, IGH_DocumentObject>(StringComparer.Ordinal);
        /// <summary>
        /// Geometry parameters in PB:OUT, in group order. Each has a unique, non-blank NickName.
        /// </summary>
        private readonly List<IGH_Param> _outputs = new List<IGH_Param>();
        /// <summary>
        /// PB:OUT members whose data is not geometry, and any panel there. Their text becomes
        /// SolveResult.Messages.
        /// </summary>
        private readonly List<IGH_Param> _messages = new List<IGH_Param>();
        /// <summary>
        /// Instance GUIDs of every top-level object that feeds an output or message, filled by
        /// CollectUpstream. Solve uses it to decide whether a runtime error is an error or only a
        /// warning.
        /// </summary>
        private readonly HashSet<Guid> _upstream = new HashSet<Guid>();
        /// <summary>
        /// Persistent values of non-geometry list inputs, captured once at load time so that Solve
        /// can restore all of them when the caller leaves the input at its default.
        /// </summary>
        private readonly Dictionary<string, object[]> _internalised =
            new Dictionary<string, object[]>(StringComparer.Ordinal);
        /// <summary>
        /// Any entry here makes IsValid false, and Solve then refuses to run.
        /// </summary>
        public List<string> ValidationErrors { get; } = new List<string>();
        public List<string> ValidationWarnings { get; } = new List<string>();

        /// <summary>
        /// Read runs here, so Signature, the validation lists and the bindings are complete before
        /// any caller can use the instance.
        /// </summary>
        private DefinitionDocument(GH_Document doc) {
            _doc = doc;
            Signature = Read();
        }

        public DefinitionSignature Signature { get; }
        public bool IsValid => ValidationErrors.Count == 0;
        public GH_Document Document => _doc;

        /// <summary>
        /// Only this path reads library dependencies and checks for missing plugins; FromDocument
        /// has no archive to read them from.
        /// </summary>
        public static DefinitionDocument Load(byte[] ghBytes) {
            GH_Document doc = LoadDocument(ghBytes, out GH_Archive archive);
            var definition = new DefinitionDocument(doc);
            definition.ReadLibraries(archive);
            return definition;
        }

        /// <summary>
        /// Open a Grasshopper binary definition and extract its "Definition" object.
        /// </summary>
        private static GH_Document LoadDocument(byte[] ghBytes, out GH_Archive archive) {
            // Null or empty input is rejected before any archive is built.
            if (ghBytes == null || ghBytes.Length == 0)
                throw new ArgumentException("empty .gh data", nameof(ghBytes));
            archive = new GH_Archive();
            if (!archive.Deserialize_Binary(ghBytes))
                throw new FormatException("not a Grasshopper binary archive");
            var doc = new GH_Document();
            // If extraction fails, the half-built document is disposed before throwing, so nothing
            // leaks.
            if (!archive.ExtractObject(doc, "Definition")) {
                doc.Dispose();
                throw new FormatException("the archive has no Definition");
            }
            return doc;
        }

        /// <summary>
        /// Serialise a document to the .gh binary form.
        /// </summary>
        public static byte[] ToBytes(GH_Document doc) {
            // Uses the same "Definition" object name that LoadDocument extracts, so the bytes
            // produced here load back through Load.
            var archive = new GH_Archive();
            archive.AppendObject(doc, "Definition");
            return archive.Serialize_Binary();
        }

        // ---- required components

        /// <summary>
        /// Record the libraries the archive lists as dependencies, and complain about any
        /// component in the archive that is not instantiable in this Rhino process.
        /// </summary>
        /// <remarks>
        /// The data lives in the archive's Definition chunk: a "GHALibraries" chunk listing
        /// {Id, Name, Version, Author}, and a "DefinitionObjects" chunk of objects carrying
        /// GUID and Name.
        /// </remarks>
        private void ReadLibraries(GH_Archive archive) {
            // When there is no Definition chunk, the ?. chain leaves both sections skipped and
            // nothing is recorded.
            GH_IReader definition = archive.GetRootNode.FindChunk("Definition");
            GH_IReader libraries = definition?.FindChunk("GHALibraries");
            if (libraries != null) {
                // Library entries with a missing chunk or an empty Id are skipped. Each kept entry
                // reads like "Name Version (Author, id)".
                for (int i = 0; i < libraries.GetInt32("Count"); i++) {
                    GH_IReader library = libraries.FindChunk("Library", i);
                    if (library == null) continue;
                    if (library.GetGuid("Id") == Guid.Empty) continue;
                    Signature.Dependencies.Add(library.GetString("Name") + " " +
                        library.GetString("Version") + " (" + library.GetString("Author") + ", " +
                        library.GetGuid("Id") + ")");
                }
            }
            GH_IReader objects = definition?.FindChunk("DefinitionObjects");
            if (objects == null) return;
            for (int i = 0; i < objects.GetInt32("ObjectCount"); i++) {
                GH_IReader chunk = objects.FindChunk("Object", i);
                if (chunk == null) continue;
                Guid guid = chunk.GetGuid("GUID");
                // A null proxy means no loaded assembly provides that component GUID. The
                // resulting error makes the definition invalid.
                if (Grasshopper.Instances.ComponentServer.EmitObjectProxy(guid) == null)
                    ValidationErrors.Add("component '" + chunk.GetString("Name") + "' (" + guid +
                        ") is not installed here; a Grasshopper plugin is missing");
            }
        }

        /// <summary>
        /// Read a document that is already open.
        /// </summary>
        public static DefinitionDocument FromDocument(GH_Document doc)
            => new DefinitionDocument(doc ?? throw new ArgumentNullException(nameof(doc)));

        public void Dispose() => _doc.Dispose();

        // ---- reading

        private DefinitionSignature Read() {
            // Single returns the first group whose NickName matches. Duplicates add an error but
            // still return the first match. When no group matches it returns null, and adds an
            // error only if missingError is non-null.
            var signature = new DefinitionSignature();
            var groups = _doc.Objects.OfType<GH_Group>().ToList();
            GH_Group Single(string name, string missingError) {
                var found = groups.Where(g => DefinitionGroups.Matches(g.NickName, name)).ToList();
                if (found.Count == 0) { if (missingError != null) ValidationErrors.Add(missingError); return null; }
                if (found.Count > 1) ValidationErrors.Add("group " + name + " exists " + found.Count + " times");
                return found[0];
            }

            GH_Group meta = Single(DefinitionGroups.Meta, DefinitionGroups.MissingMetaGroupError);
            // Stays empty when the group is absent or holds anything other than exactly one panel;
            // Parse is still called, so its own field errors are reported.
            string metaJson = "";
            if (meta != null) {
                var panels = Members(meta).OfType<GH_Panel>().ToList();
                if (panels.Count == 1) metaJson = panels[0].UserText;
                else ValidationErrors.Add("PB:META must contain exactly one Panel");
            }
            signature.Meta = DefinitionMeta.Parse(metaJson, ValidationErrors);

            var inputs = new List<InputDefinition>();
            // PB:IN is optional: its absence is only a warning, and the block then has no inputs.
            GH_Group inGroup = Single(DefinitionGroups.In, null);
            if (inGroup == null) ValidationWarnings.Add("no PB:IN group: the block will have no parameters");
            else foreach (IGH_DocumentObject obj in Members(inGroup)) {
                // A nested group contributes nothing.
                if (obj is GH_Group) continue;
                // Checks run in order: unsupported object, then blank NickName, then duplicate
                // NickName. The first object with a given name wins and later ones are reported.
                InputDefinition input = ReadInput(obj, out string problem);
                if (input == null) ValidationErrors.Add("PB:IN: " + problem);
                else if (string.IsNullOrWhiteSpace(input.NickName))
                    ValidationErrors.Add("PB:IN: a " + obj.Name + " has no NickName; name it (it's the parameter's name in Properties)");
                else if (_inputs.ContainsKey(input.NickName)) ValidationErrors.Add("PB:IN: duplicate NickName '" + input.NickName + "'");
                else {
                    // A wired boundary parameter owns the value and would silently override what we set.
                    if ((obj as IGH_Param)?.SourceCount > 0)
                        ValidationErrors.Add("PB:IN: input '" + input.NickName + "' has wires into it");
                    // A wired input is reported but still registered, so the signature stays
                    // complete even though the definition is invalid.
                    _inputs[input.NickName] = obj;
                    // Geometry lists are excluded here; their defaults already hold every cloned
                    // item (see ReadInput).
                    if (input.IsList && input.Kind != InputKind.Geometry)
                        _internalised[input.NickName] = PersistentParams.Read((IGH_Param)obj).ToArray<object>();
                    inputs.Add(input);
                }
            }
            signature.Inputs = inputs;

            var outputs = new List<OutputDefinition>();
            GH_Group outGroup = Single(DefinitionGroups.Out, "missing group PB:OUT");
            if (outGroup != null) {
                foreach (IGH_DocumentObject obj in Members(outGroup)) {
                    if (obj is GH_Group) continue;
                    var param = obj as IGH_Param;
                    if (param == null) {
                        ValidationErrors.Add("PB:OUT: '" + obj.NickName + "' is not a parameter");
                        continue;
                    }
                    // Only parameters whose goo type is geometric, and that are not panels, become
                    // outputs. Everything else is routed to messages.
                    bool geometry = PersistentParams.IsGeometric(PersistentParams.GooType(param));
                    // A panel is text, and a non-geometry parameter is a message.
                    if (!geometry || obj is GH_Panel) { _messages.Add(param); continue; }
                    if (string.IsNullOrWhiteSpace(param.NickName))
                        ValidationErrors.Add("PB:OUT: a geometry parameter has no NickName");
                    else if (outputs.Any(o => o.NickName == param.NickName))
                        ValidationErrors.Add("PB:OUT: duplicate NickName '" + param.NickName + "'");
                    else { _outputs.Add(param); outputs.Add(new OutputDefinition { NickName = param.NickName }); }
                }
                // Reported only when the group exists; a missing PB:OUT group was already reported
                // by Single.
                if (outputs.Count == 0) ValidationErrors.Add("PB:OUT has no geometry parameter");
            }
            signature.Outputs = outputs;
            signature.HasMessages = _messages.Count > 0;

            // The obsolete group only raises a warning; nothing in it is bound.
            if (Single(DefinitionGroups.ObsoleteMsg, null) != null)
                ValidationWarnings.Add("PB:MSG is no longer read: move its parameter into PB:OUT (text parameters there are the messages)");

            // Anything feeding an output, for classifying runtime errors.
            foreach (IGH_Param output in _outputs.Concat(_messages))
                CollectUpstream(output);
            return signature;
        }

        /// <summary>
        /// Group member IDs that no longer resolve to an object are skipped silently.
        /// </summary>
        private IEnumerable<IGH_DocumentObject> Members(GH_Group group) {
            foreach (Guid id in group.ObjectIDs) {
                IGH_DocumentObject obj = _doc.FindObject(id, true);
                if (obj != null) yield return obj;
            }
        }

        /// <summary>
        /// Maps a parameter to its top-level owner, so an output of a component records the
        /// component itself. A false result from Add marks an object already visited, which stops
        /// repeats and cycles. Components recurse through the sources of every input; free-standing
        /// parameters recurse through their own sources.
        /// </summary>
        private void CollectUpstream(IGH_Param param) {
            IGH_DocumentObject obj = param.Attributes?.GetTopLevel?.DocObject ?? param;
            if (!_upstream.Add(obj.InstanceGuid)) return;
            if (obj is IGH_Component component) {
                foreach (IGH_Param input in component.Params.Input)
                    foreach (IGH_Param source in input.Sources) CollectUpstream(source);
            } else {
                foreach (IGH_Param source in param.Sources) CollectUpstream(source);
            }
        }

        /// <summary>
        /// Returns null with problem set when the object cannot be a block parameter. Slider, value
        /// list, toggle and panel are tested before the generic IGH_Param branch, so those objects
        /// get their specific kinds.
        /// </summary>
        private static InputDefinition ReadInput(IGH_DocumentObject obj, out string problem) {
            problem = null;
            var input = new InputDefinition { NickName = obj.NickName, Description = obj.Description };
            if (obj is GH_NumberSlider slider) {
                GH_SliderBase s = slider.Slider;
                // Only Float accuracy gives a Number; any other accuracy is treated as Integer.
                input.Kind = s.Type == GH_SliderAccuracy.Float ? InputKind.Number : InputKind.Integer;
                input.Min = (double)s.Minimum;
                input.Max = (double)s.Maximum;
                input.Decimals = s.DecimalPlaces;
                // Integer defaults use Math.Round on the decimal, which rounds half to even: a
                // value of 2.5 becomes 2 and 3.5 becomes 4.
                input.Default = input.Kind == InputKind.Number ? (object)(double)s.Value : (int)Math.Round(s.Value);
                return input;
            }
            if (obj is GH_ValueList list) {
                input.Kind = InputKind.Choice;
                input.Choices = list.ListItems.Select(i => new ChoiceItem(i.Name, i.Expression)).ToList();
                // The default is the expression of the first selected item, or null when nothing
                // is selected.
                input.Default = list.FirstSelectedItem?.Expression;
                return input;
            }
            if (obj is GH_BooleanToggle toggle) { input.Kind = InputKind.Boolean; input.Default = toggle.Value; return input; }
            if (obj is GH_Panel panel) { input.Kind = InputKind.Text; input.Default = panel.UserText ?? ""; return input; }
            if (obj is IGH_Param param) {
                Type goo = PersistentParams.GooType(param);
                if (goo != null) {
                    // The data model can hold these, and nothing in Rhino can pick or edit one.
                    if (UnsupportedGeometry.Any(t => t.IsAssignableFrom(goo))) {
                        problem = "'" + obj.NickName + "' is a " + param.TypeName +
                            " parameter, which has no Rhino object to pick or edit; use a Point, Curve, Surface, Brep or Mesh parameter instead";
                        return null;
                    }
                    var persistent = PersistentParams.Read(param).ToList();
                    // An item-access parameter with three internalised numbers still counts as a
                    // list, as does any list or tree access.
                    input.IsList = param.Access != GH_ParamAccess.item || persistent.Count > 1;
                    if (PersistentParams.IsGeometric(goo)) {
                        input.Kind = InputKind.Geometry;
                        input.GeometryType = param.TypeName;       // Point, Curve, Surface, Brep or Mesh
                        // Items that do not convert to GeometryBase are dropped, so the default
                        // array may hold fewer items than the parameter does.
                        input.Default = persistent.Select(g => GH_Convert.ToGeometryBase(g)?.Duplicate()).Where(g => g != null).ToArray(); // owned clones
                        return input;
                    }
                    // NaN bounds mark an input with no range, unlike a slider's Minimum and
                    // Maximum.
                    input.Min = double.NaN;     // no slider cap, from either direction
                    input.Max = double.NaN;
                    var first = persistent.FirstOrDefault();
                    // With no persistent data, the defaults fall back to 0.0, 0, false and ""
                    // respectively.
                    if (goo == typeof(GH_Number)) { input.Kind = InputKind.Number; input.Decimals = 6; input.Default = (first as GH_Number)?.Value ?? 0.0; return input; }
                    if (goo == typeof(GH_Integer)) { input.Kind = InputKind.Integer; input.Default = (first as GH_Integer)?.Value ?? 0; return input; }
                    if (goo == typeof(GH_Boolean)) { input.Kind = InputKind.Boolean; input.Default = (first as GH_Boolean)?.Value == true; return input; }
                    if (goo == typeof(GH_String)) { input.Kind = InputKind.Text; input.Default = (first as GH_String)?.Value ?? ""; return input; }
                }
            }
            // Reached by non-parameter objects, by parameters without a goo type, and by goo types
            // none of the branches above accept.
            problem = "unsupported object '" + obj.NickName + "' (" + obj.Name + "): parameters are sliders, value lists, toggles, panels, and geometry, number, integer, boolean or text parameters with internalised data";
            return null;
        }

        // ---- completing META

        private static readonly Type[] UnsupportedGeometry = { typeof(GH_Plane), typeof(GH_Vector), typeof(GH_Box) };

        /// <summary>
        /// A new .gh with missing PB:META fields supplied and saved. Returns null when there
        /// is nothing to add. When the file has no PB:META panel, one is created below the
        /// existing objects, together with the group when that is missing too.
        /// </summary>
        public static byte[] CompleteMeta(byte[] ghBytes, string name, string units, List<string> added) {
            // Looks only at the first META-named group and the first panel in it. Parse errors go
            // to a throwaway list because only the Missing fields matter here.
            GH_Document doc = LoadDocument(ghBytes, out GH_Archive archive);
            // The finally block disposes the document on every path: a null return, a normal
            // return or an exception.
            try {
                GH_Group group = doc.Objects.OfType<GH_Group>()
                    .FirstOrDefault(g => DefinitionGroups.Matches(g.NickName, DefinitionGroups.Meta));
                GH_Panel panel = group?.Objects().OfType<GH_Panel>().FirstOrDefault();
                DefinitionMeta existing = DefinitionMeta.Parse(panel?.UserText ?? "", new List<string>());

                var lines = new List<string>();
                // Only missing fields are filled. The name is skipped when blank and units when
                // null; id gets a fresh GUID and version starts at 1.
                foreach (string field in existing.Missing) {
                    if (field == "name" && !string.IsNullOrWhiteSpace(name))
                        lines.Add("name: " + name.Trim());
                    else if (field == "id")
                        lines.Add("id: " + Guid.NewGuid().ToString("D"));
                    else if (field == "version")
                        lines.Add("version: 1");
                    else if (field == "units" && units != null)
                        lines.Add("units: " + units);
                }
                // Returning before any edit means a complete META produces no new file.
                if (lines.Count == 0) return null;

                // A new panel is placed 40 units below the bounding box of all existing objects,
                // with a 360×120 size. The group is created only when absent; an existing group
                // that lacks a panel just receives the new one.
                if (panel == null) {
                    panel = new GH_Panel { NickName = "META", UserText = "" };
                    panel.CreateAttributes();
                    RectangleF b = Bounds(doc);
                    panel.Attributes.Pivot = new PointF(b.Left, b.Bottom + 40);
                    panel.Attributes.Bounds = new RectangleF(b.Left, b.Bottom + 40, 360, 120);
                    doc.AddObject(panel, false, int.MaxValue);
                    if (group == null) {
                        group = new GH_Group { NickName = DefinitionGroups.Meta, Colour = Color.FromArgb(80, 200, 200, 200) };
                        group.CreateAttributes();
                        doc.AddObject(group, false, 0);
                    }
                    group.AddObject(panel.InstanceGuid);
                }
                // New lines are appended after the trimmed existing text. For example, "name: A\n"
                // plus ["version: 1"] becomes "name: A\nversion: 1".
                string existingText = (panel.UserText ?? "").TrimEnd();
                panel.UserText = (existingText.Length > 0 ? existingText + "\n" : "")
                    + string.Join("\n", lines);
                // The caller sees exactly the lines written, so added must not be null.
                added.AddRange(lines);
                return ToBytes(doc);
            } finally { doc.Dispose(); }
        }

        /// <summary>
        /// Returns the union of all attribute bounds, or an empty rectangle at the origin when no
        /// object has attributes.
        /// </summary>
        private static RectangleF Bounds(GH_Document doc) {
            var rects = doc.Objects.Where(o => o.Attributes != null).Select(o => o.Attributes.Bounds).ToList();
            if (rects.Count == 0) return new RectangleF(0, 0, 0, 0);
            RectangleF all = rects[0];
            foreach (RectangleF r in rects.Skip(1)) all = RectangleF.Union(all, r);
            return all;
        }

        // ---- solving

        public SolveResult Solve(IReadOnlyDictionary<string, object> values = null) {
            // An invalid definition returns its validation errors, prefixed, without touching the
            // document.
            var result = new SolveResult();
            if (!IsValid) {
                result.Errors.AddRange(ValidationErrors.Select(e => "invalid definition: " + e));
                return result;
            }

            foreach (InputDefinition input in Signature.Inputs) {
                object value = input.Default;
                // A null value supplied by the caller counts as not given, so the default is used.
                if (values != null && values.TryGetValue(input.NickName, out object given) && given != null) value = given;
                // A parameter with several internalised values keeps them all at its default.
                if (_internalised.TryGetValue(input.NickName, out object[] items) && items.Length > 1 && Equals(value, input.Default)) value = items;
                Bind(input, _inputs[input.NickName], value, result);
            }
            // Unknown keys never fail the solve; they only produce warnings.
            if (values != null)
                foreach (string key in values.Keys)
                    if (Signature.FindInput(key) == null)
                        result.Warnings.Add("unknown parameter '" + key + "' ignored");

            // Passing false to NewSolution does not expire every object, so mostly what Bind
            // expired recomputes. Silent mode keeps the solution from raising UI prompts.
            _doc.Enabled = true;
            _doc.NewSolution(false, GH_SolutionMode.Silent);

            // Errors from objects in _upstream become errors. Errors elsewhere become warnings
            // marked as not connected, and runtime warnings always stay warnings.
            foreach (IGH_ActiveObject obj in _doc.ActiveObjects()) {
                bool feedsOutput = _upstream.Contains(obj.InstanceGuid);
                foreach (string message in obj.RuntimeMessages(GH_RuntimeMessageLevel.Error))
                    (feedsOutput ? result.Errors : result.Warnings).Add(obj.NickName + ": " + message
                        + (feedsOutput ? "" : " (not connected to PB:OUT)"));
                foreach (string message in obj.RuntimeMessages(GH_RuntimeMessageLevel.Warning))
                    result.Warnings.Add(obj.NickName + ": " + message);
            }
            foreach (IGH_Param param in _outputs) {
                var geometry = new List<GeometryBase>();
                // Each geometry item is duplicated, so results do not share objects with the
                // document. Items that do not convert are reported and skipped.
                foreach (IGH_Goo item in param.VolatileData.AllData(true)) {
                    GeometryBase g = GH_Convert.ToGeometryBase(item);
                    if (g != null) geometry.Add(g.Duplicate());
                    else if (item != null)
                        result.Warnings.Add(param.NickName + ": skipped non-geometry item (" + item.TypeName + ")");
                }
                // Every output gets an entry, even when it produced no geometry.
                result.Outputs[param.NickName] = geometry;
            }
            // Every message item that converts to text is collected; empty strings are dropped.
            foreach (IGH_Param msg in _messages)
                foreach (IGH_Goo goo in msg.VolatileData.AllData(true))
                    if (GH_Convert.ToString(goo, out string text, GH_Conversion.Both) && text.Length > 0)
                        result.Messages.Add(text);
            return result;
        }

        /// <summary>
        /// Scalar objects are written and expired only when the value actually changes, so
        /// unchanged objects keep their previous results. Geometry and generic parameters are
        /// always rewritten and expired.
        /// </summary>
        private static void Bind(InputDefinition input, IGH_DocumentObject obj, object value, SolveResult result) {
            if (obj is GH_NumberSlider slider) {
                // Example: with a slider range of 0–10, a value of 12 gives the warning "12 is
                // outside 0–10, using 10" and binds 10. A value that Convert cannot turn into a
                // decimal throws.
                decimal d = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                GH_SliderBase s = slider.Slider;
                if (d < s.Minimum || d > s.Maximum) {
                    decimal clamped = Math.Min(Math.Max(d, s.Minimum), s.Maximum);
                    result.Warnings.Add(input.NickName + ": " + d.ToString(CultureInfo.InvariantCulture) + " is outside " +
                        s.Minimum.ToString(CultureInfo.InvariantCulture) + "–" + s.Maximum.ToString(CultureInfo.InvariantCulture) +
                        ", using " + clamped.ToString(CultureInfo.InvariantCulture));
                    d = clamped;
                }
                if (s.Value != d) { slider.SetSliderValue(d); slider.ExpireSolution(false); }
                return;
            }
            if (obj is GH_ValueList list) {
                // An unmatched choice falls back to the default expression's index, or to index 0
                // when the default is not in the list either.
                int chosen = FindChoice(list, Convert.ToString(value, CultureInfo.InvariantCulture));
                if (chosen < 0) {
                    chosen = Math.Max(0, list.ListItems.FindIndex(i => i.Expression == (string)input.Default));
                    result.Warnings.Add(input.NickName + ": unknown choice '" + value + "', using " + list.ListItems[chosen].Name);
                }
                if (list.FirstSelectedItem != list.ListItems[chosen]) { list.SelectItem(chosen); list.ExpireSolution(false); }
                return;
            }
            if (obj is GH_BooleanToggle toggle) {
                // Accepts booleans and anything Convert.ToBoolean handles, such as the strings
                // "true" and "False".
                bool b = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                if (toggle.Value != b) { toggle.Value = b; toggle.ExpireSolution(false); }
                return;
            }
            if (obj is GH_Panel panel) {
                // A null value binds as the empty string.
                string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                if (panel.UserText != text) { panel.UserText = text; panel.ExpireSolution(false); }
                return;
            }
            if (obj is IGH_Param param) {
                // The kind is the authority: any sequence becomes one item per entry.
                if (input.Kind == InputKind.Geometry) {
                    // A single value is wrapped in an array. Entries that are not GeometryBase are
                    // dropped, so a sequence with no geometry clears the parameter.
                    var geometry = (value as System.Collections.IEnumerable ?? new[] { value })
                        .Cast<object>().OfType<GeometryBase>().Select(g => (object)g.Duplicate()).ToList(); // CLONES: never the caller's objects
                    PersistentParams.Write(param, geometry);
                    param.ExpireSolution(false);
                    return;
                }
                // A string is bound as one item even though it is enumerable. Any other sequence
                // gives one item per entry, so int[]{1,2} binds two items.
                PersistentParams.Write(param, value is string || !(value is System.Collections.IEnumerable sequence) ? new[] { value } : sequence.Cast<object>());
                param.ExpireSolution(false);
                return;
            }
        }

        // The choice is matched against the expression, the expression without its
        // surrounding quotes, and the plain name, in that order.
        private static int FindChoice(GH_ValueList list, string value) {
            if (value == null) return -1;
            int found = list.ListItems.FindIndex(i => i.Expression == value);
            if (found < 0) found = list.ListItems.FindIndex(i => Unquote(i.Expression) == value);
            if (found < 0) found = list.ListItems.FindIndex(i => i.Name == value);
            return found;
        }
        /// <summary>
        /// Strips the quotes only when the string is at least two characters long and starts and
        /// ends with a quote; otherwise it returns the string unchanged.
        /// </summary>
        private static string Unquote(string s) =>
            s != null && s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;
    }
}
