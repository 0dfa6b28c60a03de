/*
 * Checks what the plug-in does across a document's life: purging unused variants on save, bringing
 * definitions and blocks back on open, handling newer or absent plug-in data, cleaning up edits
 * left open at save, and noticing BlockEdit changes. Files are saved to a fresh temp folder, and
 * some are rewritten as JSON through EditFile before being opened again. The saved file is
 * therefore read as JSON text with 'plugins' and 'definitions' entries. RhinoSession and
 * StartupTests load RhinoCommon and the plug-in into a separate AssemblyLoadContext to test
 * Grasshopper loading from a fresh start.
 */
using System.Text.Json.Nodes;
using ParamBlocks.Core;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ParamBlocks.Tests;

/// <summary>What the plug-in does on its own over a document's life: save, open, BlockEdit noticed.</summary>
public class DocumentTests
{
    static string NewFile() => Path.Combine(Directory.CreateTempSubdirectory("pb").FullName, "a.3dm");

    static void Import() => Host.Run($"_-PBImport \"{Host.SampleFile()}\"");

    /// <summary>
    /// Parses the saved file as JSON, lets the caller change the tree, and writes it back in place.
    /// </summary>
    static void EditFile(string file, Action<JsonNode> edit)
    {
        var root = JsonNode.Parse(File.ReadAllText(file))!;
        edit(root);
        File.WriteAllText(file, root.ToJsonString());
    }

    [Fact]
    public void SaveAndOpenBringDefinitionsAndBlocksBack()
    {
        var doc = Host.NewDoc();
        Import();
        var block = Host.Insert();
        var spare = Host.Insert();
        Host.Select(spare.Id);
        // The spare block moves to a Size 3 variant and is then deleted, so the save removes that
        // one cached variant.
        Host.Run("_-PBSet Size 3 _Delete");
        var file = NewFile();
        Assert.Contains("deleted 1 cached variant(s) no block uses", Host.Run($"_Save \"{file}\""));
        Host.Run($"_Open \"{file}\"");
        // Opening makes a new active document. The definition, the remaining block with its id and
        // its one variant come back, and the block can still be solved.
        Assert.NotSame(doc, RhinoDoc.ActiveDoc);
        Assert.Single(Host.Engine.Registry.Definitions);
        Assert.Equal(block.Id, Host.Blocks.Single().Block.Id);
        Assert.Single(Host.Engine.Variants());
        Host.Select(block.Id);
        Host.Run("_-PBSet Size 2");
        Assert.Equal(200, Host.Box(Host.Blocks.Single().Block).Max.X, 6);
        Assert.Contains("Regenerated 1 blocks", Host.Run("_SelNone _PBRegenerate All"));

        // With PurgeOnSave off, the unused variant is kept on save, so two remain. The finally
        // restores the setting for later tests.
        PBSettings.PurgeOnSave = false;
        try
        {
            Host.Run("_-PBInsert Sample Scale 2 0,0,0 _SelLast _-PBSet Size 4 _Delete");
            Assert.DoesNotContain("cached variant", Host.Run($"_Save \"{file}\""));
            Assert.Equal(2, Host.Engine.Variants().Count());
        }
        finally { PBSettings.PurgeOnSave = true; }
    }

    [Fact]
    public void NewerPlugInDataIsLeftAlone()
    {
        Host.NewDoc();
        Import();
        var file = NewFile();
        Host.Run($"_Save \"{file}\"");
        // Replacing the plug-in's first saved value with [2, 0] makes open report newer data and
        // load no definitions.
        EditFile(file, root => root["plugins"]!.AsObject().Single().Value![0] = new JsonArray(2, 0));
        Assert.Contains("saved by a newer version of Parametric Blocks", Host.Run($"_Open \"{file}\""));
        Assert.Empty(Host.Engine.Registry.Definitions);
    }

