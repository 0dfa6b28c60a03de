/*
 * Finds or loads the native plug-in module, checks its interface version, and binds its exports to
 * delegates that the public wrappers call through. A wrapper whose function is unbound returns
 * false or zero, or does nothing. Initialize must run first, and any exception during it clears
 * only the per-object delegate and records the message in Status. After a successful bind it
 * subscribes to document opening, so each opened or merged document that is not a reference
 * document is adopted in full.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.PlugIns;

namespace ParamBlocks
{
    /// <summary>Entry points of ParamBlocks.Native.rhp.</summary>
    static class NativeLayer
    {
        /// <summary>
        /// Load passes this id to Rhino to load the native plug-in before it tries the file on
        /// disk.
        /// </summary>
        public static readonly Guid PlugInId = new Guid("E2390819-4293-48ED-BF04-1B677A5A5906");
        const string ModuleName = "ParamBlocks.Native.rhp";

        /// <summary>the native layer's interface version this build expects</summary>
        const int ExpectedInterfaceVersion = 1;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int InterfaceVersionFn();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int AdoptFn(uint docSerial, ref Guid objectId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int AdoptAllFn(uint docSerial, int inCommand);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int IsAdoptedFn(uint docSerial, ref Guid objectId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void SetDoubleClickEditFn(int on);

        static AdoptFn s_adopt;
        static AdoptAllFn s_adoptAll;
        static IsAdoptedFn s_isAdopted;
        static SetDoubleClickEditFn s_setDoubleClickEdit;

        /// <summary>Why the native layer is not active, for diagnostics.</summary>
        public static string Status { get; private set; } = "not initialised";

        /// <summary>
        /// This is true only when the per-object export was bound, so a native layer with only the
        /// document-level exports reports as unavailable.
        /// </summary>
        public static bool IsAvailable
        {
            get { return s_adopt != null; }
        }

        public static void Initialize()
        {
            try
            {
                // GetModuleHandleW only finds a module already in the process and never loads one,
                // so Load runs only when it returns zero.
                IntPtr module = GetModuleHandleW(ModuleName);
                if (module == IntPtr.Zero)
                    module = Load();
                if (module == IntPtr.Zero)
                {
                    Status = ModuleName + " is not installed";
                    return;
                }

                var version = Bind<InterfaceVersionFn>(module, "PBN_InterfaceVersion");
                // A missing version export counts as a mismatch; either way no function is bound,
                // so every wrapper stays inert.
                if (version == null || version() != ExpectedInterfaceVersion)
                {
                    Status = ModuleName + " has a different interface version";
                    return;
                }

                s_adoptAll = Bind<AdoptAllFn>(module, "PBN_AdoptAll");
                s_isAdopted = Bind<IsAdoptedFn>(module, "PBN_IsAdopted");
                s_setDoubleClickEdit = Bind<SetDoubleClickEditFn>(module, "PBN_SetDoubleClickEdit");
                // bind the per-object hook last, so an old native layer still supports
                // the document-level path instead of being disabled outright
                s_adopt = Bind<AdoptFn>(module, "PBN_Adopt");
                Status = "loaded";

                // The handler is added only once binding has succeeded, so a failed Initialize
                // leaves document opening untouched.
                RhinoDoc.EndOpenDocument += (s, e) =>
                {
                    if (e.Reference || e.Document == null)
                        return;
                    // The merge flag is passed through as inCommand, sent to the native side as 1
                    // or 0.
                    int adopted = AdoptAll(e.Document, e.Merge);
                    if (adopted > 0)
                        RhinoApp.WriteLine("Parametric Blocks: {0} block(s) ready.", adopted);
                };
            }
            catch (Exception e)
            {
                s_adopt = null;
                Status = "failed: " + e.Message;
            }
        }

        /// <summary>
        /// The load results and loadedId are ignored, and success is judged only by whether the
        /// module handle can now be found. It returns zero when neither attempt made the module
        /// present.
        /// </summary>
        static IntPtr Load()
        {
            // load by id, then fall back to the file sitting next to the managed plug-in
            if (PlugIn.LoadPlugIn(PlugInId))
                return GetModuleHandleW(ModuleName);

            // When the assembly's directory is null, the path is the bare module name.
            string native = Path.Combine(
                Path.GetDirectoryName(typeof(NativeLayer).Assembly.Location) ?? "",
                ModuleName);
            if (File.Exists(native))
            {
                Guid loadedId;
                PlugIn.LoadPlugIn(native, out loadedId);
            }
            return GetModuleHandleW(ModuleName);
        }

        /// <summary>
        /// This returns null for a missing export, so each function can be tested on its own. The
        /// cast goes through object to reach the type parameter T.
        /// </summary>
        static T Bind<T>(IntPtr module, string name) where T : class
        {
            IntPtr proc = GetProcAddress(module, name);
            return proc == IntPtr.Zero ? null : (T)(object)Marshal.GetDelegateForFunctionPointer(proc, typeof(T));
        }

        public static bool Adopt(RhinoDoc doc, Guid id)
        {
            // The native side reports success as 1, and any other value means not adopted. The
            // Guid goes by reference to match the native parameter.
            return s_adopt != null && s_adopt(doc.RuntimeSerialNumber, ref id) == 1;
        }

        public static int AdoptAll(RhinoDoc doc, bool inCommand)
        {
            return s_adoptAll != null ? s_adoptAll(doc.RuntimeSerialNumber, inCommand ? 1 : 0) : 0;
        }

        public static bool IsAdopted(RhinoDoc doc, Guid id)
        {
            return s_isAdopted != null && s_isAdopted(doc.RuntimeSerialNumber, ref id) == 1;
        }

        public static void SetDoubleClickEdit(bool on)
        {
            if (s_setDoubleClickEdit != null)
                s_setDoubleClickEdit(on ? 1 : 0);
        }

        /// <summary>
        /// Both imports are plain Win32 calls.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr GetModuleHandleW(string name);

        /// <summary>
        /// GetProcAddress takes export names only as ANSI strings. Best-fit mapping is off so that
        /// unmappable characters are not silently replaced.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, BestFitMapping = false)]
        static extern IntPtr GetProcAddress(IntPtr module, string name);
    }
}
