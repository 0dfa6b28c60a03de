using Rhino.Geometry;

namespace ParamBlocks.Core;

/// <summary>What kind of field an input is.</summary>
public enum InputKind
{
    Number,
    Integer,
    Boolean,
    Text,
    Choice,
    Geometry,
}

/// <summary>Opens, validates and solves a definition; PBEngine's only way to Grasshopper.</summary>
public interface ISolver
{
    DefinitionSignature Inspect(byte[] ghBytes, string contentHash, List<string> errors, List<string> warnings = null);
    SolveResult Solve(byte[] ghBytes, string contentHash, IReadOnlyDictionary<string, object> values);
    byte[] CompleteMeta(byte[] ghBytes, string name, string units, List<string> added);
}

/// <summary>One solve: the geometry of each output by nickname, and what the definition said.</summary>
public sealed class SolveResult
{
    /// <summary>
    /// Only Errors decide Ok. Warnings and messages never make a solve fail.
    /// </summary>
    public bool Ok => Errors.Count == 0;
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> Messages { get; } = new();
    /// <summary>
    /// Outputs are looked up by nickname with ordinal comparison, so case matters.
    /// </summary>
    public Dictionary<string, List<GeometryBase>> Outputs { get; } = new(StringComparer.Ordinal);
}

/// <summary>The outcome of a block operation on one instance.</summary>
public sealed class InstanceResult
{
    public Guid InstanceId { get; set; }
    public bool Ok { get; set; }
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    public InstanceRecord Record { get; set; }
    public VariantResult Variant { get; set; }
    public bool Swapped { get; set; }
}

/// <summary>The variant a configuration resolved to: found or built.</summary>
public sealed class VariantResult
{
    public string VariantHash { get; set; }
    /// <summary>
    /// -1 means no index has been set yet.
    /// </summary>
    public int Index { get; set; } = -1;
    public bool Reused { get; set; }
    /// <summary>
    /// As with SolveResult, only Errors affect Ok.
    /// </summary>
    public bool Ok => Errors.Count == 0;
    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> Messages { get; } = new();
}