    [Fact]
    public void DefinitionsAreRecoveredFromVariants()
    {
        Host.NewDoc();
        Import();
        var block = Host.Insert();
        var file = NewFile();
        Host.Run($"_Save \"{file}\"");
        // With the plug-in section removed, the registry is empty after open. Setting a parameter
        // still works and export returns the original bytes, so the definition comes back from the
        // variant's stored payload.
        EditFile(file, root => root["plugins"] = new JsonObject());
        Host.Run($"_Open \"{file}\"");
        Assert.Empty(Host.Engine.Registry.Definitions);
        Host.Select(block.Id);
        Assert.Contains("Size = 2: 1 updated.", Host.Run("_-PBSet Size 2"));
        var output = Path.Combine(Path.GetDirectoryName(file)!, "out.gh");
        Host.Run($"_-PBExport Sample \"{output}\"");
        Assert.Equal(SolverTests.SampleBytes, File.ReadAllBytes(output));

        // The second pass also swaps the variant's payload for other compressed bytes, so recovery
        // fails and PBInfo reports the hash mismatch.
        EditFile(file, root =>
        {
            root["plugins"] = new JsonObject();
            var pb = root["definitions"]![0]!["user"]!["pb"]!["dictionary"]!;
            pb["payload"]!["bytes"] = Convert.ToBase64String(Hashing.Compress(new byte[] { 1 }));
        });
        Host.Run($"_Open \"{file}\"");
        Assert.Contains("No Parametric Block Definitions", Host.Run("_-PBExport Sample"));
        Host.Select(block.Id);
        Assert.Contains("The definitions of these blocks are not available.", Host.Run("_-PBSet Size 2"));
        Assert.Contains("payload doesn't match its definition hash", Host.Run("_PBInfo"));
    }

    [Fact]
    public void AnUnfinishedEditIsCleanedUpOnOpen()
    {
        var doc = Host.NewDoc();
        Import();
        var block = Host.Insert();
        Host.Select(block.Id);
        // The file is saved while PBEdit is active. On open, the objects and layers left by the
        // edit are undone, leaving only the block, visible, with no locked layer and no edit
        // layer.
        Host.Run("_-PBEdit Path");
        var file = NewFile();
        Host.Run($"_Save \"{file}\"");
        Assert.Contains("restored 3 object(s) and layer(s) left by an unfinished edit", Host.Run($"_Open \"{file}\""));
        var opened = RhinoDoc.ActiveDoc;
        Assert.Equal(new[] { block.Id }, opened.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true }).Select(o => o.Id));
        Assert.False(opened.Objects.FindId(block.Id).IsHidden);
        Assert.All(opened.Layers.Where(l => !l.IsDeleted), l => Assert.False(l.IsLocked));
        Assert.DoesNotContain(opened.Layers, l => !l.IsDeleted && l.Name == "Parametric block (editing)");
    }

    [Fact]
    public void BlockEditIsAnnouncedOnce()
    {
        var doc = Host.NewDoc();
        Import();
        var block = Host.Insert();
        Host.Insert();
        // Changing the variant's geometry directly is announced once on the next run, with the
        // count of blocks sharing it. A second empty run says nothing, and regenerating then
        // setting doesn't mention BlockEdit.
        doc.InstanceDefinitions.ModifyGeometry(block.InstanceDefinition.Index, new[] { new Point(new Point3d(1, 2, 3)) }, null);
        Assert.Contains($"variant {block.InstanceDefinition.Name} was edited with BlockEdit; 2 block(s) now show edited geometry", Host.Run(""));
        Assert.Equal("", Host.Run(""));
        Host.Select(block.Id);
        Assert.DoesNotContain("BlockEdit", Host.Run("_PBRegenerate _-PBSet Size 2"));
    }
}

/// <summary>A Rhino started afresh: the stand-in and the plug-in loaded into a load context of their own.</summary>
public sealed class RhinoSession : System.Runtime.Loader.AssemblyLoadContext
{
    /// <summary>
    /// The RhinoCommon assembly as loaded into this context; every call reaches its types through
    /// reflection.
    /// </summary>
    readonly System.Reflection.Assembly _rhino;

