using System;
using System.Diagnostics;

using Rhino;

namespace ParamBlocks
{
    /// <summary>
    /// Opens the plug-in's web pages in the user's default browser — the project page, the guides,
    /// and the support channels. Centralised so every link is opened the same way.
    /// </summary>
    static class PBLinks
    {
        /// <summary>Project page.</summary>
        public const string Project = "https://github.com/pb-author/parametric-blocks";

        /// <summary>The authoring guide — how to make a .gh definition.</summary>
        public const string Guide = "https://github.com/pb-author/parametric-blocks/blob/main/docs/definition-authoring.md";

        /// <summary>The license agreement.</summary>
        public const string Eula = "https://github.com/pb-author/parametric-blocks/blob/main/LICENSE.md";

        /// <summary>File a bug or a request.</summary>
        public const string Issues = "https://github.com/pb-author/parametric-blocks/issues/new/choose";

        /// <summary>Where new versions are found.</summary>
        public const string Updates = "https://github.com/pb-author/parametric-blocks";

        /// <summary>Support the project.</summary>
        public const string Support = "https://ko-fi.com/pb-author";

        public static void Open(string url)
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser; on .NET
                // Core and later it defaults to false and the URL would be run as a program.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                // Failures go to the command line instead of throwing, so a missing browser never
                // breaks the caller.
                RhinoApp.WriteLine("Parametric Blocks: could not open {0}: {1}", url, e.Message);
            }
        }
    }
}
