/*
 * Sets one parameter to one typed value on every selected parametric block. The distinct
 * definitions of the selection are resolved and their non-geometry input names are intersected. A
 * name and then a value are read, and BulkRun calls engine.Update for each instance id with only
 * that one entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ParamBlocks.Core;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace ParamBlocks.Commands
{
    /// <summary>
    /// Change ONE parameter of the selected blocks: pick a parameter the definitions share,
    /// type a value, and every selected block updates.
    /// </summary>
    public class PBSetCommand : Command
    {
        public override string EnglishName => "PBSet";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var instances = CommandHelpers.GetInstances("Select parametric blocks", false, out _);
            if (instances.Count == 0) return Result.Cancel;

            var engine = ParamBlocksPlugin.Instance.EngineFor(doc);
            // Non-parametric objects (null record) and blocks whose definition can't be resolved
            // drop out here. Distinct leaves one entry per definition, so five blocks of two
            // definitions give two.
            var defs = instances.Select(i => PBEngine.ReadInstance(i, out _))
                                .Where(r => r != null).Select(engine.ResolveDefinition).Where(f => f != null).Distinct().ToList();
            // Besides giving the message, this guard keeps the Aggregate below from running on an
            // empty list, where it would throw.
            if (defs.Count == 0) return CommandHelpers.Fail("The definitions of these blocks are not available.");

            // Parameters present on ALL the selected blocks, by name.
            var names = defs.Select(f => engine.SignatureOf(f).Inputs
                                .Where(i => i.Kind != InputKind.Geometry).Select(i => i.NickName))
                            .Aggregate((a, b) => a.Intersect(b)).ToList();
            if (names.Count == 0) return CommandHelpers.Fail("The selected blocks share no parameters.");

            var getName = new GetString();
            getName.SetCommandPrompt("Parameter (" + string.Join(", ", names) + ")");
            if ((mode == RunMode.Scripted ? getName.GetLiteralString() : getName.Get()) != GetResult.String) return Result.Cancel;
            var name = ParameterNames.Match(names, getName.StringResult());
            if (name == null) return CommandHelpers.Fail("Unknown parameter '" + getName.StringResult() + "'.");

            // Kind, choices and range come from the first definition only, and they are used just
            // for the prompt text.
            var input = engine.SignatureOf(defs[0]).FindInput(name);
            var getValue = new GetString();
            // For a number input with Min 0 and Max 100, the hint reads 0–100 in invariant
            // culture. A NaN Min or a text input shows the lower-cased kind name instead.
            var range = input.Kind == InputKind.Choice ? string.Join(", ", input.Choices.Select(c => c.Label))
                      : input.Kind == InputKind.Boolean ? "true/false"
                      : input.Kind == InputKind.Text || double.IsNaN(input.Min) ? input.Kind.ToString().ToLowerInvariant()
                      : input.Min.ToString(System.Globalization.CultureInfo.InvariantCulture) + "–" + input.Max.ToString(System.Globalization.CultureInfo.InvariantCulture);
            getValue.SetCommandPrompt("Value for " + name + " (" + range + ")");
            if (getValue.GetLiteralString() != GetResult.String) return Result.Cancel;
            // The value stays a trimmed string here; nothing converts it before it reaches
            // engine.Update.
            object value = getValue.StringResult().Trim();

            var outcome = BulkRun.Run("Setting " + name, instances.Select(i => i.Id).ToList(),
                id => engine.Update(id, new Dictionary<string, object> { [name] = value }, null, false),
                r => CommandHelpers.Report("PBSet", r.Errors, r.Warnings.Distinct(), r.Variant?.Messages));
            RhinoApp.WriteLine(name + " = " + value + ": " + outcome.Ok + " updated" + (outcome.Failed > 0 ? ", " + outcome.Failed + " failed (kept their geometry, marked stale)" : "") + (outcome.NotProcessed > 0 ? ", " + outcome.NotProcessed + " not processed (Esc)" : "") + ".");
            doc.Views.Redraw();
            // A single failed instance makes the whole command return Failure, even when the rest
            // updated.
            return outcome.Failed == 0 ? Result.Success : Result.Failure;
        }
    }
}
