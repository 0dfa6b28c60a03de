/*
 * Builds what the Properties page shows for a selection of parametric blocks: their ids, a title,
 * the most severe state present, variant messages without repeats, and one row per shared input.
 * Build reads each block's record, resolves its definition through the engine, and compares values
 * across blocks, so a row shows the first block's value and is flagged when others differ. RowsFor
 * gives the rows of a single record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ParamBlocks.Core;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ParamBlocks.UI;

/// <summary>One parameter as the editors show it.</summary>
internal sealed class ParamRow
{
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public InputKind Kind { get; init; }
    public double Min { get; init; }
    public double Max { get; init; }
    public int Decimals { get; init; }
    public IReadOnlyList<ChoiceItem> Choices { get; init; } = Array.Empty<ChoiceItem>();
    /// <summary>
    /// For a geometry input this is a GeometryBase array of the block's guides; otherwise it is the
    /// parameter value or the input's default.
    /// </summary>
    public object? Value { get; init; }

    /// <summary>The blocks disagree on the value.</summary>
    public bool Varies { get; init; }

    /// <summary>A geometry parameter's summary, e.g. "2 curves".</summary>
    public string? Display { get; init; }
}

/// <summary>What the Properties page shows for the selected parametric blocks.</summary>
internal sealed class PanelModel
{
    public bool IsEmpty => InstanceIds.Count == 0;
    public string Title { get; private set; } = "";
    public string State { get; private set; } = "ok";
    public List<Guid> InstanceIds { get; } = new();
    public List<ParamRow> Rows { get; } = new();
    public List<string> Messages { get; } = new();

    static readonly string[] NotOk = { "missing-definition", "stale", "edited-variant" };

    public static PanelModel Build(PBEngine engine, IEnumerable<RhinoObject> objects)
    {
        var model = new PanelModel();
        // Blocks whose record cannot be read are dropped, so they are neither counted nor listed
        // in InstanceIds.
        var blocks = objects.OfType<InstanceObject>().Where(PBEngine.IsPBInstance)
            .Select(o => (Object: o, Record: PBEngine.ReadInstance(o, out _)))
            .Where(b => b.Record != null).ToList();
        if (blocks.Count == 0) return model;

        model.InstanceIds.AddRange(blocks.Select(b => b.Object.Id));
        // NotOk is searched in its own order, so missing-definition outranks stale, which outranks
        // edited-variant; when none is present the state is "ok".
        model.State = NotOk.FirstOrDefault(s => blocks.Any(b => PBEngine.InState(b.Object, b.Record, s))) ?? "ok";
        var definitions = blocks.Select(b => engine.ResolveDefinition(b.Record)).ToList();
        var distinct = definitions.Where(d => d != null).Distinct().ToList();
        // The count in the second form is of distinct ids, so definitions that resolve to
        // different objects sharing one id count once; for example, three such blocks give "3
        // blocks, 1 definitions".
        model.Title = distinct.Count == 1 && definitions.All(d => d != null)
            ? distinct[0].Name + " v" + distinct[0].Version
            : blocks.Count + " blocks, " + distinct.Select(d => d.Id).Distinct().Count() + " definitions";

        foreach (var b in blocks)
            if (PBEngine.ReadVariant(b.Object.InstanceDefinition, out _) is { } variant)
                model.Messages.AddRange(variant.Messages.Where(m => !model.Messages.Contains(m)));

        // Rows are built only when every block's definition resolved; otherwise the page gets the
        // title, state and messages alone.
        if (distinct.Count == 0 || definitions.Any(d => d == null)) return model;
        var signatures = distinct.Select(engine.SignatureOf).ToList();
        foreach (var input in signatures[0].Inputs)
        {
            // An input is kept only when every selected definition has an input with that nickname
            // and the same kind; rows follow the first signature's input order.
            if (signatures.Any(s => s.FindInput(input.NickName!)?.Kind != input.Kind)) continue;
            var values = blocks.Select(b => ValueOf(b.Record, input)).ToList();
            // Values 2 and 2.0 both key as "2" and do not count as varying, while 2 and 3 do.
            var varies = values.Select(Key).Distinct().Count() > 1;
            model.Rows.Add(Row(input, values[0], varies));
        }
        return model;
    }

    /// <summary>The rows of one record, geometry parameters left out.</summary>
    public static IEnumerable<ParamRow> RowsFor(DefinitionSignature signature, InstanceRecord record) =>
        signature.Inputs.Where(i => i.Kind != InputKind.Geometry).Select(i => Row(i, ValueOf(record, i), false));

    /// <summary>A sentence for each state that is not ok; null for ok.</summary>
    public static string? StateDescription(string state) => state switch
    {
        "ok" => null,
        "stale" => "The last change could not be computed; the block still shows its previous geometry. Regenerate to try again.",
        "missing-definition" => "Its Parametric Block Definition is not in this document.",
        "edited-variant" => "Its geometry was edited with BlockEdit. Regenerate restores the computed geometry.",
        _ => "State: " + state,
    };

    /// <summary>
    /// A geometry input reads the block's guides, or an empty array when there are none; any other
    /// input falls back to its default when the record lacks a value.
    /// </summary>
    static object? ValueOf(InstanceRecord record, InputDefinition input) =>
        input.Kind == InputKind.Geometry
            ? record.Guides.TryGetValue(input.NickName!, out var g) ? g : Array.Empty<GeometryBase>()
            : record.Params.TryGetValue(input.NickName!, out var v) ? v : input.Default;

    /// <summary>
    /// Geometry is compared by its JSON text, and every other value by its invariant text.
    /// </summary>
    static string Key(object? value) => value is GeometryBase[] g
        ? string.Join(";", g.Select(x => x.ToJSON()))
        : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Display is set only for geometry rows: "(varies)" when the blocks differ, otherwise a
    /// summary from the input's geometry type and the first block's item count.
    /// </summary>
    static ParamRow Row(InputDefinition input, object? value, bool varies) => new()
    {
        Name = input.NickName!,
        Description = input.Description,
        Kind = input.Kind,
        Min = input.Min,
        Max = input.Max,
        Decimals = input.Decimals,
        Choices = input.Choices,
        Value = value,
        Varies = varies,
        Display = input.Kind != InputKind.Geometry ? null
            : varies ? "(varies)" : GeometryKinds.Count(input.GeometryType, ((GeometryBase[])value!).Length),
    };
}
