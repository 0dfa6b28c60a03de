namespace ParamBlocks.UI;

/// <summary>
/// Commit rules of a number box: a step by arrow key or spinner commits at once; typed digits wait
/// for Enter or leaving the box.
/// </summary>
internal sealed class NumberEntry
{
    bool _typing;
    bool _pending;
    double _value;

    /// <summary>A key went down in the box: an arrow steps, anything else is typing.</summary>
    public void KeyDown(bool isArrow) => _typing = !isArrow;

    /// <summary>True when the change commits now; a typed value waits for <see cref="Finish"/>.</summary>
    public bool ValueChanged(double value)
    {
        // A step commits at once and drops any typed value still waiting.
        if (!_typing)
        {
            // a step replaces what was typed before it
            _pending = false;
            return true;
        }
        _pending = true;
        _value = value;
        return false;
    }

    /// <summary>True once with the value typed, on Enter or leaving the box.</summary>
    public bool Finish(out double value)
    {
        value = _value;
        var commit = _pending;
        _pending = false;
        // Typing mode ends too, so until the next non-arrow key a change counts as a step. A
        // second call returns false.
        _typing = false;
        return commit;
    }
}
