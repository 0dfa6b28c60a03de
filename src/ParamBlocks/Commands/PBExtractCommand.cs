using System;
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
    /// Pull the geometry of the selected blocks' geometry parameters out as ordinary document
    /// objects. The extracted objects are SELECTED.
    /// </summary>
    public class PBExtractCommand : Command
    {
        public override string EnglishName => "PBExtract";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Returns an empty list on cancel or when nothing is picked, so an empty selection
            // ends the command as Cancel.
            var instances = CommandHelpers.GetInstances("Select parametric blocks to extract geometry from", false, out _);
            if (instances.Count == 0) return Result.Cancel;

            var engine = ParamBlocksPlugin.Instance.EngineFor(doc);
            // Blocks whose record cannot be read or whose definition cannot be resolved are
            // skipped. Names are deduplicated across definitions, so a parameter shared by several
            // definitions is offered once.
            var names = instances.Select(i => PBEngine.ReadInstance(i, out _))
                                 .Where(r => r != null).Select(engine.ResolveDefinition).Where(d => d != null).Distinct()
                                 .SelectMany(d => engine.SignatureOf(d).GeometryInputs.Select(i => i.NickName)).Distinct().ToList();
            if (names.Count == 0) return CommandHelpers.Fail("These blocks have no geometry parameters.");

            var param = names[0];
            // In scripted mode the prompt is always issued, even with one parameter, so that the
            // script's answer is consumed.
            if (names.Count > 1 || mode == RunMode.Scripted)
            {
                var get = new GetString();
                get.SetCommandPrompt("Geometry parameter to extract (" + string.Join(", ", names) + ")");
                if (get.GetLiteralString() != GetResult.String) return Result.Cancel;
                var which = get.StringResult().Trim().Trim('"');
                // "All" or an empty answer leaves param null, which extracts every geometry
                // parameter.
                if (!string.Equals(which, "All", StringComparison.OrdinalIgnoreCase) && which.Length > 0)
                {
                    param = names.FirstOrDefault(n => string.Equals(n, which, StringComparison.OrdinalIgnoreCase));
                    if (param == null) return CommandHelpers.Fail("No geometry parameter '" + which + "'.");
                }
                else param = null;    // All
            }

            var pieces = new List<Guid>();
            foreach (var inst in instances)
            {
                // A block that fails is reported and skipped, and the remaining blocks still
                // extract.
                var ids = engine.ExtractGeometry(inst.Id, param, null, out var reason);
                if (ids == null) RhinoApp.WriteLine("PBExtract: " + reason);
                else pieces.AddRange(ids);
            }
            doc.Objects.UnselectAll();
            doc.Objects.Select(pieces);
            RhinoApp.WriteLine("Extracted " + pieces.Count + " object(s) from " + instances.Count + " block(s); they are selected.");
            doc.Views.Redraw();
            // Failure only when nothing at all was extracted; partial failures still count as
            // Success.
            return pieces.Count > 0 ? Result.Success : Result.Failure;
        }
    }
}
