/*
 * Rebuilds the selected parametric blocks one at a time through BulkRun, each with an
 * engine.Update call, then prints a count summary and redraws. The shared rebuilt set fills as the
 * loop runs, so the order of the ids decides which instance of a variant carries the rebuild flag.
 */
using System.Collections.Generic;
using System.Linq;
using ParamBlocks.Core;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace ParamBlocks.Commands
{
    /// <summary>
    /// Rebuild every selected block from its stored parameter values.
    /// </summary>
    public class PBRegenerateCommand : Command
    {
        public override string EnglishName => "PBRegenerate";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var instances = CommandHelpers.GetInstances("Select parametric blocks to regenerate", true, out _);
            if (instances.Count == 0) return Result.Cancel;
            var engine = ParamBlocksPlugin.Instance.EngineFor(doc);

            // Only the first instance of each variant rebuilds it; the others reuse the result.
            var rebuilt = new HashSet<string>(System.StringComparer.Ordinal);
            var outcome = BulkRun.Run("Regenerating", instances.Select(i => i.Id).ToList(),
                id =>
                {
                    var r = PBEngine.ReadInstance(doc.Objects.FindId(id), out _);
                    // HashSet.Add returns true only the first time a hash is seen, so instances
                    // with hashes A, A, B pass true, false, true. An unreadable instance passes
                    // false and adds nothing.
                    return engine.Update(id, null, null, r != null && rebuilt.Add(engine.VariantHashOf(r)));
                },
                r => CommandHelpers.Report("PBRegenerate", r.Errors, r.Warnings.Distinct(), null));

            // The hash is added before Update runs, so the variant count includes variants whose
            // rebuild failed.
            RhinoApp.WriteLine("Regenerated " + outcome.Ok + " blocks (" + rebuilt.Count + " variants)" + (outcome.Failed > 0 ? ", " + outcome.Failed + " failed" : "") + (outcome.NotProcessed > 0 ? ", " + outcome.NotProcessed + " not processed (Esc)" : "") + ".");
            doc.Views.Redraw();
            return outcome.Failed == 0 ? Result.Success : Result.Failure;
        }
    }
}
