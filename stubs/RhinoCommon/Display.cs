// Stand-in for Rhino's display (Rhino.Display): conduits run by Views.Redraw with a pipeline that
// records what they draw; nothing is shown. Written for Parametric Blocks; not McNeel's code.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display
{
    public enum PointStyle { ControlPoint, RoundControlPoint, ActivePoint }

    public class DisplayMaterial
    {
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
        public Color Diffuse { get; set; }
        public double Transparency { get; set; }
        public bool IsTwoSided { get; set; }
        public Color BackDiffuse { get; set; }
        public double BackTransparency { get; set; }
        public Color Emission { get; set; }
        public Color BackEmission { get; set; }
    }

    /// <summary>Records each geometry drawn, in world coordinates.</summary>
    public class DisplayPipeline
    {
        public List<GeometryBase> Drawn { get; } = new();
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) => Drawn.Add(brep);
        public void DrawBrepWires(Brep brep, Color color) => Drawn.Add(brep);
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) => Drawn.Add(brep);
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Drawn.Add(mesh);
        public void DrawMeshWires(Mesh mesh, Color color) => Drawn.Add(mesh);
        public void DrawCurve(Curve curve, Color color, int thickness) => Drawn.Add(curve);
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Drawn.Add(new Rhino.Geometry.Point(point));

        public void DrawInstanceDefinition(InstanceDefinition instanceDefinition, Transform xform)
        {
            foreach (var member in instanceDefinition.GetObjects()) DrawObject(member, xform);
        }

        public void DrawObject(RhinoObject rhinoObject, Transform xform)
        {
            var g = rhinoObject.Geometry.Duplicate();
            g.Transform(xform);
            Drawn.Add(g);
        }
    }

    public class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display) { Display = display; }
        public DisplayPipeline Display { get; }
    }

    public class DrawObjectEventArgs : DrawEventArgs
    {
        internal DrawObjectEventArgs(DisplayPipeline display, RhinoObject obj) : base(display) { RhinoObject = obj; }
        public RhinoObject RhinoObject { get; }
        public bool DrawObject { get; set; } = true;
    }

    public class CalculateBoundingBoxEventArgs : EventArgs
    {
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox box) { var b = BoundingBox; b.Union(box); BoundingBox = b; }
    }

    public abstract class DisplayConduit
    {
        internal static readonly List<DisplayConduit> Active = new();
        bool _enabled;

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                Active.Remove(this);
                if (value) Active.Add(this);
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObject(DrawObjectEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }

        internal void Run(RhinoDoc doc, DisplayPipeline pipeline)
        {
            // The box the conduit gathers is dropped here; Rhino uses it to widen the view's
            // clipping range, so that the extra drawing is not cut off.
            CalculateBoundingBox(new CalculateBoundingBoxEventArgs());
            // Setting DrawObject to false has no effect here, because document objects are neither
            // drawn nor recorded; in Rhino it keeps that object from being drawn.
            foreach (var obj in doc.Objects) PreDrawObject(new DrawObjectEventArgs(pipeline, obj));
            PostDrawObjects(new DrawEventArgs(pipeline));
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    using Rhino.Display;

    public sealed class ViewTable
    {
        readonly RhinoDoc _doc;
        internal ViewTable(RhinoDoc doc) { _doc = doc; }

        /// <summary>What the enabled conduits drew at the last redraw.</summary>
        public DisplayPipeline LastDrawn { get; private set; } = new();

        public void Redraw()
        {
            var pipeline = new DisplayPipeline();
            foreach (var conduit in DisplayConduit.Active.ToList()) conduit.Run(_doc, pipeline);
            LastDrawn = pipeline;
        }
    }
}
