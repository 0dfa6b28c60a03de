/*
 * Rhino commands that import, export and version Parametric Block Definitions, which are stored as
 * embedded .gh files, and that edit their blocks. Import and update share one path: GetGhPath
 * picks the file, and ImportFile reads its bytes and has the engine inspect them. It optionally
 * completes a missing PB:META and then registers the definition. PBUpdate then hands the imported
 * record to DefinitionUpdate, which migrates matching blocks through BulkRun. PBEdit starts an
 * edit session that lives in EditMode.Current, and PBEditDone or PBEditCancel end it later. Each
 * command gets its engine from ParamBlocksPlugin.Instance.EngineFor(doc).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using ParamBlocks.Core;

namespace ParamBlocks.Commands
{
    internal static class CommandHelpers
    {
        /// <summary>
        /// Prints messages first, indented and unprefixed, then warnings, then errors, each tagged
        /// with the prefix; a null collection counts as empty, so callers may pass null for
        /// warnings or messages.
        /// </summary>
        public static void Report(string prefix, IEnumerable<string> errors,
            IEnumerable<string> warnings = null, IEnumerable<string> messages = null)
        {
            foreach (var m in messages ?? Enumerable.Empty<string>()) RhinoApp.WriteLine("  " + m);
            foreach (var w in warnings ?? Enumerable.Empty<string>()) RhinoApp.WriteLine(prefix + " warning: " + w);
            foreach (var e in errors ?? Enumerable.Empty<string>()) RhinoApp.WriteLine(prefix + " error: " + e);
        }

        // The Parametric Block Definitions in the document (latest version of each), by name.
        public static List<DefinitionRecord> Definitions(PBEngine engine)
            => engine.Registry.Definitions.Select(f => f.Id).Distinct()
                .Select(engine.Registry.Latest)
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // A Parametric Block Definition in the document, chosen by name (command-line prompt).
        public static DefinitionRecord PickDefinition(PBEngine engine, string prompt)
        {
            var all = Definitions(engine);
            if (all.Count == 0) { RhinoApp.WriteLine("No Parametric Block Definitions in this document. Run PBImport first."); return null; }
            var get = new GetString();
            get.SetCommandPrompt(prompt + " (" + string.Join(", ", all.Select(f => f.Name)) + ")");
            // Definitions sorts by name ignoring case, so the default answer is the alphabetically
            // first definition.
            get.SetDefaultString(all[0].Name);
            if (get.Get() != GetResult.String) return null;
            // Surrounding whitespace and then quotes are stripped, so a quoted name also matches;
            // the not-found message echoes the raw input, quotes included.
            var found = engine.Registry.FindByName(get.StringResult().Trim().Trim('"'));
            if (found == null) RhinoApp.WriteLine("No Parametric Block Definition named '" + get.StringResult() + "'.");
            return found;
        }

        // The .gh a -command mode should import or export: typed (no dialog, for scripts),
        // or picked with a native dialog in interactive mode.
        public static string GetGhPath(RunMode mode, string title, bool save, string defaultName = null)
        {
            // Every mode other than Scripted, Interactive included, uses a native dialog; a
            // cancelled dialog returns null, which the commands turn into Result.Cancel.
            if (mode != RunMode.Scripted)
            {
                if (save)
                {
                    var save_dialog = new SaveFileDialog
                    {
                        Filter = "Grasshopper definition (*.gh)|*.gh", FileName = defaultName ?? "", Title = title
                    };
                    return save_dialog.ShowSaveDialog() ? save_dialog.FileName : null;
                }
                var open = new OpenFileDialog { Filter = "Grasshopper definition (*.gh)|*.gh", Title = title };
                return open.ShowOpenDialog() ? open.FileName : null;
            }
            var get = new GetString();
            get.SetCommandPrompt(title + " (.gh path)");
            // GetLiteralString takes the whole typed line, so a path with spaces needs no quotes;
            // quotes are still removed if given.
            return get.GetLiteralString() == GetResult.String ? get.StringResult().Trim().Trim('"') : null;
        }

        // Parametric Blocks picked for a command, or all of them with the "All" option;
        // pre-selection and group selection are allowed.
        public static List<InstanceObject> GetInstances(string prompt, bool allowAll, out bool all)
        {
            all = false;
            var go = new GetObject();
            go.SetCommandPrompt(prompt);
            go.GeometryFilter = ObjectType.InstanceReference;
            // Only Parametric Block instances pass, and objects with IsReference set are excluded;
            // the All branch below applies the same test.
            go.SetCustomGeometryFilter((obj, g, ci) => PBEngine.IsPBInstance(obj) && !obj.IsReference);
            // When All is not offered the index is -1, which OptionIndex never returns, so the All
            // branch cannot run.
            int all_index = allowAll ? go.AddOption("All") : -1;
            go.EnablePreSelect(true, true);
            go.GroupSelect = true;
            // At least one object, with no upper limit.
            var result = go.GetMultiple(1, 0);
            if (result == GetResult.Option && go.OptionIndex() == all_index)
            {
                all = true;
                // All searches RhinoDoc.ActiveDoc rather than a document passed in by the caller.
                return RhinoDoc.ActiveDoc.Objects.OfType<InstanceObject>().Where(o => PBEngine.IsPBInstance(o) && !o.IsReference).ToList();
            }
            // Cancel, or any result that is not objects, gives an empty list with all left false.
            return result != GetResult.Object ? new List<InstanceObject>() : go.Objects().Select(o => o.Object()).OfType<InstanceObject>().ToList();
        }

        public static Result Fail(string message) { RhinoApp.WriteLine(message); return Result.Failure; }

        // Imports a .gh file: completes its PB:META (asking, or listing the missing lines with -),
        // then inspects and imports it. Returns the record, or null (with the errors already reported).
        public static DefinitionRecord ImportFile(PBEngine engine, string path, RunMode mode = RunMode.Interactive, bool complete = true)
        {
            // The file must exist and end in .gh (any case) before any bytes are read; both
            // failures return null after printing a reason.
            if (!File.Exists(path)) { RhinoApp.WriteLine("File not found: " + path); return null; }
            if (!path.EndsWith(".gh", StringComparison.OrdinalIgnoreCase))
            { RhinoApp.WriteLine("Only binary .gh files can be embedded (not .ghx)."); return null; }
            var bytes = File.ReadAllBytes(path);
            var errors = new List<string>();
            var warnings = new List<string>();
            // Inspect fills errors and warnings and returns the signature whose Meta lists the
            // missing keys.
            var sig = engine.Inspect(bytes, errors, warnings);
            // Only missing PB:META: offer to write it in (what the user would type anyway).
            // Any other META error is reported below.
            if (complete && DefinitionMeta.OnlyMissing(sig, errors))
            {
                // Null means declined, failed or not interactive; the missing-META errors are then
                // reported. Otherwise the META is now complete, so those errors are cleared.
                bytes = CompleteMeta(engine, path, bytes, sig.Meta.Missing, mode);
                if (bytes == null) { Report("PBImport", errors); return null; }
                errors.Clear();
            }
            if (errors.Count > 0) { Report("PBImport", errors); return null; }
            // Inspection warnings are dropped here, so the list printed below holds only what
            // ImportDefinition adds.
            warnings.Clear();
            // Comparing counts tells a new record from one already present: with 3 records before
            // and 3 after, the message says "Already in the document:".
            var before = engine.Registry.Definitions.Count;
            var added = engine.ImportDefinition(bytes, path, errors, warnings);
            // Warnings are printed even when the import then fails.
            foreach (var w in warnings) RhinoApp.WriteLine("PBImport warning: " + w);
            if (added == null) { Report("PBImport", errors); return null; }
            var sig2 = added.Signature;
            RhinoApp.WriteLine(string.Format("{0} Parametric Block Definition \"{1}\" v{2} ({3}): {4} parameters, {5} outputs.",
                engine.Registry.Definitions.Count > before ? "Imported" : "Already in the document:",
                added.Name, added.Version, added.Units, sig2.Inputs.Count, sig2.Outputs.Count));
            foreach (var dep in sig2.Dependencies) RhinoApp.WriteLine("  depends on " + dep);
            engine.Doc.Modified = true;
            return added;
        }

        // PBImport's answer to a definition without PB:META: say what it would write and,
        // once confirmed, write it into the file.
        private static byte[] CompleteMeta(PBEngine engine, string path, byte[] bytes, IReadOnlyList<string> missing, RunMode mode)
        {
            var file = Path.GetFileName(path);
            var name = DefinitionMeta.NameFromFile(path);
            var units = DefinitionMeta.UnitsFor(engine.Doc.ModelUnitSystem);
            // One line per missing key. Any key other than name, id or version is treated as
            // units, and units shows "?" when UnitsFor has no answer for this document's unit
            // system.
            var lines = missing.Select(key => key == "name" ? "name: " + name + "   (from the file name)"
                : key == "id" ? "id: a new GUID   (never changes; how later versions find this definition)"
                : key == "version" ? "version: 1"
                : units != null ? "units: " + units + "   (this document's units; change it if the definition was modelled in others)"
                : "units: ?   (set it yourself: mm, cm, m, in or ft)").ToList();
            // Outside interactive mode nothing is written: the lines are printed with a newly
            // generated GUID in place of the placeholder, and null makes the import fail.
            if (mode != RunMode.Interactive)
            {
                RhinoApp.WriteLine("PBImport: the PB:META of {0} is incomplete. Add these lines (or run PBImport without the dash to have them added):", file);
                foreach (var line in lines) RhinoApp.WriteLine("  " + line.Replace("a new GUID", Guid.NewGuid().ToString("D")));
                return null;
            }
            // Any answer but Yes returns null and leaves the file untouched.
            if (Dialogs.ShowMessage("\"" + file + "\" needs these PB:META lines to become a Parametric Block Definition:\n\n  "
                + string.Join("\n  ", lines) + "\n\nAdd them to the file and import it?",
                "Import Parametric Block Definition", ShowMessageButton.YesNo, ShowMessageIcon.Question) != ShowMessageResult.Yes)
                return null;
            var written = new List<string>();
            try
            {
                // The engine lists what it added in written; a null result means nothing was
                // completed, and the original bytes go on to import.
                var completed = engine.CompleteMeta(bytes, name, units, written);
                if (completed == null) return bytes;
                // The .gh on disk is overwritten before import, so the source file itself carries
                // the new META; a write error falls into the catch and the import stops.
                File.WriteAllBytes(path, completed);
                RhinoApp.WriteLine("Added to the PB:META of {0}: {1}.", file, string.Join("; ", written));
                return completed;
            }
            catch (Exception exception) { RhinoApp.WriteLine("PBImport: could not update {0}: {1}", path, exception.Message); return null; }
        }
    }

    public class PBImportCommand : Command
    {
        public override string EnglishName => "PBImport";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var path = CommandHelpers.GetGhPath(mode, "Import Parametric Block Definition", false);
            if (path == null) return Result.Cancel;
            var engine = ParamBlocksPlugin.Instance.EngineFor(doc);
            // Null from ImportFile means the errors were already printed, so only Failure is
            // returned.
            return CommandHelpers.ImportFile(engine, path, mode) != null ? Result.Success : Result.Failure;
        }
    }

    public class PBExportCommand : Command
    {
        public override string EnglishName => "PBExport";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var engine = ParamBlocksPlugin.Instance.EngineFor(doc);
            // Definitions held only by variants are restored first so they appear in the pick
            // list; the list argument is a new one and is not read afterwards.
            engine.RecoverDefinitionsFromVariants(new List<string>());
            var record = CommandHelpers.PickDefinition(engine, "Parametric Block Definition to export");
            if (record == null) return Result.Cancel;
            // The save dialog suggests the definition name plus .gh.
            var path = CommandHelpers.GetGhPath(mode, "Export Parametric Block Definition", true, record.Name + ".gh");
            if (path == null) return Result.Cancel;
            // Writes the embedded .gh bytes as they are stored, replacing any file at that path.
            File.WriteAllBytes(path, record.GhBytes);
            RhinoApp.WriteLine("Exported \"{0}\" v{1} to {2}", record.Name, record.Version, path);
            return Result.Success;
        }
    }

    public class PBUpdateCommand : Command
    {
        public override string EnglishName => "PBUpdate";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var path = CommandHelpers.GetGhPath(mode, "New version of a Parametric Block Definition", false);
            if (path == null) return Result.Cancel;
            var engine = ParamBlocksPlugin.Instance.EngineFor(doc);
            engine.RecoverDefinitionsFromVariants(new List<string>());
            // complete: false makes a file without full PB:META fail here instead of being
            // rewritten, and the record it imports becomes the migration target.
            var target = CommandHelpers.ImportFile(engine, path, mode, complete: false);
            if (target == null) return Result.Failure;
            return DefinitionUpdate.Run(engine, target) ? Result.Success : Result.Failure;
        }
    }

    /// <summary>Migrates every block of a Parametric Block Definition in the document to the
    /// given version.</summary>
    internal static class DefinitionUpdate
    {
        /// <summary>
        /// Selects blocks that do not come from references, whose DefinitionId matches the target
        /// and whose DefinitionHash differs from its ContentHash, so blocks already on that content
        /// are skipped. Returns true when none need updating, and otherwise only if none failed.
        /// </summary>
        public static bool Run(PBEngine engine, DefinitionRecord target)
        {
            var doc = engine.Doc;
            var ids = engine.Instances()
                .Where(x => !x.Item1.IsReference && x.Item2.DefinitionId == target.Id && x.Item2.DefinitionHash != target.ContentHash)
                .Select(x => x.Item1.Id).ToList();
            if (ids.Count == 0)
            {
                RhinoApp.WriteLine("\"{0}\" v{1} is in the document. No blocks to update.", target.Name, target.Version);
                return true;
            }
            // Warnings are counted by text, so a warning raised by 5 blocks prints once as "text
            // (5×)".
            var warnings = new Dictionary<string, int>();
            // BulkRun calls MigrateToDefinition for each id and passes each result to the
            // callback, so errors are printed block by block as they occur.
            var outcome = BulkRun.Run("Updating " + target.Name, ids,
                id => engine.MigrateToDefinition(id, target),
                r =>
                {
                    if (!r.Ok) CommandHelpers.Report("PBUpdate", r.Errors);
                    foreach (var w in r.Warnings) warnings[w] = warnings.TryGetValue(w, out var n) ? n + 1 : 1;
                });
            foreach (var kv in warnings) RhinoApp.WriteLine("  {0} ({1}×)", kv.Key, kv.Value);
            RhinoApp.WriteLine("\"{0}\" → v{1}: {2} blocks updated{3}{4}.", target.Name, target.Version,
                outcome.Ok,
                outcome.Failed > 0 ? ", " + outcome.Failed + " failed (kept their previous version)" : "",
                outcome.NotProcessed > 0 ? ", " + outcome.NotProcessed + " not processed (Esc)" : "");
            doc.Views.Redraw();
            // Blocks left unprocessed after Esc do not count as failures.
            return outcome.Failed == 0;
        }
    }

    public class PBInfoCommand : Command
    {
        public override string EnglishName => "PBInfo";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The text is built once for the clipboard, while Lines supplies the same report for
            // the command line.
            var text = Diagnostics.Text(doc);
            foreach (var line in Diagnostics.Lines(doc)) RhinoApp.WriteLine(line);
            if (Diagnostics.CopyToClipboard(text))
                RhinoApp.WriteLine("Copied to the clipboard: paste it into a bug report or feature request.");
            return Result.Success;
        }
    }

    public class PBEditCommand : Command
    {
        public override string EnglishName => "PBEdit";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var go = new GetObject();
            go.SetCommandPrompt("Select a parametric block to edit");
            go.GeometryFilter = ObjectType.InstanceReference;
            go.SetCustomGeometryFilter((obj, g, ci) => PBEngine.IsPBInstance(obj) && !obj.IsReference);
            go.EnablePreSelect(true, true);
            if (go.Get() != GetResult.Object) return Result.Cancel;
            var id = go.Object(0).ObjectId;

            // Editing starts with a geometry parameter; scripts name the one to start at.
            var engine = ParamBlocksPlugin.Instance.EngineFor(doc);
            // When the stored definition cannot be resolved, geometry_inputs stays null and the
            // code skips both the page shortcut and the scripted prompt.
            var record = engine.ResolveDefinition(PBEngine.ReadInstance(doc.Objects.FindId(id), out _));
            var geometry_inputs = record == null ? null
                : engine.SignatureOf(record).GeometryInputs.Select(i => i.NickName).ToList();
            // True only when a definition was resolved and it has no geometry inputs.
            if (geometry_inputs?.Count == 0)
            {
                // No geometry parameter to edit: select the block and open its page instead.
                doc.Objects.UnselectAll();
                doc.Objects.Select(id);
                ShowParametricBlockPage();
                return Result.Nothing;
            }
            string start_at = null;
            // Only scripted runs choose a starting parameter, defaulting to the first one;
            // interactive runs pass null.
            if (mode == RunMode.Scripted && geometry_inputs != null)
            {
                start_at = geometry_inputs[0];
                if (RhinoGet.GetString("Geometry parameter to edit (" + string.Join(", ", geometry_inputs) + ")", true, ref start_at) != Result.Success)
                    return Result.Cancel;
                // Contains compares exactly, so the name must match the nickname's case.
                if (!geometry_inputs.Contains(start_at))
                    return CommandHelpers.Fail("PBEdit: " + record.Name + " has no geometry parameter '" + start_at + "'.");
            }
            doc.Objects.UnselectAll();
            if (!EditMode.Begin(doc, id, start_at, out var error))
                return CommandHelpers.Fail("PBEdit: " + error);
            return Result.Success;
        }

        // Once the command has finished, the Object Properties panel shows the block's page.
        private static void ShowParametricBlockPage()
        {
            // The handler removes itself before doing any work, so it runs once, on the first idle
            // after the command ends. If the properties-page script fails, it falls back to
            // opening the Object Properties panel.
            EventHandler once = null;
            once = (s, e) =>
            {
                RhinoApp.Idle -= once;
                if (!RhinoApp.RunScript("_-PropertiesPage _ParametricBlock", false))
                    Panels.OpenPanel(PanelIds.ObjectProperties);
            };
            RhinoApp.Idle += once;
        }
    }

    public class PBEditDoneCommand : Command
    {
        public override string EnglishName => "PBEditDone";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // EditMode.Current is the edit session that PBEdit started, shared by this command and
            // PBEditCancel.
            if (EditMode.Current == null) return CommandHelpers.Fail("No parametric block is being edited.");
            // The name is read before Done, so it is available for the messages whatever Done does
            // to the session.
            var name = EditMode.Current.Definition.Name;
            var result = EditMode.Done();
            CommandHelpers.Report("PBEditDone", result.Errors, result.Warnings.Distinct(), result.Variant?.Messages);
            // A failed Done leaves the edit going, so the user can fix the geometry or cancel.
            if (!result.Ok) { RhinoApp.WriteLine("Not applied; still editing {0}. Fix the geometry or Cancel.", name); return Result.Failure; }
            RhinoApp.WriteLine("{0} updated.", name);
            return Result.Success;
        }
    }

    public class PBEditCancelCommand : Command
    {
        public override string EnglishName => "PBEditCancel";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (EditMode.Current == null) return CommandHelpers.Fail("No parametric block is being edited.");
            EditMode.Cancel();
            RhinoApp.WriteLine("Edit cancelled.");
            return Result.Success;
        }
    }
}
