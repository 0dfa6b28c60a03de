/*
 * Tests the Grasshopper side: GhSolver.Inspect reads a definition's signature and reports errors
 * and warnings, DefinitionDocument loads, solves and completes definitions, and
 * PBEngine.ImportDefinition accepts a definition only after a test solve. Sample makes each defect
 * from the sample file: it deserializes the bytes, extracts the "Definition" object into a fresh
 * GH_Document, applies the edit and serializes again with DefinitionDocument.ToBytes. Host reuses
 * SampleBytes and Sample to write the files the screen tests import. Groups named PB:IN, PB:OUT
 * and PB:META mark a definition's inputs, outputs and metadata, so most edits here change group
 * membership or nicknames.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using ParamBlocks.Core;
using ParamBlocks.Solver;
using Rhino;
using Rhino.Geometry;

namespace ParamBlocks.Tests;

public class SolverTests
{
    /// <summary>
    /// The file is read on each access, so every caller gets its own array.
    /// </summary>
    public static byte[] SampleBytes => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Sample.gh"));

    /// <summary>The sample definition, changed by <paramref name="edit"/>.</summary>
    public static byte[] Sample(Action<GH_Document> edit)
    {
        var archive = new GH_Archive();
        archive.Deserialize_Binary(SampleBytes);
        var doc = new GH_Document();
        archive.ExtractObject(doc, "Definition");
        edit(doc);
        return DefinitionDocument.ToBytes(doc);
    }

    /// <summary>
    /// Returns the first object with that nickname and throws if there is none.
    /// </summary>
    static T Find<T>(GH_Document doc, string nickName) where T : IGH_DocumentObject => doc.Objects.OfType<T>().First(o => o.NickName == nickName);

    static void AddTo(GH_Document doc, string group, IGH_DocumentObject obj)
    {
        doc.AddObject(obj, false);
        // Objects join a PB group by instance id, so the object must be in the document first.
        Find<GH_Group>(doc, group).AddObject(obj.InstanceGuid);
    }

    static List<string> Errors(byte[] bytes, List<string> warnings = null)
    {
        var errors = new List<string>();
        // The real definition hash is passed; warnings are collected only when a list is given.
        new GhSolver().Inspect(bytes, Hashing.DefinitionHash(bytes), errors, warnings);
        return errors;
    }

    [Fact]
    public void SampleReadsItsSignature()
    {
        var warnings = new List<string>();
        var errors = new List<string>();
        var signature = new GhSolver().Inspect(SampleBytes, "s", errors, warnings)!;
        Assert.Empty(errors);
        Assert.Empty(warnings);
        Assert.Equal("Sample", signature.Meta!.Name);
        Assert.Equal(new[] { "Size:Number", "Style:Choice", "Flip:Boolean", "Label:Text", "Path:Geometry" },
            signature.Inputs.Select(i => i.NickName + ":" + i.Kind));
        Assert.Equal(("Curve", false), (signature.FindInput("Path")!.GeometryType, signature.FindInput("Path")!.IsList));
        // The slider's range 0–5, its 2 decimals and its default of 1 are read from the document.
        Assert.Equal((0.0, 5.0, 2, (object)1.0), (signature.Inputs[0].Min, signature.Inputs[0].Max, signature.Inputs[0].Decimals, signature.Inputs[0].Default));
        // A value-list default is kept as the quoted key, not the display name.
        Assert.Equal("\"round\"", signature.FindInput("Style")!.Default);
        Assert.Equal(new[] { "Shape" }, signature.Outputs.Select(o => o.NickName));
        Assert.True(signature.HasMessages);
    }

    [Fact]
    public void ValidationReportsEachProblem()
    {
        // Each call builds a sample with exactly one defect and checks that its error is reported.
        Assert.Contains("missing group PB:OUT", Errors(Sample(d => d.Objects.Remove(Find<GH_Group>(d, "PB:OUT")))));
        Assert.Contains("PB:META must contain exactly one Panel", Errors(Sample(d => AddTo(d, "PB:META", new GH_Panel { NickName = "More" }))));
        Assert.Contains(Errors(Sample(d => Find<GH_Panel>(d, "Label").NickName = "")), e => e.Contains("has no NickName"));
        Assert.Contains("PB:IN: duplicate NickName 'Size'", Errors(Sample(d => Find<GH_Panel>(d, "Label").NickName = "Size")));
        Assert.Contains("PB:IN: input 'Label' has wires into it", Errors(Sample(d => Find<GH_Panel>(d, "Label").AddSource(Find<GH_Panel>(d, "META")))));
        Assert.Contains(Errors(Sample(d => AddTo(d, "PB:IN", new ScaleComponent { NickName = "Twice" }))), e => e.StartsWith("PB:IN: unsupported object 'Twice'"));
        Assert.Contains(Errors(Sample(d => AddTo(d, "PB:IN", new Param_Plane { NickName = "Base" }))), e => e.Contains("'Base' is a Plane parameter"));
        // Removing the first object from PB:OUT leaves it with no geometry parameter.
        Assert.Contains("PB:OUT has no geometry parameter", Errors(Sample(d => Find<GH_Group>(d, "PB:OUT").ObjectIDs.RemoveAt(0))));
        var warnings = new List<string>();
        Errors(Sample(d => { d.AddObject(new GH_Group { NickName = "PB:MSG" }, false); d.Objects.Remove(Find<GH_Group>(d, "PB:IN")); }), warnings);
        Assert.Contains(warnings, w => w.StartsWith("PB:MSG is no longer read"));
        // A leftover PB:MSG group and a missing PB:IN group produce warnings, not errors.
        Assert.Contains("no PB:IN group: the block will have no parameters", warnings);

        // The text edit appends one component that is not installed and one library entry, and
        // raises ObjectCount from 12 to 13 to match.
        var text = System.Text.Encoding.UTF8.GetString(SampleBytes)
            .Replace("ObjectCount = 12", "ObjectCount = 13")
            .Replace("  }\n}", "    Object 12 {\n      GUID = 0badc0de-0000-4000-8000-000000000001\n      Name = Weave\n      Container {\n        InstanceGuid = 00000000-0000-0000-0000-000000000099\n      }\n    }\n  }\n  GHALibraries {\n    Count = 1\n    Library 0 {\n      Id = 0badc0de-0000-4000-8000-0000000000aa\n      Name = Looms\n      Version = 1.2\n      Author = Weaver\n    }\n  }\n}");
        var missing = System.Text.Encoding.UTF8.GetBytes(text);
        Assert.Contains(Errors(missing), e => e.StartsWith("component 'Weave' (0badc0de-0000-4000-8000-000000000001) is not installed here"));
        var signature = new GhSolver().Inspect(missing, "m", new List<string>());
        // Inspect still returns a signature despite the error, listing the library as name,
        // version, then author and id in parentheses.
        Assert.Equal(new[] { "Looms 1.2 (Weaver, 0badc0de-0000-4000-8000-0000000000aa)" }, signature!.Dependencies);

        var broken = new List<string>();
        Assert.Null(new GhSolver().Inspect(new byte[] { 1, 2, 3 }, "x", broken));
        // Bytes that are not an archive give null and exactly one error.
        Assert.Equal(new[] { "not a Grasshopper binary archive" }, broken);
    }

    [Fact]
    public void BindingClampsMatchesAndClones()
    {
        var document = DefinitionDocument.Load(SampleBytes);
        var path = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0) });
        var result = document.Solve(new Dictionary<string, object> { ["Size"] = 9.0, ["Style"] = "square", ["Path"] = new GeometryBase[] { path } });
        Assert.True(result.Ok);
        // A value above the slider's maximum is clamped to 5, with a warning.
        Assert.Contains("Size: 9 is outside 0–5, using 5", result.Warnings);
        Assert.Equal("Square", document.Document.Objects.OfType<GH_ValueList>().Single().FirstSelectedItem.Name);
        // A 10-unit path scaled by size 5 reaches x = 50.
        Assert.Equal(50, result.Outputs["Shape"].Single().GetBoundingBox(true).Max.X, 6);
        // The caller's curve still ends at x = 10 after the solve.
        Assert.Equal(10, path.Points[1].X);

        // A choice can be given as its quoted key or as its display name.
        document.Solve(new Dictionary<string, object> { ["Style"] = "\"round\"" });
        Assert.Equal("Round", document.Document.Objects.OfType<GH_ValueList>().Single().FirstSelectedItem.Name);
        document.Solve(new Dictionary<string, object> { ["Style"] = "Square" });
        Assert.Equal("Square", document.Document.Objects.OfType<GH_ValueList>().Single().FirstSelectedItem.Name);
        var unknown = document.Solve(new Dictionary<string, object> { ["Style"] = "Oval", ["Extra"] = 1 });
        // An unknown choice falls back to the default, Round, with a warning, and an unknown
        // parameter is ignored.
        Assert.Contains("Style: unknown choice 'Oval', using Round", unknown.Warnings);
        Assert.Contains("unknown parameter 'Extra' ignored", unknown.Warnings);

        var notes = DefinitionDocument.Load(Sample(d =>
        {
            // A text list parameter holding "a" and "b" is wired straight to an output, so the
            // messages echo what the input received.
            var list = new Param_String { NickName = "Notes" };
            list.SetPersistentData("a", "b");
            var echo = new Param_String { NickName = "Echo" };
            AddTo(d, "PB:IN", list);
            AddTo(d, "PB:OUT", echo);
            echo.AddSource(list);
        }));
        // The first message is skipped; the rest are the echoed strings.
        string[] Echoed(object value) => notes.Solve(new Dictionary<string, object> { ["Notes"] = value }).Messages.Skip(1).ToArray();
        // An array replaces the stored list, and a single string replaces it with one item.
        Assert.Equal(new[] { "x", "y" }, Echoed(new[] { "x", "y" }));
        Assert.Equal(new[] { "c" }, Echoed("c"));
        Assert.Equal(new[] { "a", "b" }, Echoed("a"));
    }

    [Fact]
    public void OutputsMessagesAndRuntimeErrors()
    {
        var document = DefinitionDocument.Load(SampleBytes);
        var result = document.Solve(new Dictionary<string, object> { ["Size"] = 2.0, ["Label"] = "Two" });
        // Size 2 with the default path reaches x = 200, and the Label text becomes the only
        // message.
        Assert.Equal(200, result.Outputs["Shape"].Single().GetBoundingBox(true).Max.X, 6);
        Assert.Equal(new[] { "Two" }, result.Messages);

        var failed = document.Solve(new Dictionary<string, object> { ["Size"] = 0.0 });
        Assert.False(failed.Ok);
        // Size 0 fails the solve, with the error prefixed by the nickname of the component that
        // failed.
        Assert.Contains("Scale: Scale factor is zero", failed.Errors);

        var loose = DefinitionDocument.Load(Sample(d =>
        {
            var zero = new Param_Number { NickName = "Zero" };
            zero.SetPersistentData(0.0);
            var spare = new ScaleComponent { NickName = "Spare" };
            d.AddObject(zero, false);
            d.AddObject(spare, false);
            spare.Params.Input[0].AddSource(Find<Param_Curve>(d, "Path"));
            spare.Params.Input[1].AddSource(zero);
        })).Solve();
        Assert.True(loose.Ok);
        // A failing component that is not connected to PB:OUT only warns, and the warning says so
        // in a suffix.
        Assert.Contains("Spare: Scale factor is zero (not connected to PB:OUT)", loose.Warnings);
    }

    [Fact]
    public void CompleteMetaAddsOnlyWhatIsMissing()
    {
        // The sample already has full meta, so nothing is added and null is returned.
        Assert.Null(DefinitionDocument.CompleteMeta(SampleBytes, "X", "cm", new List<string>()));

        var partial = Sample(d => Find<GH_Panel>(d, "META").UserText = "name: Kept");
        var added = new List<string>();
        var completed = DefinitionDocument.CompleteMeta(partial, "Other", "cm", added);
        // Only version and units are added, plus a generated id; the existing name is kept over
        // the name passed in.
        Assert.Equal(new[] { "version: 1", "units: cm" }, added.Where(l => !l.StartsWith("id: ")));
        Assert.Matches("^id: [0-9a-f-]{36}$", added.Single(l => l.StartsWith("id: ")));
        var signature = new GhSolver().Inspect(completed!, "c", new List<string>())!;
        Assert.Equal(("Kept", 1, "cm"), (signature.Meta!.Name, signature.Meta.Version, signature.Meta.Units));

        var bare = Sample(d => { d.Objects.Remove(Find<GH_Group>(d, "PB:META")); d.Objects.Remove(Find<GH_Panel>(d, "META")); });
        var errors = new List<string>();
        // With the meta group and panel removed, OnlyMissing tells a definition that lacks only
        // meta from a broken one.
        Assert.True(DefinitionMeta.OnlyMissing(new GhSolver().Inspect(bare, "b", errors), errors));
        added.Clear();
        var created = DefinitionDocument.CompleteMeta(bare, "Fresh", "mm", added)!;
        // Four lines are added, and the completed definition then passes validation.
        Assert.Equal(4, added.Count);
        Assert.Empty(Errors(created));
    }

    [Fact]
    public void ImportKeepsBrokenDefinitionsOut()
    {
        var doc = RhinoDoc.Create(null);
        var engine = new PBEngine(doc, new DefinitionRegistry(), new GhSolver());
        var errors = new List<string>();
        var record = engine.ImportDefinition(SampleBytes, "Sample.gh", errors);
        Assert.Empty(errors);
        Assert.Equal(("Sample", 1, "mm"), (record!.Name, record.Version, record.Units));
        // Importing the same bytes again returns the same record instead of adding a second one.
        Assert.Same(record, engine.ImportDefinition(SampleBytes, "Sample.gh", errors));

        var nothing = Sample(d => Find<Param_Curve>(d, "Path").SetPersistentData());
        Assert.Null(engine.ImportDefinition(nothing, "n.gh", errors));
        // With Path's stored data cleared, the default solve yields no geometry, so the import is
        // refused.
        Assert.Equal("test solve with default values produced no geometry", errors.Single());

        errors.Clear();
        var failing = Sample(d => Find<GH_NumberSlider>(d, "Size").Slider.Value = 0);
        Assert.Null(engine.ImportDefinition(failing, "f.gh", errors));
        Assert.Equal("test solve: Scale: Scale factor is zero", errors.Single());
        // The failing imports leave the registry holding only the first definition.
        Assert.Single(engine.Registry.Definitions);
    }
}
