/*
 * Tests the core pieces without running commands. These cover META parsing and its error messages,
 * the definition registry's dedupe, lookup and merging of saved data, and round trips of
 * signatures and records through dictionaries. They also cover hashing and checksums, geometry
 * kind matching, and output layer paths. The assembly attribute turns off test parallelization, so
 * tests from every class run one at a time; several of them share RhinoDoc.ActiveDoc and Host.
 * Meta is a complete, valid META text reused by Record and RecordsRoundTrip.
 */
using ParamBlocks.Core;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ParamBlocks.Tests;

public class CoreTests
{
    /// <summary>
    /// Holds every key Parse checks. The id is a fixed GUID, so records built from this text share
    /// one definition id by default.
    /// </summary>
    const string Meta = "name: Shelf\nid: 6f1c2a9e-0d53-4a7e-9f57-1b2c3d4e5f60\nversion: 2\nunits: mm\nauthor: A";

    [Fact]
    public void MetaParsingReportsEachRule()
    {
        var errors = new List<string>();
        // Parse accepts the key lines inside a code fence that follows a leading comment line.
        var meta = DefinitionMeta.Parse("# comment\n```\n" + Meta + "\n```", errors);
        Assert.Empty(errors);
        Assert.Equal(("Shelf", 2, "mm", "A"), (meta.Name, meta.Version, meta.Units, meta.Author));

        errors.Clear();
        // One text breaks four rules and each is reported: the duplicate name, the non-GUID id,
        // version 0, and units 'M', while lowercase 'm' is accepted below.
        DefinitionMeta.Parse("name: a\nname: b\nid: x\nversion: 0\nunits: M", errors);
        Assert.Contains("META: duplicate key 'name'", errors);
        Assert.Contains(errors, e => e.StartsWith("META: id is not a GUID"));
        Assert.Contains(errors, e => e.StartsWith("META: version must be"));
        Assert.Contains(errors, e => e.StartsWith("META: units must be one of"));

        errors.Clear();
        // A '/' in the name is the only error in this text.
        DefinitionMeta.Parse("name: a/b\nid: 6f1c2a9e-0d53-4a7e-9f57-1b2c3d4e5f60\nversion: 1\nunits: m", errors);
        Assert.Equal(new[] { "META: name can't contain '/': a/b" }, errors);

        errors.Clear();
        // Absent keys are listed in Missing in the order id, version, units. OnlyMissing stays
        // true while the errors concern only those keys and turns false once another error is
        // added.
        var partial = DefinitionMeta.Parse("name: Shelf", errors);
        Assert.Equal(new[] { "id", "version", "units" }, partial.Missing);
        Assert.True(DefinitionMeta.OnlyMissing(new DefinitionSignature { Meta = partial }, errors));
        errors.Add("PB:OUT has no geometry parameter");
        Assert.False(DefinitionMeta.OnlyMissing(new DefinitionSignature { Meta = partial }, errors));

        // NameFromFile drops the folder and extension, turns ':' into a space and collapses runs
        // of spaces. A name with nothing usable left falls back to 'Definition'.
        Assert.Equal("my shelf v2", DefinitionMeta.NameFromFile("/x/my:shelf  v2.gh"));
        Assert.Equal("Definition", DefinitionMeta.NameFromFile("/x/<>.gh"));
    }

    /// <summary>
    /// The payload is two bytes, content and version, so a different content byte gives a different
    /// content hash. The id defaults to the META id.
    /// </summary>
    static DefinitionRecord Record(int version, byte content, string name = "Shelf", Guid? id = null)
    {
        var bytes = new[] { content, (byte)version };
        var signature = new DefinitionSignature { Meta = DefinitionMeta.Parse(Meta, new List<string>()) };
        return new DefinitionRecord
        {
            Id = id ?? new Guid("6f1c2a9e-0d53-4a7e-9f57-1b2c3d4e5f60"), Version = version, Name = name, Units = "mm",
            GhBytes = bytes, ContentHash = Hashing.DefinitionHash(bytes), ImportedUtc = DateTime.UtcNow, Signature = signature,
        };
    }

