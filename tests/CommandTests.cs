using ParamBlocks.Core;
using Rhino;

namespace ParamBlocks.Tests;

/// <summary>The PB commands run as a user types them, one test a job.</summary>
public class CommandTests
{
    [Fact]
    public void ImportReportsCountsAndRefusesBrokenFiles()
    {
        var doc = Host.NewDoc();
        var path = Host.SampleFile();
        Assert.Contains("Imported Parametric Block Definition \"Sample\" v1 (mm): 5 parameters, 1 outputs.", Host.Run($"_-PBImport \"{path}\""));
        Assert.Contains("Already in the document", Host.Run($"_-PBImport \"{path}\""));
        Assert.Single(Host.Engine.Registry.Definitions);

        var broken = Host.SampleFile(d => d.Objects.Remove(d.Objects.First(o => o.NickName == "PB:OUT")), "Broken.gh");
        Assert.Contains("PBImport error: missing group PB:OUT", Host.Run($"_-PBImport \"{broken}\""));
        Assert.Single(Host.Engine.Registry.Definitions);
    }

    [Fact]
    public void ImportCompletesAnIncompleteMeta()
    {
        Host.NewDoc();
        static void NameOnly(Grasshopper.Kernel.GH_Document d) => d.Objects.OfType<Grasshopper.Kernel.Special.GH_Panel>().First(p => p.NickName == "META").UserText = "name: Partial";
        var path = Host.SampleFile(NameOnly, "Partial.gh");
        var before = File.ReadAllBytes(path);

        var scripted = Host.Run($"_-PBImport \"{path}\"");
        Assert.Contains("PB:META of Partial.gh is incomplete", scripted);
        Assert.Matches("id: [0-9a-f-]{36}", scripted);
        Assert.Contains("units: mm", scripted);
        Assert.Empty(Host.Engine.Registry.Definitions);

        Host.Run($"_PBImport \"{path}\" No");
        Assert.Equal(before, File.ReadAllBytes(path));
        Assert.Empty(Host.Engine.Registry.Definitions);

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
        Assert.Equal(Diagnostics.Text(RhinoDoc.ActiveDoc), new Eto.Forms.Clipboard().Text);
    }
}
