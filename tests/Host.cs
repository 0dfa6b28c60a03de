using ParamBlocks.Core;
using Rhino;
using Rhino.DocObjects;
using Rhino.PlugIns;

namespace ParamBlocks.Tests;

/// <summary>Does the example host's part: the plug-in loaded once, a new document per test, scripts run with idle after.</summary>
public static class Host
{
    /// <summary>
    /// The static constructor runs once per test process, so the plug-in is loaded a single time
    /// for all tests.
    /// </summary>
    static Host() => PlugIn.LoadPlugIn(typeof(ParamBlocksPlugin).Assembly.Location, out _);

    public static RhinoDoc NewDoc()
    {
        // The previous document is disposed first so that no test sees another's objects or
        // definitions.
        RhinoDoc.ActiveDoc?.Dispose();
        return RhinoDoc.Create(null);
    }

    /// <summary>Runs a script as the host does and returns what it printed.</summary>
    public static string Run(string script)
    {
        var output = new StringWriter();
        var console = Console.Out;
        // Output is captured by swapping Console.Out and restored in finally, even if the script
        // throws.
        Console.SetOut(output);
        try
        {
            RhinoApp.RunScript(script, true);
            // The idle pass lets work deferred to idle run, and print into the captured output,
            // before it is returned.
            RhinoApp.RaiseIdle();
        }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>A copy of the sample, changed by <paramref name="edit"/>, in a fresh folder.</summary>
    public static string SampleFile(Action<Grasshopper.Kernel.GH_Document> edit = null, string name = "Sample.gh")
    {
        var folder = Directory.CreateTempSubdirectory("pb").FullName;
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, edit == null ? SolverTests.SampleBytes : SolverTests.Sample(edit));
        return path;
    }

    /// <summary>The sample, listing a Grasshopper library it depends on.</summary>
    public static string SampleWithLibrary()
    {
        var path = SampleFile(null, "Lib.gh");
        // The library section is spliced in before the final closing braces. This relies on the
        // file ending in exactly "  }\n}".
        File.WriteAllText(path, File.ReadAllText(path).Replace("  }\n}", "  }\n  GHALibraries {\n    Count = 1\n    Library 0 {\n      Id = 0badc0de-0000-4000-8000-0000000000aa\n      Name = Looms\n      Version = 1.2\n      Author = Weaver\n    }\n  }\n}"));
        return path;
    }

    public static PBEngine Engine => ParamBlocksPlugin.Instance.EngineFor(RhinoDoc.ActiveDoc);

    public static List<(InstanceObject Block, InstanceRecord Record)> Blocks => Engine.Instances().ToList();

    public static InstanceObject Insert(string values = "")
    {
        Run("_-PBInsert Sample " + values + " 0,0,0");
        // The object is looked up again so the caller gets the document's current instance for the
        // last block.
        return (InstanceObject)RhinoDoc.ActiveDoc.Objects.FindId(Blocks.Last().Block.Id);
    }

    public static void Select(params Guid[] ids)
    {
        RhinoDoc.ActiveDoc.Objects.UnselectAll();
        RhinoDoc.ActiveDoc.Objects.Select(ids);
    }

    public static Rhino.Geometry.BoundingBox Box(InstanceObject block)
    {
        var box = Rhino.Geometry.BoundingBox.Empty;
        foreach (var m in block.InstanceDefinition.GetObjects())
        {
            // Each piece is duplicated before being transformed, so the definition's own geometry
            // is never moved.
            var g = m.Geometry.Duplicate();
            g.Transform(block.InstanceXform);
            box.Union(g.GetBoundingBox(true));
        }
        return box;
    }
}
