// Stand-in for Grasshopper's special objects (Grasshopper.Kernel.Special): group, panel, number
// slider, value list and boolean toggle, each outputting its current value. Written for Parametric Blocks; not McNeel's code.
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special;

public class GH_Group : GH_DocumentObject
{
    public GH_Group() : base("Group", "Group", "A group of objects") { }
    public override Guid ComponentGuid => new("a1f0c0de-0003-4000-8000-000000000001");
    public List<Guid> ObjectIDs { get; } = new();
    public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);

    public void AddObject(Guid id) { if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id); }
    public List<IGH_DocumentObject> Objects() => ObjectIDs.Select(id => OnPingDocument()?.FindObject(id, true)).Where(o => o != null).ToList();

    public override void Write(GH_IWriter writer)
    {
        base.Write(writer);
        writer.SetInt32("Colour", Colour.ToArgb());
        writer.SetInt32("ID_Count", ObjectIDs.Count);
        for (var i = 0; i < ObjectIDs.Count; i++) writer.SetGuid("ID", i, ObjectIDs[i]);
    }

    public override void Read(GH_IReader reader)
    {
        base.Read(reader);
        if (reader.ItemExists("Colour")) Colour = Color.FromArgb(reader.GetInt32("Colour"));
        ObjectIDs.Clear();
        for (var i = 0; i < reader.GetInt32("ID_Count"); i++) ObjectIDs.Add(reader.GetGuid("ID", i));
    }
}

/// <summary>A panel: its sources' data when wired, else its text.</summary>
public class GH_Panel : GH_Param<GH_String>
{
    public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values") { }
    public override Guid ComponentGuid => new("a1f0c0de-0003-4000-8000-000000000002");
    public override string TypeName => "Text";
    public string UserText { get; set; } = "";
    protected override IEnumerable<object> OwnData() => new object[] { new GH_String(UserText) };

    public override void Write(GH_IWriter writer) { base.Write(writer); writer.SetString("UserText", UserText); }
    public override void Read(GH_IReader reader) { base.Read(reader); UserText = reader.ItemExists("UserText") ? reader.GetString("UserText") : ""; }
}

public class GH_NumberSlider : GH_Param<GH_Number>
{
    public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values") { }
    public override Guid ComponentGuid => new("a1f0c0de-0003-4000-8000-000000000003");
    public override string TypeName => "Number";
    public GH_SliderBase Slider { get; } = new();

    /// <summary>Sets the value, rounded to the slider's accuracy.</summary>
    public bool SetSliderValue(decimal value)
    {
        Slider.Value = Math.Round(value, Slider.Type == GH_SliderAccuracy.Float ? Slider.DecimalPlaces : 0);
        return true;
    }

    protected override IEnumerable<object> OwnData() => new object[] { new GH_Number((double)Slider.Value) };

    public override void Write(GH_IWriter writer)
    {
        base.Write(writer);
        writer.SetInt32("Type", (int)Slider.Type);
        writer.SetDecimal("Min", Slider.Minimum);
        writer.SetDecimal("Max", Slider.Maximum);
        writer.SetInt32("Digits", Slider.DecimalPlaces);
        writer.SetDecimal("Value", Slider.Value);
    }

    public override void Read(GH_IReader reader)
    {
        base.Read(reader);
        Slider.Type = (GH_SliderAccuracy)reader.GetInt32("Type");
        Slider.Minimum = reader.GetDecimal("Min");
        Slider.Maximum = reader.GetDecimal("Max");
        Slider.DecimalPlaces = reader.GetInt32("Digits");
        Slider.Value = reader.GetDecimal("Value");
    }
}

public class GH_ValueListItem
{
    public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
    public string Name { get; set; }
    public string Expression { get; set; }
    public bool Selected { get; set; }

    /// <summary>The expression's value: a number, true/false, a quoted text, or the expression as text.</summary>
    public IGH_Goo Value
    {
        get
        {
            // Only plain numbers, true or false and double-quoted text are recognized here, so an
            // expression such as 1+2 comes out as the text "1+2". Grasshopper's own value list
            // instead evaluates the expression and gives its result.
            var e = (Expression ?? "").Trim();
            if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new GH_Number(d);
            if (bool.TryParse(e, out var b)) return new GH_Boolean(b);
            return new GH_String(e.Length >= 2 && e[0] == '"' && e[^1] == '"' ? e[1..^1] : e);
        }
    }
}

public class GH_ValueList : GH_Param<IGH_Goo>
{
    public GH_ValueList() : base("Value List", "List", "Provides a list of preset values to choose from") { }
    public override Guid ComponentGuid => new("a1f0c0de-0003-4000-8000-000000000004");
    public override string TypeName => "Value";
    public List<GH_ValueListItem> ListItems { get; } = new();
    public GH_ValueListItem FirstSelectedItem => ListItems.FirstOrDefault(i => i.Selected);

    public void SelectItem(int index)
    {
        for (var i = 0; i < ListItems.Count; i++) ListItems[i].Selected = i == index;
    }

    protected override IEnumerable<object> OwnData() => FirstSelectedItem is { } item ? new object[] { item.Value } : Array.Empty<object>();

    public override void Write(GH_IWriter writer)
    {
        base.Write(writer);
        writer.SetInt32("ListCount", ListItems.Count);
        for (var i = 0; i < ListItems.Count; i++)
        {
            var item = writer.CreateChunk("ListItem", i);
            item.SetString("Name", ListItems[i].Name);
            item.SetString("Expression", ListItems[i].Expression);
            item.SetBoolean("Selected", ListItems[i].Selected);
        }
    }

    public override void Read(GH_IReader reader)
    {
        base.Read(reader);
        ListItems.Clear();
        for (var i = 0; i < reader.GetInt32("ListCount"); i++)
        {
            var item = reader.FindChunk("ListItem", i);
            ListItems.Add(new GH_ValueListItem(item.GetString("Name"), item.GetString("Expression")) { Selected = item.ItemExists("Selected") && item.GetBoolean("Selected") });
        }
    }
}

public class GH_BooleanToggle : GH_Param<GH_Boolean>
{
    public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Boolean (true/false) toggle") { }
    public override Guid ComponentGuid => new("a1f0c0de-0003-4000-8000-000000000005");
    public override string TypeName => "Boolean";
    public bool Value { get; set; }
    protected override IEnumerable<object> OwnData() => new object[] { new GH_Boolean(Value) };

    public override void Write(GH_IWriter writer) { base.Write(writer); writer.SetBoolean("ToggleValue", Value); }
    public override void Read(GH_IReader reader) { base.Read(reader); Value = reader.GetBoolean("ToggleValue"); }
}
