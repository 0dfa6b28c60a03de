/*
 * Highlights blocks by hiding the instances and drawing world-space copies of their member
 * geometry in their place. Set replaces the whole set, since it clears first. It duplicates each
 * member, moves the copy by the instance transform, and converts extrusions to breps.
 * PreDrawObject suppresses the listed instances, and PostDrawObjects draws breps and meshes shaded
 * with edges, and curves and points in the edge colour. Members of any other geometry type are
 * drawn as the document would draw them, at the block's placement.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ParamBlocks.UI
{
    /// <summary>
    /// Draws the given blocks highlighted in place of their normal display.
    /// A display conduit changes what is drawn and nothing else.
    /// </summary>
    internal sealed class BlockHighlight : DisplayConduit
    {
        readonly HashSet<Guid> _ids = new HashSet<Guid>();
        readonly List<GeometryBase> _geometry = new List<GeometryBase>();
        /// <summary>
        /// These are members of a type with no highlight drawing here, paired with their block's
        /// transform.
        /// </summary>
        readonly List<(RhinoObject Member, Transform Xform)> _others = new List<(RhinoObject, Transform)>();
        /// <summary>
        /// This is the union of the transformed copies' boxes, reported so that viewport extents
        /// and clipping include the highlight.
        /// </summary>
        BoundingBox _box = BoundingBox.Empty;

        public static readonly Color Edge = Color.FromArgb(255, 214, 237);
        static readonly Color Face = Color.FromArgb(240, 220, 231);

        /// <summary>
        /// The material is two-sided, so the backs of open surfaces get the same tint and 0.2
        /// transparency.
        /// </summary>
        readonly DisplayMaterial _material = new DisplayMaterial(Face, 0.2)
        {
            IsTwoSided = true,
            BackDiffuse = Face,
            BackTransparency = 0.2,
            Emission = Color.FromArgb(112, 96, 104),
            BackEmission = Color.FromArgb(112, 96, 104),
        };

        public void Set(IEnumerable<InstanceObject> blocks)
        {
            Clear();
            foreach (InstanceObject b in blocks)
            {
                _ids.Add(b.Id);
                foreach (RhinoObject member in b.InstanceDefinition.GetObjects())
                {
                    // Duplicate first, so the transform moves a copy and not the definition's
                    // member.
                    GeometryBase g = member.Geometry.Duplicate();
                    // A member whose transform fails is dropped from both drawing and the box, but
                    // its block is still hidden.
                    if (!g.Transform(b.InstanceXform))
                        continue;
                    // extrusions are drawn as breps; what has no highlight is drawn as it is
                    if (g is Extrusion || g is Brep || g is Mesh || g is Curve || g is Rhino.Geometry.Point)
                        _geometry.Add(g is Extrusion e ? e.ToBrep() : g);
                    else
                        _others.Add((member, b.InstanceXform));
                    // The box includes members drawn through _others as well.
                    _box.Union(g.GetBoundingBox(true));
                }
            }
            // The conduit turns on only if at least one block was given, so empty input leaves it
            // off.
            Enabled = _ids.Count > 0;
        }

        public void Clear()
        {
            _ids.Clear();
            _geometry.Clear();
            _others.Clear();
            _box = BoundingBox.Empty;
            Enabled = false;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            e.IncludeBoundingBox(_box);
        }

        protected override void PreDrawObject(DrawObjectEventArgs e)
        {
            if (_ids.Contains(e.RhinoObject.Id))
                e.DrawObject = false;
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            foreach (GeometryBase g in _geometry)
            {
                // No case for Extrusion is needed, because Set converted extrusions to breps.
                switch (g)
                {
                    case Brep b:
                        e.Display.DrawBrepShaded(b, _material);
                        e.Display.DrawBrepWires(b, Edge, 0);
                        break;
                    case Mesh mesh:
                        e.Display.DrawMeshShaded(mesh, _material);
                        e.Display.DrawMeshWires(mesh, Edge);
                        break;
                    case Curve c:
                        e.Display.DrawCurve(c, Edge, 2);
                        break;
                    case Rhino.Geometry.Point p:
                        e.Display.DrawPoint(p.Location, PointStyle.RoundControlPoint, 4, Edge);
                        break;
                }
            }
            // Passing the transform draws the member at the block's placement.
            foreach ((RhinoObject member, Transform xform) in _others)
                e.Display.DrawObject(member, xform);
        }
    }
}