    [Fact]
    public void RegistryDedupesFindsLatestAndSkipsBadEntries()
    {
        var registry = new DefinitionRegistry();
        var v1 = registry.Add(Record(1, 1));
        // Adding a record with identical bytes returns the instance already stored instead of a
        // new entry.
        Assert.Same(v1, registry.Add(Record(1, 1)));
        var v2 = registry.Add(Record(2, 2));
        Assert.Equal(2, registry.Definitions.Count);
        Assert.Same(v2, registry.Latest(v1!.Id));
        // FindByName ignores case and returns the latest version. Once a second definition id
        // shares the name, the lookup is ambiguous and returns null.
        Assert.Same(v2, registry.FindByName("shelf"));
        registry.Add(Record(1, 3, "Shelf", Guid.NewGuid()));
        Assert.Null(registry.FindByName("Shelf"));

        // Corrupting entry 0's content hash and raising entry 1's schema makes Merge skip both,
        // with one error each, leaving a single definition.
        var saved = registry.ToDictionary();
        saved.TryGetDictionary("0", out var first);
        first.Set("contentHash", "0000");
        saved.TryGetDictionary("1", out var second);
        second.Set("schema", 3);
        var merged = new DefinitionRegistry();
        var errors = new List<string>();
        merged.Merge(saved, errors);
        Assert.Single(merged.Definitions);
        Assert.Equal(2, errors.Count);
        Assert.Contains(errors, e => e.Contains("corrupted"));
        Assert.Contains(errors, e => e.Contains("newer"));

        // A whole registry dictionary with a newer schema is reported and skipped. A dictionary
        // with no schema key fails TryCheckSchema with 'no schema'.
        var newer = new ArchivableDictionary();
        newer.Set("schema", 9);
        merged.Merge(newer, errors);
        Assert.StartsWith("registry: schema 9 is newer", errors[^1]);
        Assert.False(RecordIO.TryCheckSchema(new ArchivableDictionary(), out _, out var missing));
        Assert.Equal("no schema", missing);
    }

