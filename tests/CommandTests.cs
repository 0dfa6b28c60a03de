/*
 * Drives each PB command through Host.Run with script text as a user would type it, then checks
 * the echoed messages along with the registry, the block records and the document state. Most
 * tests follow one sequence: Host.NewDoc, import the sample definition with _-PBImport, insert
 * with Host.Insert, select with Host.Select, and only then run the command under test. The helpers
 * Block, Import and Version2 are shared between tests. Block finds an instance even while it is
 * hidden, Import brings in the sample or a given file, and Version2 writes an edited copy of the
 * sample for the update test.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using ParamBlocks.Core;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace ParamBlocks.Tests;

/// <summary>The PB commands run as a user types them, one test a job.</summary>
public class CommandTests
{
    /// <summary>
    /// Importing the same file twice still leaves one registry entry. A file whose PB:OUT object
    /// has been removed is refused and adds nothing.
    /// </summary>
    [Fact]
    public void ImportReportsCountsAndRefusesBrokenFiles()
    {
        var doc = Host.NewDoc();
        var path = Host.SampleWithLibrary();
        var imported = Host.Run($"_-PBImport \"{path}\"");
        Assert.Contains("Imported Parametric Block Definition \"Sample\" v1 (mm): 5 parameters, 1 outputs.", imported);
        Assert.Contains("  depends on Looms 1.2 (Weaver, 0badc0de-0000-4000-8000-0000000000aa)", imported);
        Assert.Contains("Already in the document", Host.Run($"_-PBImport \"{path}\""));
        Assert.Single(Host.Engine.Registry.Definitions);

        // Host.SampleFile takes an edit to apply to the Grasshopper document plus a file name.
        // Here the first object nicknamed PB:OUT is removed, which the import reports as a missing
        // group.
        var broken = Host.SampleFile(d => d.Objects.Remove(d.Objects.First(o => o.NickName == "PB:OUT")), "Broken.gh");
        Assert.Contains("PBImport error: missing group PB:OUT", Host.Run($"_-PBImport \"{broken}\""));
        Assert.Single(Host.Engine.Registry.Definitions);
        var brokenBytes = File.ReadAllBytes(broken);
        // The broken bytes are wrapped in a record whose content hash matches them, so SignatureOf
        // has to read them itself. The loop asserts that the second call throws as well as the
        // first.
        var embedded = new DefinitionRecord { GhBytes = brokenBytes, ContentHash = Hashing.DefinitionHash(brokenBytes) };
        for (var i = 0; i < 2; i++) Assert.Throws<InvalidOperationException>(() => Host.Engine.SignatureOf(embedded));
    }

    [Fact]
    public void ImportCompletesAnIncompleteMeta()
    {
        Host.NewDoc();
        // NameOnly rewrites the META panel so it holds only a name, leaving id, version and units
        // absent.
        static void NameOnly(Grasshopper.Kernel.GH_Document d) => d.Objects.OfType<Grasshopper.Kernel.Special.GH_Panel>().First(p => p.NickName == "META").UserText = "name: Partial";
        var path = Host.SampleFile(NameOnly, "Partial.gh");
        var before = File.ReadAllBytes(path);

        // The dashed form only reports the incomplete META, showing a generated GUID id and mm
        // units, and imports nothing.
        var scripted = Host.Run($"_-PBImport \"{path}\"");
        Assert.Contains("PB:META of Partial.gh is incomplete", scripted);
        Assert.Matches("id: [0-9a-f-]{36}", scripted);
        Assert.Contains("units: mm", scripted);
        Assert.Empty(Host.Engine.Registry.Definitions);

        // Answering No to the prompt leaves the file byte-for-byte unchanged and the registry
        // empty.
        Host.Run($"_PBImport \"{path}\" No");
        Assert.Equal(before, File.ReadAllBytes(path));
        Assert.Empty(Host.Engine.Registry.Definitions);

        // Yes writes the completed META back into the .gh file and imports it under the panel's
        // name with units mm.
        var confirmed = Host.Run($"_PBImport \"{path}\" Yes");
        Assert.Contains("Added to the PB:META of Partial.gh", confirmed);
        Assert.Equal(("Partial", "mm"), (Host.Engine.Registry.Definitions.Single().Name, Host.Engine.Registry.Definitions.Single().Units));
        Assert.Contains("units: mm", File.ReadAllText(path));
    }

    [Fact]
    public void InfoReportsTheDocument()
    {
        Host.NewDoc();
        Host.Run($"_-PBImport \"{Host.SampleFile()}\"");
        Host.Insert();
        var info = Host.Run("_PBInfo");
        Assert.Contains("Parametric Block Definitions: 1", info);
        Assert.Contains("  Sample v1  id 3d5b1c2a-7e4f-4a6b-9c8d-0e1f2a3b4c5d  units mm", info);
        Assert.Contains("Blocks: 1  ok 1", info);
        Assert.Contains("Variants (hidden block definitions): 1, 0 unused", info);
        Assert.Contains("Native layer: ", info);
        // PBInfo also copies onto the clipboard the same text that Diagnostics.Text builds for the
        // active document.
        Assert.Equal(Diagnostics.Text(RhinoDoc.ActiveDoc), new Eto.Forms.Clipboard().Text);
    }

    /// <summary>
    /// Enumerates with HiddenObjects set, so the block can still be found while PBEdit keeps it
    /// hidden.
    /// </summary>
    static InstanceObject Block(Guid id) => (InstanceObject)RhinoDoc.ActiveDoc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true }).First(o => o.Id == id);

    /// <summary>
    /// With no path given, the sample file is imported.
    /// </summary>
    static void Import(string path = null) => Host.Run($"_-PBImport \"{path ?? Host.SampleFile()}\"");

    [Fact]
    public void ExportWritesTheImportedBytes()
    {
        Host.NewDoc();
        Import();
        var output = Path.Combine(Directory.CreateTempSubdirectory("pb").FullName, "out.gh");
        Assert.Contains("Exported \"Sample\" v1 to", Host.Run($"_-PBExport Sample \"{output}\""));
        // Export writes back exactly the bytes that were imported, compared here against
        // SolverTests.SampleBytes.
        Assert.Equal(SolverTests.SampleBytes, File.ReadAllBytes(output));
    }

    /// <summary>Version 2: Label renamed to Caption, Flip a number instead of a toggle.</summary>
    static string Version2() => Host.SampleFile(d =>
    {
        var meta = d.Objects.OfType<GH_Panel>().First(p => p.NickName == "META");
        // Only the version line changes, not the id, so the registry's Latest for the original id
        // returns this version.
        meta.UserText = meta.UserText.Replace("version: 1", "version: 2");
        d.Objects.OfType<GH_Panel>().First(p => p.NickName == "Label").NickName = "Caption";
        // The Boolean toggle is replaced in the same list slot by an integer parameter with the
        // same InstanceGuid and nickname. The update therefore sees Flip as the same input with a
        // different kind and a default of 7.
        var flip = d.Objects.OfType<GH_BooleanToggle>().Single();
        var number = new Param_Integer { NickName = "Flip", InstanceGuid = flip.InstanceGuid };
        number.SetPersistentData(7);
        d.Objects[d.Objects.IndexOf(flip)] = number;
    }, "v2.gh");

    [Fact]
    public void UpdateMigratesBlocksToTheNewVersion()
    {
        Host.NewDoc();
        Import();
        var kept = Host.Insert();
        var failing = Host.Insert();
        Host.Select(kept.Id);
        // kept gets Size 2, which solves; failing gets Size 0, which fails to solve (see the Set
        // test), so it stays on version 1.
        Host.Run("_-PBSet Size 2");
        Host.Select(failing.Id);
        Host.Run("_-PBSet Size 0");
        var output = Host.Run($"_-PBUpdate \"{Version2()}\"");
        Assert.Contains("Label: not in Sample v2", output);
        Assert.Contains("Flip: changed kind, using the new default", output);
        Assert.Contains("1 blocks updated, 1 failed (kept their previous version)", output);
        var v2 = Host.Engine.Registry.Latest(Host.Engine.Registry.Definitions[0].Id)!;
        var records = Host.Blocks.ToDictionary(b => b.Block.Id, b => b.Record);
        Assert.Equal(v2.ContentHash, records[kept.Id].DefinitionHash);
        // Size keeps its value 2, while Flip changed kind and so takes the new default 7. Label
        // has no counterpart in v2, and Caption holds the renamed panel's text.
        Assert.Equal((2.0, 7), ((double)records[kept.Id].Params["Size"], (int)records[kept.Id].Params["Flip"]));
        Assert.False(records[kept.Id].Params.ContainsKey("Label"));
        Assert.Equal("Sample path", records[kept.Id].Params["Caption"]);
        Assert.NotEqual(v2.ContentHash, records[failing.Id].DefinitionHash);
    }

    [Fact]
    public void InsertPlacesTheSolvedVariant()
    {
        var doc = Host.NewDoc();
        // With centimetre model units, Scale 2 and Angle 90 at 10,0,0, the box spans X 0 to 10 and
        // Y 0 to 20, as the asserts check.
        doc.ModelUnitSystem = UnitSystem.Centimeters;
        Import();
        Host.Run("_-PBInsert Sample Scale 2 Angle 90 10,0,0");
        var block = Host.Blocks.Single().Block;
        var box = Host.Box(block);
        Assert.Equal((-0.0, 10.0, 0.0, 20.0), (Math.Round(box.Min.X, 9), Math.Round(box.Max.X, 9), Math.Round(box.Min.Y, 9), Math.Round(box.Max.Y, 9)));
        Assert.Equal(1.0, Host.Blocks.Single().Record.Params["Size"]);
        // A second insert at the origin with no options lands on the same hidden variant
        // definition as the first.
        Host.Run("_-PBInsert Sample 0,0,0");
        Assert.Equal(2, Host.Blocks.Select(b => b.Block.InstanceDefinition.Index).Count(i => i == block.InstanceDefinition.Index));
        // An unknown name is reported and no block is added, so the count stays at 2.
        Assert.Contains("No Parametric Block Definition named 'Nope'", Host.Run("_-PBInsert Nope"));
        Assert.Equal(2, Host.Blocks.Count);
    }

    [Fact]
    public void SetUpdatesClampsAndMarksFailuresStale()
    {
        Host.NewDoc();
        Import();
        var block = Host.Insert();
        Host.Select(block.Id);
        // Parameter names match regardless of case: 'size' sets Size, and the box grows to 300 in
        // X.
        Host.Run("_-PBSet size 3");
        Assert.Equal(300, Host.Box(block).Max.X, 6);
        // An out-of-range value is clamped with a warning: 9 becomes 5, giving a Max X of 500.
        Assert.Contains("PBSet warning: Size: 9 adjusted to 5", Host.Run("_-PBSet Size 9"));
        Assert.Equal(500, Host.Box(block).Max.X, 6);
        // Size 0 fails in the solve. The geometry keeps its last good size, and the PB.State user
        // string marks the block stale.
        Assert.Contains("PBSet error: Scale: Scale factor is zero", Host.Run("_-PBSet Size 0"));
        Assert.Equal(500, Host.Box(block).Max.X, 6);
        Assert.Equal("stale", block.Attributes.GetUserString("PB.State"));
        Assert.Contains("Unknown parameter 'Depth'", Host.Run("_-PBSet Depth 1"));
    }

    [Fact]
    public void RegenerateRestoresAVariantEditedBehindThePlugIn()
    {
        var doc = Host.NewDoc();
        Import();
        var block = Host.Insert();
        var computed = Host.Box(block).Max;
        // Writing a point straight into the variant definition changes its geometry without going
        // through the plug-in.
        doc.InstanceDefinitions.ModifyGeometry(block.InstanceDefinition.Index, new[] { new Point(new Point3d(7, 7, 7)) }, null);
        Assert.Contains("Regenerated 1 blocks (1 variants)", Host.Run("_PBRegenerate All"));
        Assert.Equal(computed, Host.Box(block).Max);
        Host.Select(block.Id);
        // Without All, only the selected block is regenerated.
        Assert.Contains("Regenerated 1 blocks", Host.Run("_PBRegenerate"));

        // Once the definition is gone from the registry and the variant's 'pb' user dictionary is
        // removed, nothing is left to rebuild from. The block keeps its name and version in user
        // strings and is marked missing-definition.
        Host.Engine.Registry.Remove(Host.Engine.Registry.Definitions[0]);
        block.InstanceDefinition.UserDictionary.Remove("pb");
        Assert.Contains("is not in this document", Host.Run("_PBRegenerate"));
        Assert.Equal(("Sample", "1", "missing-definition"), (block.Attributes.GetUserString("PB.Definition"), block.Attributes.GetUserString("PB.Version"), block.Attributes.GetUserString("PB.State")));
    }

    [Fact]
    public void ExtractAddsTheGuidesSelected()
    {
        var doc = Host.NewDoc();
        Import();
        Host.Run("_-PBInsert Sample Angle 90 10,0,0");
        Host.Select(Host.Blocks.Single().Block.Id);
        // Extract adds the Path guide as a selected object in world placement. Its second point is
        // checked after the 90 degree turn and the move to 10,0,0.
        Assert.Contains("Extracted 1 object(s) from 1 block(s)", Host.Run("_-PBExtract Path"));
        var curve = (Curve)doc.Objects.GetSelectedObjects(false, false).Single().Geometry;
        Assert.Equal(new Point3d(10, 100, 0), new Point3d(Math.Round(curve.Points[1].X, 9), Math.Round(curve.Points[1].Y, 9), 0));
    }

    [Fact]
    public void DetachMakesAnOrdinaryBlock()
    {
        var doc = Host.NewDoc();
        Import();
        var block = Host.Insert();
        var variant = block.InstanceDefinition;
        Host.Select(block.Id);
        // The detached block is named from the definition name followed by the parameter values; a
        // second detach with the same values gets ' (2)' appended.
        Assert.Contains("Detached as block \"Sample Sample path 1 Round\".", Host.Run("_PBDetach"));
        var detached = (InstanceObject)doc.Objects.FindId(block.Id);
        Assert.Equal("Sample Sample path 1 Round", detached.InstanceDefinition.Name);
        Assert.False(PBEngine.IsPBInstance(detached));
        Assert.DoesNotContain(detached.Attributes.GetUserStrings().AllKeys, k => k!.StartsWith("PB."));
        // The hidden variant the block used before detaching is deleted, and the detached instance
        // carries no PB. user strings.
        Assert.True(variant.IsDeleted);
        Host.Select(Host.Insert().Id);
        Assert.Contains("Detached as block \"Sample Sample path 1 Round (2)\".", Host.Run("_PBDetach"));
    }

    [Fact]
    public void SelectSimilarMatchesValuesAndState()
    {
        var doc = Host.NewDoc();
        Import();
        var a = Host.Insert();
        var b = Host.Insert();
        var c = Host.Insert();
        Host.Select(b.Id);
        Host.Run("_-PBSet Size 2");
        Host.Select(c.Id);
        Host.Run("_-PBSet Size 0");
        Host.Select(a.Id);
        // With no options, all three blocks match. SameValues picks a and c: c's set to Size 0
        // failed, so it kept a's values, while b moved to Size 2.
        Assert.Contains("Selected 3 block(s).", Host.Run("_PBSelectSimilar Enter"));
        Host.Select(a.Id);
        Assert.Contains("Selected 2 block(s).", Host.Run("_PBSelectSimilar Match SameValues Enter"));
        Assert.Equal(new[] { a.Id, c.Id }.Order(), doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).Order());
        Host.Select(a.Id);
        // State Stale selects only c, the block whose set failed.
        Host.Run("_PBSelectSimilar State Stale Enter");
        Assert.Equal(c.Id, doc.Objects.GetSelectedObjects(false, false).Single().Id);
    }

    [Fact]
    public void EditGuidesOnTheEditLayer()
    {
        var doc = Host.NewDoc();
        Import();
        var block = Host.Insert();
        var other = doc.Layers[OutputLayers.Ensure(doc, "Other")];
        Host.Select(block.Id);
        // PBEdit hides the block, locks the other layers, and creates an editing layer holding one
        // object for the Path guide, making that layer current.
        Host.Run("_-PBEdit Path");
        var edit = doc.Layers.Single(l => l.Name == "Parametric block (editing)" && !l.IsDeleted);
        Assert.True(Block(block.Id).IsHidden);
        Assert.True(other.IsLocked && doc.Layers[0].IsLocked && !edit.IsLocked);
        Assert.Equal(edit.Index, doc.Layers.CurrentLayerIndex);
        Assert.Single(doc.Objects.FindByLayer(edit));

        // Finishing with everything deleted is refused and the block stays hidden, so the edit
        // remains open.
        Host.Run("_SelAll _Delete");
        Assert.Contains("the edited geometry produces nothing", Host.Run("_PBEditDone"));
        Assert.True(Block(block.Id).IsHidden);
        // The new line from 0,0,0 to 0,80,0 becomes the guide, and the block's height follows to
        // 80. The edit layer is then deleted, locks are lifted and layer 0 is current again.
        Host.Run("_Line 0,0,0 0,80,0");
        Assert.Contains("Sample updated.", Host.Run("_PBEditDone"));
        Assert.False(Block(block.Id).IsHidden);
        Assert.Equal(80, Host.Box(Block(block.Id)).Max.Y, 6);
        Assert.Equal(new Point3d(0, 80, 0), Host.Blocks.Single().Record.Guides["Path"].Single().Points[1]);
        Assert.True(edit.IsDeleted);
        Assert.False(other.IsLocked || doc.Layers[0].IsLocked);
        Assert.Equal(0, doc.Layers.CurrentLayerIndex);

        Host.Select(block.Id);
        // Cancel discards the deletion: the stored guide still ends at 0,80,0 and the block is the
        // only object left.
        Host.Run("_-PBEdit Path _SelAll _Delete _PBEditCancel");
        Assert.Equal(new Point3d(0, 80, 0), Host.Blocks.Single().Record.Guides["Path"].Single().Points[1]);
        Assert.False(Block(block.Id).IsHidden || doc.Layers[0].IsLocked);
        Assert.Equal(1, doc.Objects.Count);

        Host.Select(block.Id);
        Host.Run("_-PBEdit Path");
        // An object added on another layer during the edit is moved to the edit layer after
        // running an empty script. Cancel then puts it back on its own layer.
        var pasted = doc.Objects.Add(new LineCurve(Point3d.Origin, new Point3d(0, 5, 0)), new ObjectAttributes { LayerIndex = other.Index });
        Host.Run("");
        Assert.Equal(EditMode.Current!.EditLayerIndex, doc.Objects.FindId(pasted).Attributes.LayerIndex);
        Host.Run("_PBEditCancel");
        Assert.Equal(other.Index, doc.Objects.FindId(pasted)?.Attributes.LayerIndex);
    }

    [Fact]
    public void EditWithoutGeometryParametersAsksForThePropertiesPage()
    {
        Host.NewDoc();
        // Removing the fifth id from the PB:IN group leaves no geometry input to edit. PBEdit
        // therefore opens the object properties panel instead of edit mode and keeps the block
        // selected.
        Import(Host.SampleFile(d => d.Objects.OfType<GH_Group>().First(g => g.NickName == "PB:IN").ObjectIDs.RemoveAt(4), "Fixed.gh"));
        var block = Host.Insert();
        Host.Select(block.Id);
        Host.Run("_-PBEdit");
        Assert.Null(EditMode.Current);
        Assert.True(Panels.IsPanelVisible(PanelIds.ObjectProperties));
        Assert.Equal(block.Id, RhinoDoc.ActiveDoc.Objects.GetSelectedObjects(false, false).Single().Id);
    }

    [Fact]
    public void PurgeRemovesUnusedVariants()
    {
        var doc = Host.NewDoc();
        Import();
        Host.Insert();
        // The first two blocks share one variant. The third is moved to a Size 4 variant and then
        // deleted, so purge removes exactly that one and a single variant remains.
        var unused = Host.Insert("Scale 3");
        Host.Run("_-PBInsert Sample 5,0,0");
        Host.Select(Host.Blocks.Last().Block.Id);
        Host.Run("_-PBSet Size 4 _SelNone");
        var variant = Host.Blocks.Last().Block.InstanceDefinition;
        Host.Select(Host.Blocks.Last().Block.Id);
        Host.Run("_Delete");
        Assert.Contains("Removed 1 unused variant(s).", Host.Run("_PBPurge"));
        Assert.True(variant.IsDeleted);
        Assert.Single(Host.Engine.Variants());
    }

    [Fact]
    public void DeleteRefusesADefinitionInUse()
    {
        Host.NewDoc();
        Import();
        var block = Host.Insert();
        // Delete refuses while any block uses the definition. After the block is deleted it
        // removes the definition together with its variants.
        Assert.Contains("\"Sample\" is used by 1 block(s)", Host.Run("_-PBDelete Sample"));
        Assert.Single(Host.Engine.Registry.Definitions);
        Host.Select(block.Id);
        Host.Run("_Delete");
        Assert.Contains("Removed \"Sample\" from this document.", Host.Run("_-PBDelete Sample"));
        Assert.Empty(Host.Engine.Registry.Definitions);
        Assert.Empty(Host.Engine.Variants());
    }
}
