// Stand-in for Rhino's application, command and plug-in runtime (RhinoApp, Command, PlugIn): loads a
// plug-in by path, runs typed scripts against its commands, raises Idle between them. Nothing is shown.
// Written for Parametric Blocks; not McNeel's code.
using System.Drawing;
using System.Reflection;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.UI;

namespace Rhino
{
    public static class RhinoApp
    {
        static readonly List<(Delegate Method, object[] Args)> s_invokes = new();
        static readonly LinkedList<(string Text, bool Quoted)> s_tokens = new();
        static readonly LinkedList<(string Text, bool Quoted)> s_typed = new();
        static readonly HashSet<string> s_plugInObjects = new(StringComparer.OrdinalIgnoreCase);

        public static Version Version => new(8, 0);

        public static event EventHandler Idle;
        public static event EventHandler EscapeKeyPressed;

        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(string.Format(format, args));

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            lock (s_invokes) s_invokes.Add((method, args));
        }

        /// <summary>Lets the user interrupt; there is no keyboard here.</summary>
        public static void Wait() { }

        /// <summary>Rhino loads the named plug-in on request; the stand-in knows Grasshopper.</summary>
        public static object GetPlugInObject(string plugin)
        {
            if (!string.Equals(plugin, "Grasshopper", StringComparison.OrdinalIgnoreCase)) return null;
            s_plugInObjects.Add(plugin);
            return plugin;
        }

        /// <summary>True once the named plug-in has been asked for and loaded.</summary>
        public static bool IsPlugInLoaded(string plugin) => s_plugInObjects.Contains(plugin);

        /// <summary>The host loop between commands: queued UI-thread work, then Idle.</summary>
        public static void RaiseIdle()
        {
            List<(Delegate Method, object[] Args)> work;
            lock (s_invokes) { work = s_invokes.ToList(); s_invokes.Clear(); }
            foreach (var (method, args) in work) method.DynamicInvoke(args);
            Idle?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Runs a script: the first token names a command ("_" stripped, "-" for scripted mode), the
        /// following ones answer its prompts; leftover tokens start the next command. False while a
        /// command is running or when a command is unknown.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            if (Command.InCommand()) return false;
            s_tokens.Clear();
            foreach (var t in Tokenize(script)) s_tokens.AddLast(t);
            var ok = true;
            while (s_tokens.Count > 0)
            {
                var name = s_tokens.First!.Value.Text;
                s_tokens.RemoveFirst();
                ok &= Command.Run(name);
            }
            s_typed.Clear();
            return ok;
        }

        /// <summary>What the user types at the command line while the next script's command waits for input.</summary>
        public static void SendKeystrokes(string characters, bool appendReturn)
        {
            foreach (var t in Tokenize(characters)) s_typed.AddLast(t);
        }

        static IEnumerable<(string, bool)> Tokenize(string script)
        {
            var i = 0;
            script ??= "";
            while (i < script.Length)
            {
                if (char.IsWhiteSpace(script[i])) { i++; continue; }
                if (script[i] == '"')
                {
                    var end = script.IndexOf('"', i + 1);
                    if (end < 0) end = script.Length;
                    yield return (script.Substring(i + 1, end - i - 1), true);
                    i = end + 1;
                    continue;
                }
                var start = i;
                while (i < script.Length && !char.IsWhiteSpace(script[i])) i++;
                yield return (script[start..i], false);
            }
        }

