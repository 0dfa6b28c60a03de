using System;
using System.Collections.Generic;
using System.Linq;
using ParamBlocks.Core;
using ParamBlocks.UI;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace ParamBlocks.Commands
{
    /// <summary>
    /// Inserting parametric blocks: pick a definition, fill its parameter dialog, then place the
    /// block with a dynamic ghost of what it will look like.
    /// </summary>
    public class PBInsertCommand : Command
    {
        /// <summary>
        /// The command name is the one typed at the Rhino command line.
        /// </summary>
        public override string EnglishName => "PBInsert";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var engine = ParamBlocksPlugin.Instance.EngineFor(doc);
            var choice = new InsertChoice();

            // Scripted runs skip the dialog, so only the definition is asked for and the rest of
            // the new InsertChoice is used as it stands.
            if (mode == RunMode.Scripted)
            {
                choice.Definition = CommandHelpers.PickDefinition(engine, "Parametric Block Definition to insert");
                if (choice.Definition == null) return Result.Cancel;
            }
            else
            {
                // Interactive: the dialog owns the definition. A geometry pick re-opens it afterwards.
                do
                {
                    choice = InsertDialog.Show(doc, engine, choice);
                    if (choice == null) return Result.Cancel;                          // X — leave entirely
                    if (choice.PickRequest != null)
                    {
                        if (!PickGeometry(doc, engine, choice)) return Result.Cancel;
                        // The updated choice, now holding the picked geometry, is passed back into
                        // the dialog when it reopens.
                        continue;
                    }
                    break;                                                             // ready to place
                } while (true);
            }

            return Insert(doc, engine, choice);
        }

        /// <summary>
        /// Capture geometry for a geometry parameter. The picked objects are copied in world space;
        /// Enter without a pick also returns to the dialog, anything else cancels.
        /// </summary>
        private static bool PickGeometry(RhinoDoc doc, PBEngine engine, InsertChoice choice)
        {
            var input = engine.SignatureOf(choice.Definition).FindInput(choice.PickRequest);
            var get = new GetObject();
            get.SetCommandPrompt("Select " + (input.IsList ? "objects" : "an object") + " for " + input.NickName + " (copied into the block)");
            get.GeometryFilter = GeometryKinds.ObjectTypeFor(input.GeometryType);
            get.AcceptNothing(true);
            // Objects selected before the prompt are not accepted, so the geometry always comes
            // from a pick made here.
            get.EnablePreSelect(false, true);
            // A list input takes one or more objects with no upper limit; any other input takes
            // exactly one.
            var res = input.IsList ? get.GetMultiple(1, 0) : get.Get();
            if (res == GetResult.Nothing) return true;      // Enter at the pick: reopen the dialog
            if (res != GetResult.Object) return false;

            // Geometry is duplicated so the document objects are never changed, and objects
            // without geometry are dropped. A later pick for the same input replaces the earlier
            // one.
            choice.PickedWorld[input.NickName] = get.Objects()
                .Select(o => o.Geometry()?.Duplicate()).Where(g => g != null).ToArray();
            return true;
        }

        private static Vector3d Uniform(double s) => new Vector3d(s, s, s);

        /// <summary>
        /// Placement: translation + rotation about Z + per-axis scale about the world origin.
        /// </summary>
        private static Transform Placement(Point3d at, Vector3d scale, double angleDegrees)
            => Transform.Translation(at - Point3d.Origin)
             * Transform.Rotation(RhinoMath.ToRadians(angleDegrees), Vector3d.ZAxis, Point3d.Origin)
             * Transform.Scale(Plane.WorldXY, scale.X, scale.Y, scale.Z);

        /// <summary>Place an instance of the chosen definition with the dialog's values.</summary>
        internal static Result Insert(RhinoDoc doc, PBEngine engine, InsertChoice c)
        {
            Point3d at = c.Point;
            // Seeds the Scale option; only a uniform scale takes the option's final value back.
            double scale = c.Scale.X;           // uniform value, or the first of X/Y/Z
            double angle = c.AngleDegrees;

            if (c.PromptPoint)
            {
                // Without picked geometry the variant is built once up front and ghosted while placing.
                VariantResult ghost = null;
                // Picked geometry is converted using the final placement, so no variant can be
                // built, and no ghost shown, until a point is chosen.
                if (c.PickedWorld.Count == 0)
                {
                    ghost = engine.GetOrCreateVariant(c.Definition, engine.NewRecord(c.Definition, c.Values, null, new List<string>()), false);
                    if (!ghost.Ok)
                    {
                        CommandHelpers.Report("PBInsert", ghost.Errors, ghost.Warnings, null);
                        return Result.Failure;
                    }
                }

                var gp = new GetPoint();
                gp.SetCommandPrompt("Insertion point");
                var optScale = new OptionDouble(scale, 1e-6, 1e+6);
                var optAngle = new OptionDouble(angle);
                gp.AddOptionDouble("Scale", ref optScale);
                gp.AddOptionDouble("Angle", ref optAngle);
                if (ghost != null)
                {
                    gp.DynamicDraw += (_, e) =>
                        e.Display.DrawInstanceDefinition(doc.InstanceDefinitions[ghost.Index],
                            Placement(e.CurrentPoint,
                                c.UniformScale ? Uniform(optScale.CurrentValue) : c.Scale,
                                optAngle.CurrentValue));
                }

                GetResult res;
                // Changing Scale or Angle returns Option; the loop prompts again so the ghost
                // redraws with the new values.
                do { res = gp.Get(); } while (res == GetResult.Option);   // parameters adjust; re-prompt

                if (res != GetResult.Point)
                {
                    // Cancel: remove the ghost's definition if it was made for this insert and is unreferenced.
                    if (ghost != null && !ghost.Reused && doc.InstanceDefinitions[ghost.Index].GetReferences(0).Length == 0)
                        doc.InstanceDefinitions.Delete(ghost.Index, true, true);
                    return Result.Cancel;
                }

                at = gp.Point();
                if (c.UniformScale) scale = optScale.CurrentValue;
                angle = optAngle.CurrentValue;
            }

            Vector3d geometric = c.UniformScale ? Uniform(scale) : c.Scale;

            if (c.PromptScale)
            {
                double f = geometric.X;
                if (RhinoGet.GetNumber("Scale factor", false, ref f, 1e-6, 1e+6) != Result.Success)
                    return Result.Cancel;
                // A typed factor always replaces the scale with a uniform one, even if X/Y/Z were
                // set separately.
                geometric = new Vector3d(f, f, f);
            }
            if (c.PromptRotation)
            {
                double a = angle;
                if (RhinoGet.GetNumber("Rotation angle (degrees)", false, ref a) != Result.Success)
                    return Result.Cancel;
                angle = a;
            }

            var placement = Placement(at, geometric, angle);

            Dictionary<string, GeometryBase[]> overrides = null;
            if (c.PickedWorld.Count > 0)
            {
                // Picked world geometry → definition-local at insert: inverse(placement), then
                // document → definition units.
                if (!placement.TryGetInverse(out var inv))
                    return CommandHelpers.Fail("The insertion transform can't be inverted (zero scale?).");
                // The inverse runs first, then division by the unit factor. With a factor of
                // 0.001, a length of 1 becomes 1000 definition units.
                var toDefinition = Transform.Scale(Point3d.Origin, 1.0 / DefinitionUnits.ToDocument(c.Definition.Units, doc)) * inv;
                overrides = c.PickedWorld.ToDictionary(kv => kv.Key,
                    kv => kv.Value.Select(g => { var gl = g.Duplicate(); gl.Transform(toDefinition); return gl; }).ToArray());
            }

            var placed = engine.Place(c.Definition, placement, c.Values, overrides, null);
            // Distinct drops repeated warnings.
            CommandHelpers.Report("PBInsert", placed.Errors, placed.Warnings.Distinct(), placed.Variant?.Messages);
            if (!placed.Ok) return Result.Failure;
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
