/*
 * Holds an insert's settings as mutable fields: the definition, input values and world-space picks
 * keyed by ordinal name, plus point, scale and rotation, each with a prompt flag.
 */
using System;
using System.Collections.Generic;
using ParamBlocks.Core;
using Rhino.Geometry;

namespace ParamBlocks.UI;

internal sealed class InsertChoice
{
    public DefinitionRecord? Definition;
    public Dictionary<string, object?> Values = new(StringComparer.Ordinal);
    public Dictionary<string, GeometryBase[]> PickedWorld = new(StringComparer.Ordinal);
    public bool PromptPoint = true;
    public Point3d Point = Point3d.Origin;
    public bool UniformScale = true;
    public bool PromptScale;
    public Vector3d Scale = new(1, 1, 1);
    public bool PromptRotation;
    public double AngleDegrees;
    public string? PickRequest;
}
