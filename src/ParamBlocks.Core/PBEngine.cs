using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

namespace ParamBlocks.Core
{
    /// <summary>
    /// The block transaction layer and the blessed block API: the
    /// one component every behavior (dialog, table, extraction, migration, themes) uses,
    /// so each happens exactly once and the behavior spec applies everywhere.
    ///
    /// Modifies only objects that carry the adoption record; reads the record
    /// straight off live objects, so undo and copies need no bookkeeping.
    /// </summary>
    public sealed class PBEngine
    {
        readonly ISolver _solver;

        public PBEngine(RhinoDoc doc, DefinitionRegistry registry, ISolver solver)
        {
            Doc = doc ?? throw new ArgumentNullException(nameof(doc));
            Registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _solver = solver ?? throw new ArgumentNullException(nameof(solver));
        }

        public RhinoDoc Doc { get; }
        public DefinitionRegistry Registry { get; }

        /// <summary>
        /// Called with the id of every instance a successful block operation writes to —
        /// the transactional cache hooks it, so instance adoption records stay coherent
        /// without each command maintaining its own list.
        /// </summary>
        public Action<Guid> InstanceWritten { get; set; }

        void OnInstanceWritten(Guid instanceId)
        {
            // A failed add gives Guid.Empty, which never notifies.
            if (instanceId != Guid.Empty) InstanceWritten?.Invoke(instanceId);
        }

        /// <summary>Color of geometry intentionally edited out of the block family.</summary>
        public Color EditColor { get; set; } = Color.FromArgb(250, 80, 83);
        /// <summary>Layer output channels without a layer path land on (config, default Default).</summary>
        public string HomeLayer { get; set; } = "Default";
        /// <summary>Purge orphan variants (no remaining references) after a swap (config).</summary>
        public bool PurgeOnRecompute { get; set; } = true;

        // ---------------------------------------------------------------- definitions

        /// <summary>
        /// Import: read the meta, test-solve once with defaults, then hash and store (a broken
        /// file never enters the registry). Returns null with errors filled.
        /// </summary>
        public DefinitionRecord ImportDefinition(byte[] ghBytes, string sourcePath, List<string> errors, List<string> warnings = null)
        {
            if (ghBytes == null || ghBytes.Length == 0) { errors.Add("empty file"); return null; }
            var hash = Hashing.DefinitionHash(ghBytes);

            // Only errors added by this inspection fail the import; entries already in the
            // caller's list don't.
            var before = errors.Count;
            var signature = _solver.Inspect(ghBytes, hash, errors, warnings);
            if (signature is null || errors.Count > before) return null;
            if (signature.Meta is null) { errors.Add("missing PB:META"); return null; }

            var existing = Registry.Find(signature.Meta.Id, hash);
            // The same id and bytes are already registered: the signature is refreshed and the
            // test solve skipped.
            if (existing != null) { existing.Signature = signature; return existing; }

            var solve = _solver.Solve(ghBytes, hash, null);
            if (!solve.Ok) { errors.AddRange(solve.Errors.Select(e => "test solve: " + e)); return null; }
            // Fails when every output is empty, and also when the solve returned no outputs at
            // all.
            if (solve.Outputs.Values.All(v => v.Count == 0))
            {
                errors.Add("test solve with default values produced no geometry");
                return null;
            }

            var record = new DefinitionRecord
            {
                Id = signature.Meta.Id,
                Version = signature.Meta.Version,
                Name = signature.Meta.Name,
                Units = signature.Meta.Units,
                ContentHash = hash,
                GhBytes = ghBytes,
                ImportedUtc = DateTime.UtcNow,
                SourcePath = sourcePath,
                Signature = signature,
            };
            // Add may return an equal record that is already registered instead of this one.
            return Registry.Add(record);
        }

        /// <summary>Inspect only: meta + interface for the defaults dialog, without a registry entry.</summary>
        public DefinitionSignature Inspect(byte[] ghBytes, List<string> errors, List<string> warnings = null)
        {
            if (ghBytes == null || ghBytes.Length == 0) { errors.Add("empty file"); return null; }
            return _solver.Inspect(ghBytes, Hashing.DefinitionHash(ghBytes), errors, warnings);
        }

        /// <summary>Write a chosen identity and identity-neutral units into PB:META.</summary>
        public byte[] CompleteMeta(byte[] ghBytes, string name, string units, List<string> added)
        {
            return _solver.CompleteMeta(ghBytes, name, units, added);
        }

        public DefinitionSignature SignatureOf(DefinitionRecord definition)
        {
            // The signature is cached on the record on first use; an invalid definition throws
            // instead of returning null.
            if (definition.Signature != null) return definition.Signature;
            var errors = new List<string>();
            var signature = _solver.Inspect(definition.GhBytes, definition.ContentHash, errors);
            if (signature is null || errors.Count > 0)
                throw new InvalidOperationException($"embedded Parametric Block Definition {definition} is invalid: " + string.Join("; ", errors));
            return definition.Signature = signature;
        }

        // ---------------------------------------------------------------- adoption records

