/*
 * Builds one Eto input control for a parameter row, picking a dropdown, text box, checkbox or
 * numeric stepper from the row's kind. It calls changed only when an edit is committed. When a
 * row's value differs across the selection (Varies), each control shows a mixed state and
 * withholds the callback until a real value is chosen. The mixed state is a "(varies)" item, a
 * placeholder, an indeterminate checkbox or a side label. Numeric keys and value changes go
 * through a NumberEntry, which decides when a change counts as a commit.
 */
using System;
using System.Globalization;
using ParamBlocks.Core;
using Eto.Forms;

namespace ParamBlocks.UI;

internal static class ParamEditors
{
    /// <summary>
    /// Sentinel key for the "(varies)" dropdown item, which the change handler filters out so
    /// selecting it never commits.
    /// </summary>
    const string VariesKey = "\0varies";

    /// <summary>Creates the editing control for a parameter. changed(value) fires on
    /// commit (Enter / dropdown change / checkbox change), never per keystroke.</summary>
    public static Control Create(ParamRow row, Action<object> changed)
    {
        switch (row.Kind)
        {
        case InputKind.Choice:
        {
            var dd = new DropDown();
            if (row.Varies) dd.Items.Add(new ListItem { Text = "(varies)", Key = VariesKey });
            foreach (var ch in row.Choices)
                dd.Items.Add(new ListItem { Text = ch.Label, Key = ch.Expression });
            dd.SelectedKey = row.Varies ? VariesKey : row.Value as string;
            dd.SelectedIndexChanged += (_, __) =>
            {
                // A null key, meaning nothing is selected, is also ignored.
                if (dd.SelectedKey != null && dd.SelectedKey != VariesKey) changed(dd.SelectedKey);
            };
            return dd;
        }
        case InputKind.Text:
        {
            var tb = new TextBox { Text = row.Varies ? "" : row.Value as string ?? "", PlaceholderText = row.Varies ? "(varies)" : null };
            // For a varying row, leaving the box empty on blur keeps the mixed values, but Enter
            // commits even empty text.
            tb.LostFocus += (_, __) => { if (!row.Varies || tb.Text != "") changed(tb.Text); };
            tb.KeyDown += (_, e) => { if (e.Key == Keys.Enter) changed(tb.Text); };
            return tb;
        }
        case InputKind.Boolean:
        {
            // When not varying, row.Value must be a bool for this cast, and a null Checked shows
            // the mixed state.
            var cb = new CheckBox { ThreeState = row.Varies, Checked = row.Varies ? (bool?)null : (bool)row.Value };
            // Cycling back to the indeterminate state gives null, which is not reported.
            cb.CheckedChanged += (_, __) => { if (cb.Checked.HasValue) changed(cb.Checked.Value); };
            return cb;
        }
        default:
        {
            // A NaN bound means unbounded and is replaced by ±1e9. The step is 1 for integers,
            // otherwise 10^-min(Decimals,2): 1 decimal gives 0.1, and 3 decimals give 0.01. A
            // varying row starts at Min, or 0 without a minimum.
            var ns = new NumericStepper
            {
                MinValue = double.IsNaN(row.Min) ? -1e9 : row.Min,
                MaxValue = double.IsNaN(row.Max) ? 1e9 : row.Max,
                DecimalPlaces = row.Kind == InputKind.Integer ? 0 : row.Decimals,
                Increment = row.Kind == InputKind.Integer ? 1 : Math.Pow(10, -Math.Min(row.Decimals, 2)),
                Value = row.Varies ? (double.IsNaN(row.Min) ? 0 : row.Min) : Convert.ToDouble(row.Value, CultureInfo.InvariantCulture),
                ToolTip = double.IsNaN(row.Min)
                    ? null
                    : row.Min.ToString(CultureInfo.InvariantCulture) + "–" + row.Max.ToString(CultureInfo.InvariantCulture),
                Width = 90
            };
            var entry = new NumberEntry();
            ns.KeyDown += (_, e) =>
            {
                if (e.Key == Keys.Enter)
                {
                    // Enter commits the value NumberEntry settles on, and return keeps Enter from
                    // also being counted as a keystroke.
                    if (entry.Finish(out double value)) changed(value);
                    return;
                }
                // Tells NumberEntry whether the key is an arrow step or ordinary typing.
                entry.KeyDown(e.Key == Keys.Up || e.Key == Keys.Down);
            };
            // The stepper raises ValueChanged often, and NumberEntry filters which changes count
            // as commits.
            ns.ValueChanged += (_, __) => { if (entry.ValueChanged(ns.Value)) changed(ns.Value); };
            ns.LostFocus += (_, __) => { if (entry.Finish(out double value)) changed(value); };
            if (!row.Varies) return ns;
            // The stepper has no placeholder, so a varying row gets a "(varies)" label beside it.
            return new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4, Items = { ns, new Label { Text = "(varies)", VerticalAlignment = VerticalAlignment.Center, TextColor = UiKit.NoteColor } } };
        }
        }
    }
}