    /// <summary>
    /// Creates a document and writes PreloadGrasshopper into this plug-in's settings before loading
    /// the plug-in from its assembly path, so the value is set by the time it loads.
    /// </summary>
    public RhinoSession(bool loadGrasshopperAtStartup)
    {
        _rhino = LoadFromAssemblyName(new System.Reflection.AssemblyName("RhinoCommon"));
        Call("Rhino.RhinoDoc", "Create", (object)null);
        var settings = Call("Rhino.PlugIns.PlugIn", "GetPluginSettings", typeof(ParamBlocksPlugin).GUID, false);
        settings.GetType().GetMethod("SetBool")!.Invoke(settings, new object[] { "PreloadGrasshopper", loadGrasshopperAtStartup });
        // LoadPlugIn takes the plug-in id by reference, so it is passed as Guid.Empty in the args
        // array.
        var load = new object[] { typeof(ParamBlocksPlugin).Assembly.Location, Guid.Empty };
        _rhino.GetType("Rhino.PlugIns.PlugIn")!.GetMethod("LoadPlugIn", new[] { typeof(string), typeof(Guid).MakeByRefType() })!.Invoke(null, load);
    }

    /// <summary>
    /// Resolves each assembly from a DLL of that name in the test output folder, giving this
    /// context its own copies. Returning null falls back to default resolution.
    /// </summary>
    protected override System.Reflection.Assembly Load(System.Reflection.AssemblyName name)
    {
        var path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
        return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
    }

    object Call(string type, string method, params object[] args) => _rhino.GetType(type)!.GetMethod(method)!.Invoke(null, args);

    public void Idle() => Call("Rhino.RhinoApp", "RaiseIdle");
    /// <summary>From now on an idle pass also comes inside the command that adds an object.</summary>
    public void IdleWhileAddingObjects()
    {
        // Hooks RhinoDoc.AddRhinoObject to OnAdded, which raises an idle pass.
        var added = _rhino.GetType("Rhino.RhinoDoc")!.GetEvent("AddRhinoObject")!;
        added.AddEventHandler(null, Delegate.CreateDelegate(added.EventHandlerType!, this, GetType().GetMethod(nameof(OnAdded))!));
    }
    /// <summary>
    /// Public so that GetMethod, which finds only public members by name, can bind it.
    /// </summary>
    public void OnAdded(object sender, EventArgs e) => Idle();
    public void Run(string script) => Call("Rhino.RhinoApp", "RunScript", script, true);
    public bool GrasshopperLoaded => (bool)Call("Rhino.RhinoApp", "IsPlugInLoaded", "Grasshopper");
}

public class StartupTests
{
    [Fact]
    public void GrasshopperLoadsAtStartupOnlyWhenAsked()
    {
        var early = new RhinoSession(loadGrasshopperAtStartup: true);
        var late = new RhinoSession(loadGrasshopperAtStartup: false);
        // The first idle pass doesn't load Grasshopper straight away. After waiting over a second,
        // an idle raised inside the _Point command still doesn't load it.
        early.Idle();
        Assert.False(early.GrasshopperLoaded);
        Thread.Sleep(1100);
        early.IdleWhileAddingObjects();
        early.Run("_Point 0,0,0");
        Assert.False(early.GrasshopperLoaded);
        // The next idle outside a command loads it in the early session, while the late session
        // stays without it on idle.
        early.Idle();
        late.Idle();
        Assert.True(early.GrasshopperLoaded);
        Assert.False(late.GrasshopperLoaded);
        // The late session loads Grasshopper only when a PB command needs it.
        late.Run($"_-PBImport \"{Host.SampleFile()}\"");
        Assert.True(late.GrasshopperLoaded);
    }
}
