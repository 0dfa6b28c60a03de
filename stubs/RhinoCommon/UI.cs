// Stand-in for Rhino.UI: panels, properties and options pages, the Eto glue, message boxes and file
// dialogs that ask on the command line, the status bar and icons. Nothing is shown.
// Written for Parametric Blocks; not McNeel's code.
using System.Reflection;
using Eto.Forms;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum PanelType { PerDoc, System }

    public static class PanelIds
    {
        public static Guid ObjectProperties { get; } = new("34FFB38F-3A65-4D59-B3C9-8AB3A0BDF8CA");
    }

    public static class Panels
    {
        static readonly Dictionary<Guid, Type> s_types = new();
        static readonly Dictionary<(Guid, uint), object> s_instances = new();
        static readonly HashSet<Guid> s_open = new();

        /// <summary>
        /// Only the type is kept, under its GUID; the caption, icon and panel type are ignored,
        /// unlike Rhino, which uses them to show the panel's tab.
        /// </summary>
        public static void RegisterPanel(PlugIn plugin, Type type, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelType)
            => s_types[type.GUID] = type;

        public static void OpenPanel(Guid panelId) => s_open.Add(panelId);
        public static bool IsPanelVisible(Guid panelId) => s_open.Contains(panelId);

        /// <summary>The panel of a document, created (and loaded) when first asked for, as Rhino does when it is shown.</summary>
        public static object GetPanel(Guid panelId, RhinoDoc doc)
        {
            if (s_instances.TryGetValue((panelId, doc.RuntimeSerialNumber), out var panel)) return panel;
            if (!s_types.TryGetValue(panelId, out var type)) return null;
            panel = Activator.CreateInstance(type, doc.RuntimeSerialNumber);
            s_instances[(panelId, doc.RuntimeSerialNumber)] = panel;
            s_open.Add(panelId);
            (panel as Control)?.RaiseLoad();
            return panel;
        }
    }

    public class ObjectPropertiesPageEventArgs : EventArgs
    {
        /// <summary>The selected objects of the document, as Rhino passes them.</summary>
        public ObjectPropertiesPageEventArgs(RhinoDoc doc)
        {
            Document = doc;
            Objects = doc.Objects.GetSelectedObjects(false, false).ToArray();
        }

        public RhinoDoc Document { get; }
        public RhinoObject[] Objects { get; }
    }

    public abstract class ObjectPropertiesPage
    {
        public abstract string EnglishPageTitle { get; }
        public virtual string PageIconEmbeddedResourceString => null;
        public abstract object PageControl { get; }
        public virtual ObjectType SupportedTypes => ObjectType.AnyObject;
        public virtual bool OnActivate(bool active) => true;
        public virtual bool ShouldDisplay(ObjectPropertiesPageEventArgs e) => true;
        public virtual void UpdatePage(ObjectPropertiesPageEventArgs e) { }
    }

    public class ObjectPropertiesPageCollection
    {
        internal readonly List<ObjectPropertiesPage> Pages = new();
        public void Add(ObjectPropertiesPage page) => Pages.Add(page);
    }

    public abstract class OptionsDialogPage
    {
        protected OptionsDialogPage(string englishPageTitle) { EnglishPageTitle = englishPageTitle; }
        public string EnglishPageTitle { get; }
        public abstract object PageControl { get; }
        public virtual bool OnActivate(bool active) => true;
        public virtual bool OnApply() => true;
    }

    public static class RhinoEtoApp
    {
        public static Window MainWindow { get; } = new Form { Title = "Rhino" };
    }

    public static class EtoExtensions
    {
        /// <summary>
        /// The control is left as it is, unlike Rhino, which applies its own look to it.
        /// </summary>
        public static void UseRhinoStyle(this Control control) { }
        /// <summary>
        /// The dialog is shown fully modal; the document argument is ignored, unlike Rhino, where a
        /// semi-modal dialog still lets the user work in the viewports.
        /// </summary>
        public static T ShowSemiModal<T>(this Dialog<T> dialog, RhinoDoc document, Window parent) => dialog.ShowModal(parent);
    }

    public enum ShowMessageButton { OK, OKCancel, YesNo, YesNoCancel }
    public enum ShowMessageIcon { None, Error, Question, Warning, Information }
    public enum ShowMessageResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    /// <summary>Rhino's message box, asked on the command line: the next token answers it.</summary>
    public static class Dialogs
    {
        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            RhinoApp.WriteLine(title + ": " + message);
            var answer = RhinoApp.NextToken();
            return Enum.TryParse<ShowMessageResult>(answer, true, out var result) ? result
                : buttons == ShowMessageButton.YesNo ? ShowMessageResult.No : ShowMessageResult.Cancel;
        }
    }

    /// <summary>Rhino's file dialogs, asked on the command line: the next token is the path.</summary>
    public class OpenFileDialog
    {
        public string Filter { get; set; }
        public string FileName { get; set; }
        public string Title { get; set; }

        public bool ShowOpenDialog() => Ask();

        protected bool Ask()
        {
            RhinoApp.WriteLine(Title + " (path)");
            var path = RhinoApp.NextToken();
            if (path == null || path.Equals("Enter", StringComparison.OrdinalIgnoreCase)) return false;
            FileName = path;
            return true;
        }
    }

    public class SaveFileDialog : OpenFileDialog
    {
        public bool ShowSaveDialog() => Ask();
    }

    public static class StatusBar
    {
        /// <summary>
        /// Nothing reaches a status bar here, and the progress meter calls return 1 whatever their
        /// arguments, unlike Rhino, which shows messages and a progress meter in its status bar.
        /// </summary>
        public static void SetMessagePane(string message) { }
        public static void ClearMessagePane() { }
        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete) => 1;
        public static int UpdateProgressMeter(int position, bool absolute) => 1;
        public static void HideProgressMeter() { }
    }

    public static class ImageResources
    {
        /// <summary>An icon from an embedded resource; null when the assembly has no such resource.</summary>
        public static Eto.Drawing.Image CreateEtoIcon(string resourceName, Assembly assembly, int width, int height, bool recolor)
            => assembly.GetManifestResourceInfo(resourceName) is null ? null : new Eto.Drawing.Image(resourceName);
    }
}
