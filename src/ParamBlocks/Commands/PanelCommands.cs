/*
 * Holds the commands behind the Properties page and the housekeeping of definitions. The page
 * hands a change to PBSetParameter through static fields set by Queue and then runs the command,
 * so every chosen block is updated within one command; ParameterNames resolves a typed parameter
 * name against the names offered. PBPurge and PBDelete remove unused variants and unused
 * definitions from the engine's registry and the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ParamBlocks.Core;
using Rhino;
using Rhino.Commands;

namespace ParamBlocks.Commands
{
    /// <summary>
    /// A parameter's new name matched against the parameters offered: trimmed and unquoted; exact,
    /// else the one match ignoring case; null when unknown.
    /// </summary>
    internal static class ParameterNames
    {
        public static string Match(IEnumerable<string> names, string typed)
        {
            // Outer spaces are trimmed first, then quotes, so ' "Width" ' becomes Width. With
            // "Width" and "width" both offered, "WIDTH" matches twice and gives null, while
            // "Width" matches exactly.
            var name = (typed ?? "").Trim().Trim('"');
            var all = names.ToList();
            if (all.Contains(name)) return name;
            var found = all.Where(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)).ToList();
            return found.Count == 1 ? found[0] : null;
        }
    }

    /// <summary>
    /// Sets the value the Properties page queued on the blocks it queued, as PBSet does, so the change
    /// is one command (one undo step).
    /// </summary>
    public class PBSetParameterCommand : Command
    {
        /// <summary>
        /// Set by Queue and consumed by the next run; the fields are static, so a single queued
        /// change is shared by the whole process.
        /// </summary>
        static List<Guid> s_ids;
        static string s_name;
        static object s_value;

        public override string EnglishName => "PBSetParameter";

        public static void Queue(IEnumerable<Guid> instanceIds, string name, object value)
        {
            s_ids = instanceIds.ToList();
            s_name = name;
            s_value = value;
        }

        public static void Clear()
        {
            s_ids = null;
            s_name = null;
            s_value = null;
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var ids = s_ids;
            var name = s_name;
            var value = s_value;
            // Clearing before the work means a queued change is applied at most once even if the
            // run fails; a run with nothing queued returns Nothing.
            Clear();
            if (ids == null || name == null) return Result.Nothing;
            var engine = ParamBlocksPlugin.Instance.EngineFor(doc);
            // Each block gets a one-entry value map under the queued name, and duplicate warnings
            // are removed before reporting.
            var outcome = BulkRun.Run("Setting " + name, ids,
                id => engine.Update(id, new Dictionary<string, object> { [name] = value }, null, false),
                r => CommandHelpers.Report("PBSetParameter", r.Errors, r.Warnings.Distinct(), r.Variant?.Messages));
            RhinoApp.WriteLine(name + " = " + value + ": " + outcome + ".");
            doc.Views.Redraw();
            // A single failed block makes the whole command a failure, even when the others
            // updated.
            return outcome.Failed == 0 ? Result.Success : Result.Failure;
        }
    }

    /// <summary>Removes the variants no block uses.</summary>
    public class PBPurgeCommand : Command
    {
        public override string EnglishName => "PBPurge";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var removed = ParamBlocksPlugin.Instance.EngineFor(doc).PurgeUnused();
            RhinoApp.WriteLine("Removed {0} unused variant(s).", removed);
            return Result.Success;
        }
    }

    /// <summary>Removes a Parametric Block Definition (every version) that no block uses.</summary>
    public class PBDeleteCommand : Command
    {
        public override string EnglishName => "PBDelete";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var engine = ParamBlocksPlugin.Instance.EngineFor(doc);
            var found = CommandHelpers.PickDefinition(engine, "Parametric Block Definition to delete");
            if (found == null) return Result.Cancel;
            var blocks = engine.Instances().Count(x => x.Item2.DefinitionId == found.Id);
            // Deletion is refused while any placed block refers to this definition id, whatever
            // version it uses.
            if (blocks > 0)
                return CommandHelpers.Fail("\"" + found.Name + "\" is used by " + blocks + " block(s). Delete or detach them first.");
            // ToList takes a snapshot of the matches so that every version with this id can be
            // removed from the registry while looping; the variant definitions built from it are
            // then deleted from the document.
            foreach (var record in engine.Registry.Definitions.Where(d => d.Id == found.Id).ToList())
                engine.Registry.Remove(record);
            foreach (var (idef, _) in engine.Variants().Where(v => v.Item2.DefinitionId == found.Id).ToList())
                doc.InstanceDefinitions.Delete(idef.Index, quiet: true, allowNested: true);
            doc.Modified = true;
            RhinoApp.WriteLine("Removed \"{0}\" from this document.", found.Name);
            return Result.Success;
        }
    }
}