        /// <summary>The next answer to a prompt, "_" stripped when unquoted; null when none is left.</summary>
        internal static string NextToken()
        {
            var tokens = s_tokens.Count > 0 ? s_tokens : s_typed;
            if (tokens.Count == 0) return null;
            var (text, quoted) = tokens.First!.Value;
            tokens.RemoveFirst();
            return quoted ? text : text.TrimStart('_');
        }
    }

    public class PersistentSettings
    {
        readonly Dictionary<string, object> _values = new(StringComparer.Ordinal);

        T Get<T>(string key, T defaultValue) => _values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

        public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
        public void SetBool(string key, bool value) => _values[key] = value;
        public string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public void SetString(string key, string value) => _values[key] = value;
        public Color GetColor(string key, Color defaultValue) => Get(key, defaultValue);
        public void SetColor(string key, Color value) => _values[key] = value;
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public class CommandEventArgs : EventArgs
    {
    }

    public abstract class Command
    {
        internal static readonly List<Command> Registered = new(HostCommands.All());
        static int s_running;
        internal static int RunSerial;

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        public static bool InCommand() => s_running > 0;
        public static event EventHandler<CommandEventArgs> EndCommand;

        internal static bool Run(string token)
        {
            var name = token.TrimStart('_');
            var mode = RunMode.Interactive;
            if (name.StartsWith("-", StringComparison.Ordinal)) { mode = RunMode.Scripted; name = name[1..].TrimStart('_'); }
            var command = Registered.FirstOrDefault(c => string.Equals(c.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (command == null) { RhinoApp.WriteLine("Unknown command: " + token); return false; }
            RunSerial++;
            s_running++;
            try { command.RunCommand(RhinoDoc.ActiveDoc, mode); }
            finally { s_running--; }
            EndCommand?.Invoke(command, new CommandEventArgs());
            return true;
        }
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2 }

    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        internal static readonly List<PlugIn> Loaded = new();
        static readonly Dictionary<Guid, PersistentSettings> s_settings = new();

        public Guid Id { get; private set; }
        public PersistentSettings Settings => GetPluginSettings(Id, false);

        /// <summary>A plug-in's settings, which exist before it is loaded.</summary>
        public static PersistentSettings GetPluginSettings(Guid plugInId, bool load)
        {
            if (!s_settings.TryGetValue(plugInId, out var settings)) s_settings[plugInId] = settings = new PersistentSettings();
            return settings;
        }
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        protected virtual void OptionsDialogPages(List<OptionsDialogPage> pages) { }
        protected virtual void ObjectPropertiesPages(ObjectPropertiesPageCollection collection) { }
        protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;
        protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }
        protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }

        internal bool CallWriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            if (!ShouldCallWriteDocument(options)) return false;
            WriteDocument(doc, archive, options);
            return true;
        }

        internal void CallReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) => ReadDocument(doc, archive, options);

        /// <summary>The pages Rhino's Options dialog shows for the loaded plug-ins.</summary>
        public static List<OptionsDialogPage> GetOptionsPages()
        {
            var pages = new List<OptionsDialogPage>();
            foreach (var p in Loaded) p.OptionsDialogPages(pages);
            return pages;
        }

        internal static readonly ObjectPropertiesPageCollection PropertiesPages = new();

        /// <summary>The Properties panel pages the loaded plug-ins registered.</summary>
        public static IReadOnlyList<ObjectPropertiesPage> GetObjectPropertiesPages() => PropertiesPages.Pages;

        public static bool LoadPlugIn(Guid pluginId) => Loaded.Any(p => p.Id == pluginId);

        /// <summary>Loads the assembly, creates its plug-in, registers its commands and calls OnLoad. Loading twice is a no-op.</summary>
        public static bool LoadPlugIn(string path, out Guid plugInId)
        {
            plugInId = Guid.Empty;
            if (!File.Exists(path)) return false;
            // into the load context of this Rhino, so that a second Rhino in its own context loads its own copy
            var context = System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(PlugIn).Assembly)!;
            var name = Path.GetFileNameWithoutExtension(path);
            var assembly = context.Assemblies.FirstOrDefault(a => a.GetName().Name == name) ?? context.LoadFromAssemblyPath(Path.GetFullPath(path));
            var type = assembly.GetTypes().FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null) return false;
            if (Loaded.FirstOrDefault(p => p.GetType() == type) is { } loaded) { plugInId = loaded.Id; return true; }
            var plugIn = (PlugIn)Activator.CreateInstance(type)!;
            plugIn.Id = type.GUID;
            foreach (var t in assembly.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                Command.Registered.Add((Command)Activator.CreateInstance(t)!);
            Loaded.Add(plugIn);
            string error = null;
            if (plugIn.OnLoad(ref error) != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine("Plug-in failed to load: " + error);
                return false;
            }
            plugIn.ObjectPropertiesPages(PropertiesPages);
            plugInId = plugIn.Id;
            return true;
        }
    }
}
