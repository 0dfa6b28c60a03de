namespace ParamBlocks.Core;

/// <summary>
/// A labelled choice and the expression it stands for.
/// </summary>
public sealed class ChoiceItem
{
    public ChoiceItem(string label, string expression)
    {
        Label = label;
        Expression = expression;
    }

    public string Label { get; }
    public string Expression { get; }

    // Label plus the expression it stands for.
    public override string ToString() => Label + " → " + Expression;
}

/// <summary>One input of a definition.</summary>
public sealed class InputDefinition
{
    public string? NickName { get; set; }
    public string? Description { get; set; }

    /// <summary>What kind of field the input is.</summary>
    public InputKind Kind { get; set; }

    /// <summary>Slider bounds and decimals.</summary>
    public double Min { get; set; }
    public double Max { get; set; }
    public int Decimals { get; set; }

    /// <summary>The geometry type nickname (see GeometryKinds).</summary>
    public string? GeometryType { get; set; }

    /// <summary>The choices offered for the input, in order.</summary>
    public IReadOnlyList<ChoiceItem> Choices { get; set; } = Array.Empty<ChoiceItem>();

    /// <summary>The input takes a list.</summary>
    public bool IsList { get; set; }

    /// <summary>The input's default value.</summary>
    public object? Default { get; set; }

    public override string ToString() => NickName + " (" + Kind + ")";
}

public sealed class OutputDefinition
{
    public string? NickName { get; set; }

    public override string ToString() => NickName!;
}

/// <summary>Snapshot of one block's interface: its meta, inputs, outputs and dependencies.</summary>
public sealed class DefinitionSignature
{
    public DefinitionMeta? Meta { get; set; }
    /// <summary>
    /// Inputs and Outputs default to empty lists, so they are only null if null is assigned
    /// explicitly.
    /// </summary>
    public IReadOnlyList<InputDefinition> Inputs { get; set; } = Array.Empty<InputDefinition>();
    public IReadOnlyList<OutputDefinition> Outputs { get; set; } = Array.Empty<OutputDefinition>();
    /// <summary>
    /// Get-only, so callers fill this list in place rather than replacing it.
    /// </summary>
    public List<string> Dependencies { get; } = new();

    public bool HasMessages { get; set; }

    /// <summary>
    /// Matching is ordinal and case-sensitive, unlike group nicknames. With duplicate nicknames the
    /// first input wins.
    /// </summary>
    public InputDefinition? FindInput(string nickName)
    {
        foreach (var input in Inputs)
        {
            if (string.Equals(input.NickName, nickName, StringComparison.Ordinal))
            {
                return input;
            }
        }

        return null;
    }

    /// <summary>The inputs of kind Geometry.</summary>
    public IEnumerable<InputDefinition> GeometryInputs =>
        Inputs.Where(i => i.Kind == InputKind.Geometry);

    /// <summary>
    /// Re-evaluated on each access against the current Inputs, and stops at the first geometry
    /// input.
    /// </summary>
    public bool HasGeometryInputs => GeometryInputs.Any();
}