        /// <summary>
        /// Find the definition a record names — by id+hash in the registry,
        /// else recovered from its variant instance definition. The hash is
        /// the key because pb.hash — not pb.id — is what corresponds to the variant
        /// (an id change with unedited units is a redefinition).
        /// </summary>
        public DefinitionRecord ResolveDefinition(InstanceRecord record)
        {
            var curated = Registry.Find(record.DefinitionId, record.DefinitionHash);
            if (curated != null) return curated;
            // Negative cache: without it every repaint/click/query
            // rescans all variants for each iteration of an invalid instance. Re-attempt
            // only when the instance definition table changes.
            var cacheKey = record.DefinitionId + ":" + record.DefinitionHash;
            // The instance-definition count serves as the generation: a cached miss is retried
            // only once that count changes.
            var generation = Doc.InstanceDefinitions.Count;
            if (Registry.Unrecoverable.TryGetValue(cacheKey, out var seen) && seen == generation)
                return null;
            var errors = new List<string>();
            RecoverDefinitionsFromVariants(errors);
            // Errors are deduplicated, so repeated recovery attempts don't grow the list.
            foreach (var error in errors)
                if (!Registry.RecoveryErrors.Contains(error)) Registry.RecoveryErrors.Add(error);
            var recovered = Registry.Find(record.DefinitionId, record.DefinitionHash);
            // Only a failed lookup is cached; a recovered definition is found directly in the
            // registry next time.
            if (recovered == null) Registry.Unrecoverable[cacheKey] = generation;
            return recovered;
        }

        /// <summary>
        /// Guardrail migration: re-key the block's family state — values
        /// by parameter nickname, guides — onto <paramref name="target"/>'s interface.
        /// Identity is the nickname. Dropped values are named in the result; changed
        /// kinds keep the new default. Never blind remap.
        /// </summary>
        public InstanceResult MigrateToDefinition(Guid instanceId, DefinitionRecord target)
        {
            var result = new InstanceResult { InstanceId = instanceId };
            if (!TryLoadInstance(instanceId, result, out var obj, out var rec)) return result;
            if (rec.DefinitionId != target.Id)
            {
                result.Errors.Add("the block belongs to another Parametric Block Definition");
                return result;
            }
            // Same content hash means there is nothing to migrate: reported Ok with the current
            // record and no swap.
            if (rec.DefinitionHash == target.ContentHash) { result.Ok = true; result.Record = rec; return result; }

            var targetSig = SignatureOf(target);
            var keptValues = new Dictionary<string, object>(StringComparer.Ordinal);
            var keptGuides = new Dictionary<string, GeometryBase[]>(StringComparer.Ordinal);
            // When the recorded definition can't be resolved, kinds can't be compared and every
            // value whose nickname still exists is kept.
            var recordedSig = ResolveDefinition(rec) is { } recordedDef ? SignatureOf(recordedDef) : null;
            foreach (var kv in rec.Params)
            {
                var tIn = targetSig.FindInput(kv.Key);
                var rIn = recordedSig?.FindInput(kv.Key);   // the definition when the block was edited
                if (tIn is null)
                    result.Warnings.Add(kv.Key + ": not in " + target + ", dropped");
                else if (rIn is not null && rIn.Kind != tIn.Kind)
                    result.Warnings.Add(kv.Key + ": changed kind, using the new default");
                else
                    keptValues[kv.Key] = kv.Value;
            }
            foreach (var kv in rec.Guides)
            {
                var tIn = targetSig.FindInput(kv.Key);
                if (tIn is null || tIn.Kind != InputKind.Geometry)
                    result.Warnings.Add(kv.Key + ": geometry parameter not in " + target + ", dropped");
                else
                    keptGuides[kv.Key] = kv.Value;
            }
            // Inputs whose values were dropped or changed kind take the target's defaults here.
            var newRec = NewRecord(target, keptValues, keptGuides, result.Warnings);
            var variant = GetOrCreateVariant(target, newRec);
            result.Variant = variant;
            result.Warnings.AddRange(variant.Warnings);
            if (!variant.Ok)
            {
                result.Errors.AddRange(variant.Errors.Select(e => target + ": " + e));
                // On failure the instance and its record are left unchanged.
                result.Record = rec;
                return result;
            }
            return ApplyVariant(obj, target, newRec, variant, result);
        }

