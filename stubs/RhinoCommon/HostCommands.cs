// Stand-in for the host's own commands that a typed-command user needs (SelAll, SelNone, SelLast,
// Delete, Point, Line, What, Save, Open). Written for Parametric Blocks; not McNeel's code.
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Rhino.Commands;

internal static class HostCommands
{
    public static IEnumerable<Command> All() => new Command[]
    {
        new Host("SelAll", (doc, _) => Selected(doc.Objects.Select(doc.Objects.Select(o => o.Id).ToList()))),
        new Host("SelNone", (doc, _) => { doc.Objects.UnselectAll(); return Result.Success; }),
        new Host("SelLast", (doc, _) =>
        {
            doc.Objects.UnselectAll();
            return Selected(doc.Objects.Select(doc.Objects.LastAdded.Where(o => !o.IsDeleted).Select(o => o.Id).ToList()));
        }),
        new Host("Delete", (doc, _) =>
        {
            var n = doc.Objects.GetSelectedObjects(false, false).ToList().Count(o => doc.Objects.Delete(o.Id, true));
            RhinoApp.WriteLine("{0} object(s) deleted.", n);
            return Result.Success;
        }),
        new Host("Point", (doc, _) => GetPoint("Location of point object", out var p) ? Add(doc, new Point(p)) : Result.Cancel),
        new Host("Line", (doc, _) => GetPoint("Start of line", out var a) && GetPoint("End of line", out var b) ? Add(doc, new LineCurve(a, b)) : Result.Cancel),
        new Host("What", (doc, _) =>
        {
            // The report goes to the command line here; Rhino's What shows it in a dialog, with
            // more detail than the id, type, layer, box and user strings printed here.
            foreach (var o in doc.Objects.GetSelectedObjects(false, false))
            {
                var box = o is InstanceObject i ? InstanceBox(i) : o.Geometry.GetBoundingBox(true);
                RhinoApp.WriteLine("{0} {1} on layer {2}, {3}", o.Id, o is InstanceObject b ? "block instance of " + b.InstanceDefinition.Name : o.ObjectType.ToString(),
                    doc.Layers[o.Attributes.LayerIndex]?.FullPath, box);
                var strings = o.Attributes.GetUserStrings();
                foreach (var key in strings.AllKeys) RhinoApp.WriteLine("  {0} = {1}", key, strings[key]);
            }
            return Result.Success;
        }),
        new Host("Save", (doc, _) =>
        {
            string path = null;
            if (RhinoGet.GetString("File name to save", false, ref path) != Result.Success) return Result.Cancel;
            doc.Write3dmFile(path, new FileWriteOptions());
            RhinoApp.WriteLine("Saved " + path);
            return Result.Success;
        }),
        new Host("Open", (doc, _) =>
        {
            string path = null;
            if (RhinoGet.GetString("File name to open", false, ref path) != Result.Success) return Result.Cancel;
            if (!File.Exists(path)) { RhinoApp.WriteLine("File not found: " + path); return Result.Failure; }
            doc?.Dispose();
            RhinoDoc.Open(path, out bool _);
            RhinoApp.WriteLine("Opened " + path);
            return Result.Success;
        }),
    };

    static BoundingBox InstanceBox(InstanceObject instance)
    {
        var box = BoundingBox.Empty;
        foreach (var m in instance.InstanceDefinition.GetObjects())
        {
            var g = m.Geometry.Duplicate();
            g.Transform(instance.InstanceXform);
            box.Union(g.GetBoundingBox(true));
        }
        return box;
    }

    static Result Selected(int count)
    {
        RhinoApp.WriteLine("{0} object(s) selected.", count);
        return Result.Success;
    }

    static bool GetPoint(string prompt, out Point3d point)
    {
        var gp = new GetPoint();
        gp.SetCommandPrompt(prompt);
        var ok = gp.Get() == GetResult.Point;
        point = gp.Point();
        return ok;
    }

    static Result Add(RhinoDoc doc, GeometryBase geometry)
    {
        doc.Objects.Add(geometry, null);
        return Result.Success;
    }

    sealed class Host : Command
    {
        readonly string _name;
        readonly Func<RhinoDoc, RunMode, Result> _run;
        public Host(string name, Func<RhinoDoc, RunMode, Result> run) { _name = name; _run = run; }
        public override string EnglishName => _name;
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => _run(doc, mode);
    }
}