    [Fact]
    public void RecordsRoundTrip()
    {
        var curve = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(1, 2, 3) });
        var signature = new DefinitionSignature
        {
            Meta = DefinitionMeta.Parse(Meta, new List<string>()),
            Inputs = new[]
            {
                new InputDefinition { NickName = "Size", Description = "d", Kind = InputKind.Number, Min = 1, Max = 5, Decimals = 2, Default = 2.5 },
                new InputDefinition { NickName = "Style", Kind = InputKind.Choice, Min = double.NaN, Max = double.NaN, Choices = new[] { new ChoiceItem("A", "\"a\"") }, Default = "\"a\"" },
                new InputDefinition { NickName = "Path", Kind = InputKind.Geometry, GeometryType = "Curve", IsList = true, Default = new GeometryBase[] { curve } },
            },
            Outputs = new[] { new OutputDefinition { NickName = "Geo" } },
            HasMessages = true,
        };
        signature.Dependencies.Add("Lib 1.0");
        // Cloning between write and read checks that the data survives a copy of the dictionary,
        // not only the original instance.
        var back = SignatureIO.FromDictionary(SignatureIO.ToDictionary(signature).Clone())!;
        Assert.Equal("Shelf", back.Meta!.Name);
        Assert.Equal(("Size", "d", InputKind.Number, 1.0, 5.0, 2, (object)2.5), (back.Inputs[0].NickName, back.Inputs[0].Description, back.Inputs[0].Kind, back.Inputs[0].Min, back.Inputs[0].Max, back.Inputs[0].Decimals, back.Inputs[0].Default));
        // NaN bounds on the choice input come back as NaN, and the choice item prints as label,
        // arrow, value.
        Assert.True(double.IsNaN(back.Inputs[1].Min));
        Assert.Equal("A → \"a\"", back.Inputs[1].Choices.Single().ToString());
        Assert.True(back.Inputs[2].IsList);
        Assert.Equal(curve.ToJSON(), ((GeometryBase[])back.Inputs[2].Default!).Single().ToJSON());
        Assert.Equal(new[] { "Geo" }, back.Outputs.Select(o => o.NickName));
        Assert.Equal(new[] { "Lib 1.0" }, back.Dependencies);
        Assert.True(back.HasMessages);
        Assert.Null(SignatureIO.FromDictionary(null));

        var record = new InstanceRecord
        {
            DefinitionId = Guid.NewGuid(), DefinitionHash = "h", VariantHash = "v", State = "stale",
            Params = { ["Size"] = 2.5, ["Count"] = 3, ["On"] = true, ["Style"] = "\"a\"" },
            Labels = { ["Style"] = "A" },
            Guides = { ["Path"] = new GeometryBase[] { curve } },
            Errors = { "boom" },
        };
        // Each InstanceRecord field, including mixed-type parameters, labels, guide geometry and
        // errors, reads back equal with no error reported.
        var r = InstanceRecord.FromDictionary(record.ToDictionary().Clone(), out var error)!;
        Assert.Null(error);
        Assert.Equal((record.DefinitionId, "h", "v", "stale"), (r.DefinitionId, r.DefinitionHash, r.VariantHash, r.State));
        Assert.Equal(record.Params, r.Params);
        Assert.Equal("A", r.Labels["Style"]);
        Assert.Equal(curve.ToJSON(), r.Guides["Path"].Single().ToJSON());
        Assert.Equal(new[] { "boom" }, r.Errors);

        var variant = new VariantRecord
        {
            DefinitionId = record.DefinitionId, DefinitionHash = "h", DefinitionName = "Shelf", DefinitionVersion = 2, VariantHash = "v",
            Params = { ["Size"] = 2.5 }, DocUnits = 2, Payload = new byte[] { 1, 2 }, Messages = { "hi" }, GeomChecksum = "g1:x",
        };
        // VariantRecord keeps its payload bytes, messages, document units and checksum through the
        // same write, clone and read path.
        var v = VariantRecord.FromDictionary(variant.ToDictionary().Clone(), out _)!;
        Assert.Equal(("Shelf", 2, "v", 2, "g1:x"), (v.DefinitionName, v.DefinitionVersion, v.VariantHash, v.DocUnits, v.GeomChecksum));
        Assert.Equal(variant.Payload, v.Payload);
        Assert.Equal(variant.Messages, v.Messages);
        Assert.Equal(variant.Params, v.Params);
    }

    [Fact]
    public void HashRules()
    {
        var bytes = new byte[] { 1, 2, 3 };
        // Compress and Decompress round-trip, and the definition hash is 64 lowercase hex
        // characters.
        Assert.Equal(bytes, Hashing.Decompress(Hashing.Compress(bytes)));
        Assert.Matches("^[0-9a-f]{64}$", Hashing.DefinitionHash(bytes));

        var id = Guid.NewGuid();
        var values = new Dictionary<string, object> { ["Size"] = 2.0 };
        var guides = new Dictionary<string, GeometryBase[]> { ["Path"] = new GeometryBase[] { new LineCurve(Point3d.Origin, new Point3d(1, 0, 0)) } };
        // Hash fixes the definition id and hash so each assert varies one input. Equal values give
        // equal hashes, while a different Size, guide, unit system or layer mode each changes it.
        string Hash(Dictionary<string, object> v, Dictionary<string, GeometryBase[]> g, UnitSystem u = UnitSystem.Millimeters, string layers = "home")
            => Hashing.VariantHash(id, "h", v, g, u, layers);
        var baseline = Hash(values, guides);
        Assert.Equal(baseline, Hash(new Dictionary<string, object> { ["Size"] = 2.0 }, guides));
        Assert.NotEqual(baseline, Hash(new Dictionary<string, object> { ["Size"] = 3.0 }, guides));
        Assert.NotEqual(baseline, Hash(values, new Dictionary<string, GeometryBase[]> { ["Path"] = new GeometryBase[] { new LineCurve(Point3d.Origin, new Point3d(2, 0, 0)) } }));
        Assert.NotEqual(baseline, Hash(values, guides, UnitSystem.Meters));
        Assert.NotEqual(baseline, Hash(values, guides, layers: "named"));

        // A checksum counts as current only in full: an empty string or one missing its first
        // three characters does not. Moving the geometry 1 in Y changes it.
        var checksum = Hashing.GeometryChecksum(guides["Path"]);
        Assert.True(Hashing.IsCurrentChecksum(checksum));
        Assert.False(Hashing.IsCurrentChecksum(""));
        Assert.False(Hashing.IsCurrentChecksum(checksum[3..]));
        Assert.NotEqual(checksum, Hashing.GeometryChecksum(guides["Path"].Select(g => { var c = g.Duplicate(); c.Transform(Transform.Translation(new Vector3d(0, 1, 0))); return c; })));

        // Variant names are recognised by their form; a bare name, even one starting with 'PB ',
        // is not a variant name.
        var name = PBNames.VariantName("Shelf", baseline[..10]);
        Assert.True(PBNames.IsVariantName(name));
        Assert.False(PBNames.IsVariantName("Shelf"));
        Assert.False(PBNames.IsVariantName("PB Shelf"));
    }

    [Fact]
    public void GeometryKindsMatchNicknames()
    {
        var curve = new LineCurve(Point3d.Origin, new Point3d(1, 0, 0));
        Assert.True(GeometryKinds.Accepts("Curve", curve));
        Assert.False(GeometryKinds.Accepts("Point", curve));
        // Nicknames match regardless of case and an Extrusion counts as a brep. An unknown
        // nickname accepts the curve, but null is refused for Curve.
        Assert.True(GeometryKinds.Accepts("brep", new Extrusion(new[] { Point3d.Origin })));
        Assert.True(GeometryKinds.Accepts("whatever", curve));
        Assert.False(GeometryKinds.Accepts("Curve", null));
        // Count writes the number and the plural, uses 'no' for zero and names a Brep a
        // polysurface.
        Assert.Equal("2 curves", GeometryKinds.Count("Curve", 2));
        Assert.Equal("no mesh", GeometryKinds.Count("Mesh", 0));
        Assert.Equal("1 polysurface", GeometryKinds.Count("Brep", 1));
        Assert.Equal("3 meshes", GeometryKinds.Count("Mesh", 3));
    }

    [Fact]
    public void OutputLayersFollowNickNames()
    {
        // A document with no template. Ensure builds nested layers from a '::' path and returns
        // the same index when called again.
        var doc = RhinoDoc.Create(null);
        var index = OutputLayers.Ensure(doc, "Parts::Shelves");
        Assert.Equal("Parts::Shelves", doc.Layers[index].FullPath);
        Assert.Equal(index, OutputLayers.Ensure(doc, "Parts::Shelves"));
        Assert.Equal(doc.Layers.FindByFullPath("Parts", -1), doc.Layers.FindId(doc.Layers[index].ParentLayerId)!.Index);

        // With only a Geo output, everything goes to the home layer passed in. An output nicknamed
        // with a layer path makes the signature use named layers and maps to that path.
        var signature = new DefinitionSignature { Outputs = new[] { new OutputDefinition { NickName = "Geo" } } };
        Assert.False(OutputLayers.UsesNamedLayers(signature));
        Assert.Equal("Home", OutputLayers.PathFor(signature, "Geo", "Home"));
        signature.Outputs = new[] { new OutputDefinition { NickName = "Parts::Shelves" } };
        Assert.True(OutputLayers.UsesNamedLayers(signature));
        Assert.Equal("Parts::Shelves", OutputLayers.PathFor(signature, "Parts::Shelves", "Home"));
        Assert.Equal(index, OutputLayers.AttributesFor(index).LayerIndex);
    }
}