        /// <summary>
        /// Detach: promote the block to an ordinary instance definition at a
        /// free name — this block keeps modeling, the others keep the family — and remove
        /// the record (geometry stays).
        /// </summary>
        public string Detach(Guid instanceId, out string error)
        {
            var load = new InstanceResult();
            if (!TryLoadInstance(instanceId, load, out var obj, out var rec))
            { error = load.Errors[0]; return null; }
            var product = ResolveDefinition(rec)?.Name ?? "Parametric block";
            // False booleans are left out, true ones show their nickname, choices their label, and
            // the rest their invariant text. Example: Width=900, Glazed=true, Handle=false with
            // product "Door" gives "Door Glazed 900".
            var suffix = string.Join(" ", rec.Params.Where(kv => kv.Value is not bool || (bool)kv.Value)
                .OrderBy(k => k.Key, StringComparer.Ordinal)
                .Select(kv => rec.Labels.TryGetValue(kv.Key, out var l) ? l : (kv.Value is bool ? kv.Key : Convert.ToString(kv.Value, CultureInfo.InvariantCulture))));
            var blockName = UniqueBlockName(Sanitize(product + " " + suffix));
            var current = obj.InstanceDefinition;
            var parts = current.GetObjects();
            var defIndex = Doc.InstanceDefinitions.Add(blockName, "Detached from parametric block variant " + current.Name,
                Point3d.Origin, parts.Select(p => p.Geometry.Duplicate()), parts.Select(p => p.Attributes.Duplicate()));
            if (defIndex < 0) { error = "could not create block " + blockName; return null; }
            if (!Doc.Objects.ReplaceInstanceObject(instanceId, defIndex)) { error = "could not swap the block definition"; return null; }
            // Rhino preserves the prior instance record — without this the detached
            // result stays a parametric block and REGENERATE would reattach it.
            var attr = Doc.Objects.FindId(instanceId).Attributes.Duplicate();
            RemoveRecord(attr);
            Doc.Objects.ModifyAttributes(instanceId, attr, true);
            // The old variant may now be unreferenced; purge it.
            PurgeIfUnused(current);
            error = null;
            return blockName;
        }

