// Stand-in for Eto.Forms: the controls, layouts, cells, menus and dialogs the Parametric Blocks UI
// uses, holding their state and raising their events; nothing is shown. A modal dialog or message
// box raises Modal.Shown, the one seam where a test or script plays the user; without a handler it
// gives its cancel answer. Written for Parametric Blocks; not Picoe's code.
using System.Collections;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Eto.Drawing;

[assembly: InternalsVisibleTo("RhinoCommon")]

namespace Eto.Forms;

public enum Orientation { Horizontal, Vertical }
public enum BorderType { Bezel, Line, None }
public enum WrapMode { None, Word, Character }
public enum VerticalAlignment { Stretch, Top, Center, Bottom }
public enum HorizontalAlignment { Stretch, Left, Center, Right }
public enum SplitterFixedPanel { Panel1, Panel2, None }
public enum ButtonImagePosition { Left, Right, Above, Below, Overlay }
public enum Keys { None, Enter, Up, Down, Escape, Tab }
public enum MessageBoxType { Information, Warning, Error, Question }
public enum MessageBoxButtons { OK, OKCancel, YesNo, YesNoCancel }
public enum DialogResult { None, Ok, Cancel, Yes, No, Abort, Ignore, Retry }

public class KeyEventArgs : EventArgs
{
    public KeyEventArgs(Keys key) { Key = key; }
    public Keys Key { get; }
}

public class MouseEventArgs : EventArgs { }

public class Cursor { }

public static class Cursors
{
    public static Cursor Pointer { get; } = new();
}

