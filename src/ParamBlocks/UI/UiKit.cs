using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace ParamBlocks.UI;

/// <summary>Reusable Eto building blocks so EditPanel and Inspector share one visual language:
/// section headers, a two-column label/control table, flat icon buttons in the Rhino
/// command-panel tradition, and theme-aware warning colors.</summary>
internal static class UiKit
{
    public const int Indent = 14;
    /// <summary>
    /// Read on every access, so a colour follows the theme at the time it is asked for. Controls
    /// that are already built keep their colour.
    /// </summary>
    static bool Dark => Rhino.Runtime.HostUtils.RunningInDarkMode;
    public static Color LineColor => Dark ? Color.FromArgb(85, 85, 85) : Color.FromArgb(205, 205, 205);
    public static Color NoteColor => Dark ? Color.FromArgb(160, 160, 160) : Color.FromArgb(110, 110, 110);
    public static Color WarningColor => Dark ? Color.FromArgb(240, 120, 110) : Color.FromArgb(170, 35, 35);

    /// <summary>Section header (e.g. PARAMETERS): bold label with a subtle underline.</summary>
    public static Control Section(string title)
    {
        return new StackLayout
        {
            Padding = new Padding(0, 6, 0, 2),
            Spacing = 3,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items = { new Label { Text = title, Font = SystemFonts.Bold() }, Separator() }
        };
    }

    /// <summary>1px line that tracks the control width (it is added before the panel
    /// measures widths, so it must fill horizontally like every other control).</summary>
    public static Control Separator()
    {
        var line = new Drawable { Height = 1 };
        // Width and colour are read at paint time, so the line follows resizing.
        line.Paint += (_, e) => e.Graphics.FillRectangle(LineColor, 0, 0, line.Width, 1);
        return line;
    }

    /// <summary>Standard settings table: label : control.</summary>
    public static Control Rows(IEnumerable<(string Label, string Tip, Control Control)> rows)
    {
        var table = new TableLayout { Spacing = new Size(8, 5), Padding = new Padding(Indent, 2, 0, 2) };
        foreach (var (label, tip, control) in rows)
        {
            table.Rows.Add(new TableRow(
                new TableCell(new Label { Text = label, ToolTip = tip, VerticalAlignment = VerticalAlignment.Center }),
                new TableCell(control, true)));
        }

        // This empty row takes spare height, so the real rows keep their natural height.
        table.Rows.Add(new TableRow { ScaleHeight = true });
        return table;
    }

    /// <summary>Flat image button, optionally showing its text beside the image.</summary>
    public static Button IconButton(Image image, string text, string tooltip, Action onClick, bool showText = false)
    {
        var b = new Button { Image = image, Text = showText ? text : null };
        // The name comes first in the tooltip, because an icon-only button shows no text.
        b.ToolTip = string.IsNullOrEmpty(tooltip) ? text : text + "\n" + tooltip;
        b.ImagePosition = ButtonImagePosition.Left;
        // An icon-only button is at least 28 wide, while a button with text sizes to its content.
        b.MinimumSize = new Size(showText ? 0 : 28, 26);
        b.Click += (_, __) => onClick();
        return b;
    }

    /// <summary>Command-panel style tool button: hover highlight, pressed state, tooltip.</summary>
    public static Control FlatIcon(Image image, string tooltip, Action onClick)
    {
        var view = new ImageView { Image = image, Size = new Size(22, 22), ToolTip = tooltip, Cursor = Cursors.Pointer };
        var host = new Panel { Content = view, Padding = new Padding(3) };
        host.MouseEnter += (_, __) => host.BackgroundColor = Dark
            ? Color.FromArgb(70, 70, 70) : Color.FromArgb(225, 225, 225);
        host.MouseLeave += (_, __) => host.BackgroundColor = Colors.Transparent;
        // Only the image reacts to clicks; the 3px padding of the host does not.
        view.MouseUp += (_, __) => onClick();
        return host;
    }

    /// <summary>Row of equal-width action buttons under a section.</summary>
    public static Control ButtonRow(params Control[] buttons)
    {
        var row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4, Padding = new Padding(Indent, 4, 0, 4) };
        foreach (var b in buttons) row.Items.Add(new StackLayoutItem(b));
        return row;
    }

    public static Label Note(string text)
    {
        return new Label { Text = text, Wrap = WrapMode.Word, TextColor = NoteColor };
    }
}