        static string Sanitize(string s)
        {
            // Anything other than letters, digits and " -_.×()" becomes a space, and runs of
            // spaces collapse: "Door 900/2100" becomes "Door 900 2100".
            var chars = s.Select(c => char.IsLetterOrDigit(c) || " -_.×()".IndexOf(c) >= 0 ? c : ' ').ToArray();
            return string.Join(" ", new string(chars).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }

        string UniqueBlockName(string name)
        {
            if (Doc.InstanceDefinitions.Find(name) == null) return name;
            // Tries "name (2)", "name (3)" and so on until one is free.
            for (var i = 2; ; i++)
                if (Doc.InstanceDefinitions.Find(name + " (" + i + ")") == null) return name + " (" + i + ")";
        }

        /// <summary>
        /// Instances sharing the given instance's definition — and, with
        /// <paramref name="sameConfiguration"/>, its variant hash. Same-configuration
        /// instances are guaranteed equal in GEOMETRY, not in state: per-object state is
        /// evaluated, so SELECTSIMILAR filters the results.
        /// </summary>
        public List<Guid> FindSimilar(Guid instanceId, bool sameConfiguration, string state = null)
        {
            var obj = Doc.Objects.FindId(instanceId);
            var rec = obj is null ? null : ReadInstance(obj, out _);
            if (rec is null) return new List<Guid>();
            return Instances()
                .Where(x => x.Item2.DefinitionId == rec.DefinitionId)
                .Where(x => !sameConfiguration || x.Item2.VariantHash == rec.VariantHash)
                .Where(x => state == null || InState(x.Item1, x.Item2, state))
                .Select(x => x.Item1.Id).ToList();
        }

        /// <summary>
        /// Effective per-instance state: BLOCKAUDIT
        /// and SELECTSTATE must agree with each other and with the manager — and the
        /// variant truth lives outside the instance record. Edited variants audit as
        /// edited-variant; everything else uses the recorded state.
        /// </summary>
        public static bool InState(InstanceObject obj, InstanceRecord rec, string state)
        {
            if (state == "edited-variant")
                return ReadVariant(obj.InstanceDefinition, out _) is { } v && IsVariantEdited(obj.InstanceDefinition, v);
            return rec.State == state;
        }

        /// <summary>
        /// The source travels with its variants: after a file split or a
        /// foreign .3dm, rebuild registry entries from the validated payloads every
        /// variant carries. Content-hash verified; nothing is auto-substituted on a name
        /// match. Returns the number of definitions recovered.
        /// </summary>
        public int RecoverDefinitionsFromVariants(List<string> errors)
        {
            var recovered = 0;
            foreach (var idef in Doc.InstanceDefinitions)
            {
                if (idef is null || idef.IsDeleted || !PBNames.IsVariantName(idef.Name)) continue;
                var record = ReadVariant(idef, out _);
                if (record?.Payload is null) continue;
                // Pairs already in the registry are skipped, so repeated calls recover each
                // definition only once.
                if (Registry.Find(record.DefinitionId, record.DefinitionHash) != null) continue;
                try
                {
                    var gh = Hashing.Decompress(record.Payload);
                    // The payload is verified against its hash before it is inspected or
                    // registered.
                    if (Hashing.DefinitionHash(gh) != record.DefinitionHash)
                    { errors.Add(idef.Name + ": payload doesn't match its definition hash"); continue; }
                    var sig = _solver.Inspect(gh, record.DefinitionHash, errors);
                    if (sig?.Meta is null) continue;
                    Registry.Add(new DefinitionRecord
                    {
                        Id = sig.Meta.Id, Version = sig.Meta.Version, Name = sig.Meta.Name, Units = sig.Meta.Units,
                        ContentHash = record.DefinitionHash, GhBytes = gh, ImportedUtc = DateTime.UtcNow,
                        Signature = sig,
                        SourcePath = "(recovered from " + idef.Name + ")",
                    });
                    recovered++;
                }
                catch (Exception e) { errors.Add(idef.Name + ": " + e.Message); }
            }
            return recovered;
        }

        public static InstanceRecord ReadInstance(RhinoObject obj, out string error)
        {
            error = null;
            if (obj is not InstanceObject) { error = "not a block instance"; return null; }
            if (!obj.Attributes.UserDictionary.TryGetDictionary("pb", out var d))
            { error = "not a parametric block"; return null; }
            return InstanceRecord.FromDictionary(d, out error);
        }

        /// <summary>True if the object is one of ours.</summary>
        public static bool IsPBInstance(RhinoObject obj)
            => obj is InstanceObject && obj.Attributes.UserDictionary.ContainsKey("pb");

        public static VariantRecord ReadVariant(InstanceDefinition idef, out string error)
        {
            error = null;
            if (!idef.UserDictionary.TryGetDictionary("pb", out var d))
            { error = "not a parametric block variant"; return null; }
            return VariantRecord.FromDictionary(d, out error);
        }

        // ---------------------------------------------------------------- record building

        /// <summary>Full record for a definition: defaults overridden by the given parameter values (and guides).</summary>
        public InstanceRecord NewRecord(DefinitionRecord definition, IReadOnlyDictionary<string, object> values,
            IReadOnlyDictionary<string, GeometryBase[]> guides, List<string> warnings)
        {
            var signature = SignatureOf(definition);
            var rec = new InstanceRecord { DefinitionId = definition.Id, DefinitionHash = definition.ContentHash };
            foreach (var input in signature.Inputs)
            {
                if (input.Kind == InputKind.Geometry)
                {
                    // Guide data is instance state, never a Grasshopper default.
                    GeometryBase[] guide = null;
                    if (guides != null && guides.TryGetValue(input.NickName, out var g) && g != null) guide = g;
                    // A missing or null guide falls back to the input's default. Geometry is
                    // duplicated, so the record shares no objects with the caller or the
                    // signature.
                    if (guide == null) guide = (GeometryBase[])input.Default ?? Array.Empty<GeometryBase>();
                    rec.Guides[input.NickName] = guide.Select(x => x.Duplicate()).ToArray();
                    continue;
                }
                var value = input.Default;
                // A null value keeps the default.
                if (values != null && values.TryGetValue(input.NickName, out var v) && v != null) value = v;
                SetValue(rec, input, value, warnings);
            }
            // Unknown keys only warn. Through WithChanges this includes stored values of inputs
            // the definition no longer has.
            if (values != null)
                foreach (var k in values.Keys)
                    if (signature.FindInput(k) is null) warnings.Add($"unknown parameter '{k}' ignored");
            return rec;
        }

        /// <summary>Apply changed values (and guides) to an existing instance's record, keeping the rest.</summary>
        public InstanceRecord WithChanges(DefinitionRecord definition, InstanceRecord current,
            IReadOnlyDictionary<string, object> values, IReadOnlyDictionary<string, GeometryBase[]> guides, List<string> warnings)
        {
            var merged = new Dictionary<string, object>(current.Params, StringComparer.Ordinal);
            if (values != null) foreach (var kv in values) merged[kv.Key] = kv.Value;
            var mergedGuides = new Dictionary<string, GeometryBase[]>(current.Guides, StringComparer.Ordinal);
            if (guides != null) foreach (var kv in guides) mergedGuides[kv.Key] = kv.Value;
            var rec = NewRecord(definition, merged, mergedGuides, warnings);
            // Hash and state are carried over; they are set again only after a variant succeeds.
            rec.VariantHash = current.VariantHash;
            rec.State = current.State;
            return rec;
        }

        static void SetValue(InstanceRecord rec, InputDefinition input, object value, List<string> warnings)
        {
            try
            {
                switch (input.Kind)
                {
                    case InputKind.Number:
                    {
                        var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                        // Clamped, then rounded to Decimals, with a warning only past half a step.
                        // With Decimals 2 and Max 10: 3.14159 becomes 3.14 silently, and 12
                        // becomes 10 with a warning.
                        var clamped = Math.Round(Clamp(d, input), input.Decimals);
                        if (Math.Abs(clamped - d) > Math.Pow(10, -input.Decimals) / 2 + 1e-12)
                            warnings.Add($"{input.NickName}: {d.ToString(CultureInfo.InvariantCulture)} adjusted to {clamped.ToString(CultureInfo.InvariantCulture)}");
                        rec.Params[input.NickName] = clamped;
                        break;
                    }
                    case InputKind.Integer:
                    {
                        var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                        // Math.Round rounds halves to even, so 2.5 becomes 2, and that warns.
                        var r = (int)Math.Round(Clamp(d, input));
                        if (Math.Abs(r - d) > 1e-9) warnings.Add($"{input.NickName}: {d.ToString(CultureInfo.InvariantCulture)} adjusted to {r}");
                        rec.Params[input.NickName] = r;
                        break;
                    }
                    case InputKind.Text:
                        rec.Params[input.NickName] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                        break;
                    case InputKind.Boolean:
                        // Strings go through bool.Parse, which accepts "true" or "false" in any
                        // case; other values go through Convert.
                        rec.Params[input.NickName] = value is string text ? bool.Parse(text) : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                        break;
                    case InputKind.Choice:
                    {
                        var s = Convert.ToString(value, CultureInfo.InvariantCulture);
                        var choice = FindChoice(input, s);
                        if (choice is null)
                        {
                            // An unknown choice falls back to the default, then to the first
                            // choice. With no choices at all, "" is stored.
                            choice = FindChoice(input, (string)input.Default) ?? input.Choices.FirstOrDefault();
                            warnings.Add($"{input.NickName}: unknown choice '{s}', using {choice?.Label}");
                        }
                        rec.Params[input.NickName] = choice?.Expression ?? "";
                        rec.Labels[input.NickName] = choice?.Label ?? "";
                        break;
                    }
                }
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
            {
                warnings.Add($"{input.NickName}: invalid value '{value}', using the default");
                // The retry runs only when the failing value is not the default object itself, so
                // a bad default gives two warnings and no endless recursion.
                if (value != input.Default) SetValue(rec, input, input.Default, warnings);
            }
        }

        static double Clamp(double d, InputDefinition input)
        {
            // A NaN bound means that side is unbounded.
            if (!double.IsNaN(input.Min)) d = Math.Max(d, input.Min);
            if (!double.IsNaN(input.Max)) d = Math.Min(d, input.Max);
            return d;
        }

        static ChoiceItem FindChoice(InputDefinition input, string value)
        {
            if (value == null) return null;
            // Match order is exact expression, then unquoted expression, then label ignoring case.
            return input.Choices.FirstOrDefault(c => c.Expression == value)
                ?? input.Choices.FirstOrDefault(c => Unquote(c.Expression) == value)
                ?? input.Choices.FirstOrDefault(c => string.Equals(c.Label, value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The GH text-panel form of a choice is quoted ("a;b;c"); accept the bare form too.</summary>
        static string Unquote(string s)
            => s != null && s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        Dictionary<string, object> SolverValues(InstanceRecord rec)
        {
            var values = new Dictionary<string, object>(rec.Params, StringComparer.Ordinal);
            // Guides share the key space with values; a guide overwrites a value with the same
            // nickname.
            foreach (var g in rec.Guides) values[g.Key] = g.Value;
            return values;
        }

        /// <summary>
        /// Document units and layer context are hashed too, so changing model units or the home
        /// layer gives a new variant hash.
        /// </summary>
        public string VariantHashOf(InstanceRecord rec)
            => Hashing.VariantHash(rec.DefinitionId, rec.DefinitionHash, rec.Params, rec.Guides, Doc.ModelUnitSystem,
                LayerContext(rec));

        /// <summary>Variant cardinality: top-level named-layer names in the
        /// variant name, home layer otherwise — variants with different layer behavior
        /// must never collide automatically, but a private variant's home layer doesn't
        /// fragment a shared one.</summary>
        string LayerContext(InstanceRecord rec)
        {
            var def = Registry.Find(rec.DefinitionId, rec.DefinitionHash);
            // A definition not in the registry gets the home-layer context.
            return def is not null && OutputLayers.UsesNamedLayers(SignatureOf(def))
                ? "layers=named" : "layers=home:" + HomeLayer;
        }

        // --------------------------------------------------- THE transaction

        /// <summary>
        /// Hash, look up, and build (solve + swap in) the variant instance definition
        /// if it doesn't exist yet; each output lands on its layer.
        /// </summary>
        public VariantResult GetOrCreateVariant(DefinitionRecord definition, InstanceRecord rec, bool rebuild = false)
        {
            var result = new VariantResult { VariantHash = VariantHashOf(rec) };
            // The name carries only the first 10 hex characters, so a name match is confirmed
            // against the full hash stored on the variant before it is reused.
            var name = PBNames.VariantName(definition.Name, result.VariantHash.Substring(0, 10));

            var existing = Doc.InstanceDefinitions.Find(name);
            if (existing != null && !existing.IsDeleted && !rebuild)
            {
                var v = ReadVariant(existing, out var why);
                if (v != null && v.VariantHash == result.VariantHash)
                {
                    // An edited variant is precious and advertised as
                    // reusable to other blocks — surface that it is stale.
                    if (IsVariantEdited(existing, v))
                        result.Warnings.Add($"variant {name} was edited with BlockEdit; run PBRegenerate to restore it");
                    result.Index = existing.Index;
                    result.Reused = true;
                    return result;
                }
                // An unreadable variant or a prefix clash is rebuilt in place under the same name
                // and index.
                if (v == null) result.Warnings.Add($"{name}: {why}; rebuilding it");
                else result.Warnings.Add($"{name}: hash collision with a different configuration; rebuilding it");
            }

            var script = definition.GhBytes;
            var solve = _solver.Solve(script, definition.ContentHash, SolverValues(rec));
            result.Messages.AddRange(solve.Messages);
            result.Warnings.AddRange(solve.Warnings);
            if (!solve.Ok) { result.Errors.AddRange(solve.Errors); return result; }

            var outputs = CollectOutputs(definition, solve, result.Warnings);
            var geometry = outputs.Select(o => o.Geometry).ToList();
            var signature = SignatureOf(definition);
            var attributes = outputs.Select(o => OutputLayers.AttributesFor(
                OutputLayers.Ensure(Doc, OutputLayers.PathFor(signature, o.OutputNickName, HomeLayer)))).ToList();
            if (geometry.Count == 0)
            {
                result.Errors.Add("the solve produced no geometry");
                return result;
            }

            // Each variant carries the compressed definition and its hashes, which is what
            // RecoverDefinitionsFromVariants rebuilds registry entries from.
            var variant = new VariantRecord
            {
                DefinitionId = definition.Id,
                DefinitionHash = definition.ContentHash,
                DefinitionName = definition.Name,
                DefinitionVersion = definition.Version,
                VariantHash = result.VariantHash,
                Params = new Dictionary<string, object>(rec.Params, StringComparer.Ordinal),
                DocUnits = (int)Doc.ModelUnitSystem,
                Payload = Hashing.Compress(script),
                Messages = new List<string>(solve.Messages),
            };

            int defIndex;
            if (existing != null && !existing.IsDeleted)
            {
                defIndex = existing.Index;
                // Reusing the index through ModifyGeometry keeps instances that already point at
                // this definition on it.
                if (!Doc.InstanceDefinitions.ModifyGeometry(defIndex, geometry, attributes))
                { result.Errors.Add("could not replace the geometry of " + name); return result; }
            }
            else
            {
                defIndex = Doc.InstanceDefinitions.Add(name,
                    "Parametric Blocks variant of " + definition.Name + " v" + definition.Version,
                    Point3d.Origin, geometry, attributes);
                if (defIndex < 0) { result.Errors.Add("could not create block definition " + name); return result; }
            }

            var idef = Doc.InstanceDefinitions[defIndex];
            // The checksum is taken from the definition as stored, so IsVariantEdited compares it
            // with the same kind of geometry later.
            variant.GeomChecksum = Hashing.GeometryChecksum(idef.GetObjects().Select(o => o.Geometry));
            idef.UserDictionary.Set("pb", variant.ToDictionary());

            result.Index = defIndex;
            return result;
        }

        /// <summary>
        /// Place one configured block: variant, instance, record.
        /// The caller sets the transform.
        /// </summary>
        public InstanceResult Place(DefinitionRecord definition, Transform xform,
            IReadOnlyDictionary<string, object> values = null,
            IReadOnlyDictionary<string, GeometryBase[]> guides = null,
            ObjectAttributes attributes = null)
        {
            var result = new InstanceResult();
            var rec = NewRecord(definition, values, guides, result.Warnings);
            var variant = GetOrCreateVariant(definition, rec);
            result.Variant = variant;
            result.Warnings.AddRange(variant.Warnings);
            if (!variant.Ok) { result.Errors.AddRange(variant.Errors); return result; }

            // Hash and "ok" state are written only after the variant succeeds.
            rec.VariantHash = variant.VariantHash;
            rec.State = "ok";
            // The caller's attributes are duplicated, never modified.
            var attr = attributes?.Duplicate() ?? Doc.CreateDefaultAttributes();
            WriteRecord(attr, definition, rec);
            result.InstanceId = Doc.Objects.AddInstanceObject(variant.Index, xform, attr);
            result.Ok = result.InstanceId != Guid.Empty;
            if (!result.Ok) result.Errors.Add("could not add the block instance");
            else OnInstanceWritten(result.InstanceId);
            result.Record = rec;
            return result;
        }

        /// <summary>
        /// Change an instance's state and commit it. Transform and
        /// attributes survive — only the definition reference and the record change.
        /// </summary>
        public InstanceResult Update(Guid instanceId, IReadOnlyDictionary<string, object> values = null,
            IReadOnlyDictionary<string, GeometryBase[]> guides = null, bool rebuild = false)
        {
            var result = new InstanceResult { InstanceId = instanceId };
            if (!TryLoadInstance(instanceId, result, out var obj, out var rec)) return result;

            var definition = ResolveDefinition(rec);
            if (definition == null)
            {
                result.Errors.Add($"its Parametric Block Definition ({rec.DefinitionId}) is not in this document");
                // The stale state is communicated proactively.
                if (rec.State != "missing-definition")
                {
                    rec.State = "missing-definition";
                    // A null definition makes WriteRecord keep the definition keys already on the
                    // object.
                    SaveRecord(obj, null, rec);
                }
                return result;
            }

            var next = WithChanges(definition, rec, values, guides, result.Warnings);
            var variant = GetOrCreateVariant(definition, next, rebuild);
            result.Variant = variant;
            result.Warnings.AddRange(variant.Warnings);

            if (!variant.Ok)
            {
                // Last good outputs stay; state and diagnostics update proactively.
                result.Errors.AddRange(variant.Errors);
                // The instance keeps its current variant; only the record is marked stale and
                // carries the errors.
                next.State = "stale";
                next.Errors = new List<string>(variant.Errors);
                SaveRecord(obj, definition, next);
                result.Record = next;
                return result;
            }

            return ApplyVariant(obj, definition, next, variant, result);
        }

        bool TryLoadInstance(Guid instanceId, InstanceResult result, out InstanceObject obj, out InstanceRecord rec)
        {
            obj = Doc.Objects.FindId(instanceId) as InstanceObject;
            rec = obj is null ? null : ReadInstance(obj, out _);
            if (rec is null)
            {
                result.Errors.Add(obj is null ? "object not found" : "not a parametric block");
                return false;
            }
            if (obj.IsReference)
            { result.Errors.Add("reference object (worksession or linked file): edit it in its own file"); return false; }
            return true;
        }

        InstanceResult ApplyVariant(InstanceObject obj, DefinitionRecord definition, InstanceRecord rec,
            VariantResult variant, InstanceResult result)
        {
            rec.VariantHash = variant.VariantHash;
            rec.State = "ok";
            rec.Errors.Clear();

            var current = obj.InstanceDefinition;
            // Same index means the variant was reused: no swap and no purge.
            if (current.Index != variant.Index)
            {
                if (!Doc.Objects.ReplaceInstanceObject(obj.Id, variant.Index))
                { result.Errors.Add("could not swap the block definition"); return result; }
                result.Swapped = true;
            }

            // Looked up again by id, so the attributes written belong to the object after any
            // swap.
            SaveRecord(Doc.Objects.FindId(obj.Id), definition, rec);
            OnInstanceWritten(obj.Id);
            // Purge happens after the record is saved and only when a swap happened.
            if (result.Swapped) PurgeIfUnused(current);
            result.Record = rec;
            result.Ok = true;
            return result;
        }

        /// <summary>
        /// After a swap, a variant definition that no instance references is
        /// an orphan — rebuilds reap it here the moment the swap lands, so transient
        /// variants never accumulate. Only variant definitions are considered, and
        /// never one others still reference.
        /// </summary>
        void PurgeIfUnused(InstanceDefinition idef)
        {
            if (!PurgeOnRecompute) return;
            if (idef is null || idef.IsDeleted || !PBNames.IsVariantName(idef.Name)) return;
            if (idef.GetReferences(1).Length == 0)
                Doc.InstanceDefinitions.Delete(idef.Index, quiet: true, allowNested: true);
        }

        /// <summary>
        /// PBPURGE: remove variant definitions with zero remaining instance
        /// references, in a single pass. Returns the number removed.
        /// </summary>
        public int PurgeUnused()
        {
            var removed = 0;
            foreach (var idef in Doc.InstanceDefinitions.Where(d =>
                         d is not null && !d.IsDeleted && PBNames.IsVariantName(d.Name)).ToList())
            {
                if (idef.GetReferences(1).Length == 0
                    && Doc.InstanceDefinitions.Delete(idef.Index, quiet: true, allowNested: true))
                    removed++;
            }
            return removed;
        }

        /// <summary>
        /// Extract the current guides of one parameter (null = all of them) as ordinary
        /// objects: guides are stored in definition coordinates and units, so
        /// they are scaled to document units and carried by the instance transform.
        /// </summary>
        public List<Guid> ExtractGeometry(Guid instanceId, string parameter, ObjectAttributes attributes, out string error)
        {
            var load = new InstanceResult();
            if (!TryLoadInstance(instanceId, load, out var obj, out var rec)) { error = load.Errors[0]; return null; }
            var definition = ResolveDefinition(rec);
            if (definition == null) { error = "its Parametric Block Definition is not in this document"; return null; }
            var sig = SignatureOf(definition);
            var guideNames = sig.GeometryInputs.Select(i => i.NickName).ToList();
            if (guideNames.Count == 0) { error = definition.Name + " has no geometry parameters"; return null; }
            if (parameter != null && !guideNames.Contains(parameter))
            { error = definition.Name + " has no geometry parameter '" + parameter + "'"; return null; }

            // The same unit scale and placement the guide editor uses, so extracted guides land
            // where they were edited.
            var toWorld = obj.InstanceXform * Transform.Scale(Point3d.Origin, DefinitionUnits.ToDocument(definition.Units, Doc));
            var added = new List<Guid>();
            // A null parameter means every geometry input; an input with no stored guides adds
            // nothing.
            foreach (var g in parameter != null ? new List<string> { parameter } : guideNames)
                if (rec.Guides.TryGetValue(g, out var parts))
                    foreach (var p in parts)
                    {
                        var part = p.Duplicate();
                        part.Transform(toWorld);
                        var id = Doc.Objects.Add(part, attributes?.Duplicate() ?? Doc.CreateDefaultAttributes());
                        if (id != Guid.Empty) added.Add(id);
                    }
            error = null;
            return added;
        }

        /// <summary>
        /// REGENERATE: re-derive one instance under the CURRENT definition
        /// and document units — swap or rebuild the variant — without changing anything else. RECOMPUTE is the same operation at block scope.
        /// </summary>
        public InstanceResult Regenerate(Guid instanceId, bool rebuild = true)
            => Update(instanceId, null, null, rebuild);

        // ---------------------------------------------------------------- record plumbing

        void SaveRecord(RhinoObject obj, DefinitionRecord definition, InstanceRecord rec)
        {
            var attr = obj.Attributes.Duplicate();
            WriteRecord(attr, definition, rec);
            Doc.Objects.ModifyAttributes(obj.Id, attr, true);
        }

        /// <summary>
        /// Write the record plus the planning metadata mirror: UserText
        /// keys for the definition, its version, each parameter and a non-ok state —
        /// so plans can read/filter instances without decompressing gh.bin.
        /// </summary>
        public static void WriteRecord(ObjectAttributes attr, DefinitionRecord definition, InstanceRecord rec)
        {
            // without its definition, the block keeps the definition keys it was written with
            var name = definition?.Name ?? attr.GetUserString("PB.Definition");
            var version = definition?.Version.ToString(CultureInfo.InvariantCulture) ?? attr.GetUserString("PB.Version");
            RemoveRecord(attr);
            attr.UserDictionary.Set("pb", rec.ToDictionary());
            // With neither a definition nor earlier keys, no definition keys are written.
            if (name != null)
            {
                attr.SetUserString("PB.Definition", name);
                attr.SetUserString("PB.Version", version);
            }
            foreach (var kv in rec.Params.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                var display = rec.Labels.TryGetValue(kv.Key, out var l) ? l
                    : kv.Value is double d ? d.ToString(CultureInfo.InvariantCulture)
                    : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                attr.SetUserString("PB." + kv.Key, display);
            }
            // "ok" is not mirrored; RemoveRecord has already cleared any earlier state key.
            if (rec.State != "ok") attr.SetUserString("PB.State", rec.State);
        }

        /// <summary>
        /// Remove the record and its planning mirror (userstrings keyed by the
        /// reserved prefix).
        /// </summary>
        public static void RemoveRecord(ObjectAttributes attr)
        {
            attr.UserDictionary.Remove("pb");
            // The prefix match is ordinal, so only keys starting with exactly "PB." are removed.
            foreach (var key in attr.GetUserStrings().AllKeys)
                if (key.StartsWith("PB.", StringComparison.Ordinal))
                    attr.DeleteUserString(key);
        }

        /// <summary>
        /// BLOCKAUDIT: true if the variant instance definition no
        /// longer matches the checksum recorded when its outputs were built — someone
        /// ran BlockEdit on it. Records without a current checksum are never flagged.
        /// </summary>
        public static bool IsVariantEdited(InstanceDefinition idef, VariantRecord variant)
            => Hashing.IsCurrentChecksum(variant.GeomChecksum)
               && variant.GeomChecksum != Hashing.GeometryChecksum(idef.GetObjects().Select(o => o.Geometry));

        // ---------------------------------------------------------------- queries

        public IEnumerable<(InstanceObject, InstanceRecord)> Instances()
            => Doc.Objects.OfType<InstanceObject>()
                .Where(IsPBInstance)
                .Select(o => (o, ReadInstance(o, out _)))
                .Where(x => x.Item2 != null);

        public IEnumerable<(InstanceDefinition, VariantRecord)> Variants()
            => Doc.InstanceDefinitions
                .Where(d => d is not null && !d.IsDeleted && PBNames.IsVariantName(d.Name))
                .Select(d => (d, ReadVariant(d, out _)))
                .Where(x => x.Item2 != null);

        /// <summary>Solve one instance and return collected geometry without touching the document (preview).</summary>
        public SolveResult PreviewGeometry(DefinitionRecord definition, InstanceRecord rec,
            out List<(string OutputNickName, GeometryBase Geometry)> geometry)
        {
            var solve = _solver.Solve(definition.GhBytes, definition.ContentHash, SolverValues(rec));
            // A failed solve gives empty geometry; scaling warnings go into the solve's own
            // warnings.
            geometry = solve.Ok ? CollectOutputs(definition, solve, solve.Warnings) : new List<(string, GeometryBase)>();
            return solve;
        }

        List<(string OutputNickName, GeometryBase Geometry)> CollectOutputs(DefinitionRecord definition, SolveResult solve, List<string> warnings)
        {
            var collected = new List<(string, GeometryBase)>();
            // Definition geometry arrives in its declared units and is scaled to document
            // units before it enters the shared variant; the record
            // keeps the definition's own numbers either way.
            var scale = DefinitionUnits.ToDocument(definition.Units, Doc);
            var toDocument = Transform.Scale(Point3d.Origin, scale);
            foreach (var output in SignatureOf(definition).Outputs)
            {
                // Outputs follow the signature's order; outputs missing from the solve are
                // skipped.
                if (!solve.Outputs.TryGetValue(output.NickName, out var parts)) continue;
                foreach (var g in parts)
                {
                    var geo = g.Duplicate();
                    // A scale of 1 skips the transform. A part that can't be scaled is dropped
                    // with a warning instead of entering the variant at the wrong size.
                    if (scale != 1.0 && !geo.Transform(toDocument))
                        warnings.Add($"{output.NickName}: could not scale a {geo.ObjectType}");
                    else collected.Add((output.NickName, geo));
                }
            }
            return collected;
        }
    }
}