public class Control
{
    public Control Parent { get; internal set; }
    public bool Visible { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public string ToolTip { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public Size Size { get => new(Width, Height); set { Width = value.Width; Height = value.Height; } }
    public Size MinimumSize { get; set; }
    public Color BackgroundColor { get; set; }
    public Cursor Cursor { get; set; }
    public ContextMenu ContextMenu { get; set; }

    public event EventHandler<EventArgs> SizeChanged;
    public event EventHandler<EventArgs> LostFocus;
    public event EventHandler<KeyEventArgs> KeyDown;
    public event EventHandler<MouseEventArgs> MouseEnter;
    public event EventHandler<MouseEventArgs> MouseLeave;
    public event EventHandler<MouseEventArgs> MouseUp;
    public event EventHandler<EventArgs> Load;
    public event EventHandler<EventArgs> UnLoad;

    /// <summary>What the user does to a control: a key, leaving it, a click.</summary>
    public void RaiseKeyDown(Keys key) => KeyDown?.Invoke(this, new KeyEventArgs(key));
    public void RaiseLostFocus() => LostFocus?.Invoke(this, EventArgs.Empty);
    public void RaiseMouseUp() => MouseUp?.Invoke(this, new MouseEventArgs());
    internal void RaiseLoad() => Load?.Invoke(this, EventArgs.Empty);
    internal void RaiseUnLoad() => UnLoad?.Invoke(this, EventArgs.Empty);
    protected void RaiseSizeChanged() => SizeChanged?.Invoke(this, EventArgs.Empty);
    protected void RaiseMouse(bool enter) => (enter ? MouseEnter : MouseLeave)?.Invoke(this, new MouseEventArgs());

    /// <summary>The controls directly inside this one.</summary>
    protected internal virtual IEnumerable<Control> Direct => Enumerable.Empty<Control>();
}

public class Container : Control
{
    public Padding Padding { get; set; }

    /// <summary>Every control inside, at any depth.</summary>
    public IEnumerable<Control> Children
    {
        get
        {
            foreach (var c in Direct.Where(c => c != null))
            {
                yield return c;
                if (c is Container inner)
                    foreach (var d in inner.Children) yield return d;
            }
        }
    }
}

public class Panel : Container
{
    Control _content;
    public Control Content { get => _content; set { _content = value; if (value != null) value.Parent = this; } }
    protected internal override IEnumerable<Control> Direct => new[] { Content };
}

public class Scrollable : Panel
{
    public BorderType Border { get; set; }
    public bool ExpandContentWidth { get; set; }
}

public class Drawable : Panel
{
    /// <summary>
    /// Nothing here raises Paint, so its handlers never run; Eto raises it whenever the control
    /// draws.
    /// </summary>
    public event EventHandler<PaintEventArgs> Paint;
}

public class Splitter : Container
{
    public Orientation Orientation { get; set; }
    public int Position { get; set; }
    public SplitterFixedPanel FixedPanel { get; set; }
    public Control Panel1 { get; set; }
    public Control Panel2 { get; set; }
    protected internal override IEnumerable<Control> Direct => new[] { Panel1, Panel2 };
}

public class TableCell
{
    public TableCell() { }
    public TableCell(Control control, bool scaleWidth = false) { Control = control; ScaleWidth = scaleWidth; }
    public Control Control { get; set; }
    public bool ScaleWidth { get; set; }
    public static implicit operator TableCell(Control control) => new(control);
}

public class TableRow
{
    public TableRow() { }
    public TableRow(params TableCell[] cells) { foreach (var c in cells) Cells.Add(c ?? new TableCell()); }
    public Collection<TableCell> Cells { get; } = new();
    public bool ScaleHeight { get; set; }
    public static implicit operator TableRow(Control control) => new(new TableCell(control));
}

public class TableLayout : Container
{
    public TableLayout() { }
    public TableLayout(params TableRow[] rows) { foreach (var r in rows) Rows.Add(r); }
    public Collection<TableRow> Rows { get; } = new();
    public Size Spacing { get; set; }
    protected internal override IEnumerable<Control> Direct => Rows.Where(r => r != null).SelectMany(r => r.Cells).Select(c => c?.Control);
}

public class StackLayoutItem
{
    public StackLayoutItem() { }
    public StackLayoutItem(Control control, bool expand = false) { Control = control; Expand = expand; }
    public Control Control { get; set; }
    public bool Expand { get; set; }
    public static implicit operator StackLayoutItem(Control control) => new(control);
}

public class StackLayout : Container
{
    public Orientation Orientation { get; set; }
    public int Spacing { get; set; }
    public HorizontalAlignment HorizontalContentAlignment { get; set; }
    public VerticalAlignment VerticalContentAlignment { get; set; }
    public Collection<StackLayoutItem> Items { get; } = new();
    protected internal override IEnumerable<Control> Direct => Items.Where(i => i != null).Select(i => i.Control);
}

public class DynamicLayout : Container
{
    readonly List<Control> _controls = new();
    public Size Spacing { get; set; }
    public void AddRow(params Control[] controls) => _controls.AddRange(controls.Where(c => c != null));
    public void Add(Control control) { if (control != null) _controls.Add(control); }
    protected internal override IEnumerable<Control> Direct => _controls;
}

public class Label : Control
{
    public string Text { get; set; }
    public Color TextColor { get; set; }
    public WrapMode Wrap { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public Font Font { get; set; }
}

public class ImageView : Control
{
    public Image Image { get; set; }
}

public class Button : Control
{
    public string Text { get; set; }
    public Image Image { get; set; }
    public ButtonImagePosition ImagePosition { get; set; }
    public event EventHandler<EventArgs> Click;
    public void PerformClick() { if (Enabled) Click?.Invoke(this, EventArgs.Empty); }
}

public class LinkButton : Button { }

public class CheckBox : Control
{
    bool? _checked = false;
    public string Text { get; set; }
    public bool ThreeState { get; set; }
    public bool? Checked { get => _checked; set { if (_checked == value) return; _checked = value; CheckedChanged?.Invoke(this, EventArgs.Empty); } }
    public event EventHandler<EventArgs> CheckedChanged;
}

public class TextBox : Control
{
    string _text = "";
    public string PlaceholderText { get; set; }
    public string Text { get => _text; set { if (_text == value) return; _text = value; TextChanged?.Invoke(this, EventArgs.Empty); } }
    public event EventHandler<EventArgs> TextChanged;
}

public class SearchBox : TextBox { }

public class NumericStepper : Control
{
    double _value;
    public double MinValue { get; set; } = double.MinValue;
    public double MaxValue { get; set; } = double.MaxValue;
    public int DecimalPlaces { get; set; }
    public double Increment { get; set; } = 1;
    public double Value
    {
        get => _value;
        set
        {
            var v = Math.Round(Math.Min(Math.Max(value, MinValue), MaxValue), DecimalPlaces);
            if (v == _value) return;
            _value = v;
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler<EventArgs> ValueChanged;
}

public class ListItem
{
    public string Text { get; set; }
    public string Key { get => _key ?? Text; set => _key = value; }
    string _key;
    public static implicit operator ListItem(string text) => new() { Text = text };
}

public class ListItemCollection : Collection<ListItem>
{
    public void Add(string text) => Add(new ListItem { Text = text });
}

public class ListControl : Control
{
    int _selected = -1;
    public ListItemCollection Items { get; } = new();

    public int SelectedIndex
    {
        get => _selected;
        set { if (_selected == value) return; _selected = value; SelectedIndexChanged?.Invoke(this, EventArgs.Empty); }
    }

    public string SelectedKey
    {
        get => SelectedIndex >= 0 && SelectedIndex < Items.Count ? Items[SelectedIndex].Key : null;
        set => SelectedIndex = Items.ToList().FindIndex(i => i.Key == value);
    }

    public event EventHandler<EventArgs> SelectedIndexChanged;
}

public class DropDown : ListControl { }

public class ComboBox : DropDown
{
    string _text;
    public string Text { get => SelectedIndex >= 0 ? Items[SelectedIndex].Text : _text; set { _text = value; SelectedIndex = Items.ToList().FindIndex(i => i.Text == value); } }
}

public class RadioButtonList : ListControl
{
    public Orientation Orientation { get; set; }
    public Size Spacing { get; set; }
}

public class ColorPicker : Control
{
    public Color Value { get; set; }
}

public interface IIndirectBinding<T>
{
    T GetValue(object item);
}

public static class Binding
{
    sealed class DelegateBinding<T, TValue> : IIndirectBinding<TValue>
    {
        readonly Func<T, TValue> _get;
        public DelegateBinding(Func<T, TValue> get) { _get = get; }
        public TValue GetValue(object item) => item is T t ? _get(t) : default;
    }

    public static IIndirectBinding<TValue> Delegate<T, TValue>(Func<T, TValue> getValue) => new DelegateBinding<T, TValue>(getValue);
}

public abstract class Cell { }

public class TextBoxCell : Cell
{
    public IIndirectBinding<string> Binding { get; set; }
}

public class ImageTextCell : Cell
{
    public IIndirectBinding<Image> ImageBinding { get; set; }
    public IIndirectBinding<string> TextBinding { get; set; }
}

public class GridColumn
{
    public string HeaderText { get; set; }
    public int Width { get; set; }
    public bool Resizable { get; set; }
    public bool Sortable { get; set; }
    public Cell DataCell { get; set; }
}

public class GridView : Control
{
    int _selected = -1;
    IEnumerable<object> _data = Array.Empty<object>();

    public bool ShowHeader { get; set; }
    public bool AllowMultipleSelection { get; set; }
    public bool AllowColumnReordering { get; set; }
    public BorderType Border { get; set; }
    public Collection<GridColumn> Columns { get; } = new();

    public IEnumerable<object> DataStore { get => _data; set { _data = value ?? Array.Empty<object>(); _selected = -1; } }
    public object SelectedItem => _selected >= 0 ? _data.ElementAtOrDefault(_selected) : null;

    public int SelectedRow
    {
        get => _selected;
        set { if (_selected == value) return; _selected = value; SelectionChanged?.Invoke(this, EventArgs.Empty); }
    }

    public void UnselectAll() => SelectedRow = -1;

    /// <summary>The text a column shows for a row.</summary>
    public string CellText(int row, int column) => Columns[column].DataCell switch
    {
        TextBoxCell t => t.Binding.GetValue(_data.ElementAt(row)),
        ImageTextCell i => i.TextBinding.GetValue(_data.ElementAt(row)),
        _ => null,
    };

    public event EventHandler<EventArgs> SelectionChanged;
    /// <summary>
    /// No member raises CellDoubleClick, so its handlers never run, unlike Eto, which raises it
    /// when the user double-clicks a cell.
    /// </summary>
    public event EventHandler<EventArgs> CellDoubleClick;
}

public abstract class MenuItem
{
    public string Text { get; set; }
}

public class ButtonMenuItem : MenuItem
{
    public Image Image { get; set; }
    public event EventHandler<EventArgs> Click;
    public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
}

public class CheckMenuItem : MenuItem
{
    bool _checked;
    public bool Checked { get => _checked; set { if (_checked == value) return; _checked = value; CheckedChanged?.Invoke(this, EventArgs.Empty); } }
    public event EventHandler<EventArgs> CheckedChanged;
}

public class SeparatorMenuItem : MenuItem { }

public class ContextMenu
{
    public ContextMenu(params MenuItem[] items) { Items.AddRange(items); }
    public List<MenuItem> Items { get; } = new();

    /// <summary>The menu last shown.</summary>
    public static ContextMenu LastShown { get; private set; }
    /// <summary>
    /// Show only records this menu in LastShown and displays nothing, while Eto pops the menu up
    /// next to the control.
    /// </summary>
    public void Show(Control relativeTo) => LastShown = this;
}

public class Clipboard
{
    /// <summary>
    /// The text lives in one static field shared by every Clipboard and never reaches the system
    /// clipboard, which Eto's Clipboard reads and writes.
    /// </summary>
    static string s_text;
    public string Text { get => s_text; set => s_text = value; }
}

public class Application
{
    /// <summary>
    /// An instance exists from the start in this stub, whereas Eto's Application.Instance stays
    /// null until an Application is created.
    /// </summary>
    public static Application Instance { get; } = new();
    internal readonly List<Window> Open = new();
    public IEnumerable<Window> Windows => Open.ToList();
}

public class WindowClosingEventArgs : EventArgs { }

public class Window : Panel
{
    public string Title { get; set; }
    public bool Resizable { get; set; }
    public bool Minimizable { get; set; }
    public bool Maximizable { get; set; }
    public bool ShowInTaskbar { get; set; }
    public Window Owner { get; set; }
    public Point Location { get; set; }
    public event EventHandler<WindowClosingEventArgs> Closing;

    public virtual void Close()
    {
        Closing?.Invoke(this, new WindowClosingEventArgs());
        Visible = false;
        Application.Instance.Open.Remove(this);
    }
}

public class Form : Window
{
    public void Show()
    {
        Visible = true;
        Application.Instance.Open.Add(this);
        RaiseLoad();
    }
}

/// <summary>What a modal dialog or a message box asks; a handler answers it.</summary>
public class ModalEventArgs : EventArgs
{
    public Window Dialog { get; internal set; }
    public string Text { get; internal set; }
    public DialogResult Result { get; set; }
}

/// <summary>The seam for playing the user on a modal dialog or message box.</summary>
public static class Modal
{
    public static event EventHandler<ModalEventArgs> Shown;
    internal static void Raise(ModalEventArgs e) => Shown?.Invoke(null, e);
}

public class Dialog<T> : Window
{
    bool _open;
    public T Result { get; set; }
    public Button DefaultButton { get; set; }
    public Button AbortButton { get; set; }

    /// <summary>
    /// Eto blocks here until the user closes the dialog, but this stub raises Modal.Shown once and
    /// returns. If no handler called Close(result), the dialog is closed with default(T), so a
    /// dialog of bool with no handler returns false.
    /// </summary>
    public T ShowModal(Control owner = null)
    {
        Result = default;
        _open = true;
        Visible = true;
        Application.Instance.Open.Add(this);
        RaiseLoad();
        Modal.Raise(new ModalEventArgs { Dialog = this });
        if (_open) Close(default);
        return Result;
    }

    public void Close(T result)
    {
        Result = result;
        _open = false;
        Close();
    }
}

public static class MessageBox
{
    public static DialogResult Show(Control parent, string text, string caption, MessageBoxType type = MessageBoxType.Information)
        => Show(parent, text, caption, MessageBoxButtons.OK, type);

    /// <summary>
    /// Eto waits for the user's button, but this stub answers at once unless a Modal.Shown handler
    /// sets Result. With no handler, YesNo gives No, OK gives Ok, and OKCancel or YesNoCancel gives
    /// Cancel.
    /// </summary>
    public static DialogResult Show(Control parent, string text, string caption, MessageBoxButtons buttons, MessageBoxType type = MessageBoxType.Information)
    {
        var e = new ModalEventArgs
        {
            Text = text,
            Result = buttons switch { MessageBoxButtons.YesNo => DialogResult.No, MessageBoxButtons.OK => DialogResult.Ok, _ => DialogResult.Cancel },
        };
        Modal.Raise(e);
        return e.Result;
    }
}
