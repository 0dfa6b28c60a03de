// The host program: does Rhino's part for Parametric Blocks on the stand-ins. A new active document,
// the built plug-in loaded by path, then each line of standard input run as a command script, with
// the host's idle pass between lines.
using Rhino;
using Rhino.PlugIns;

RhinoDoc.Create(null);
var plugIn = Path.Combine(AppContext.BaseDirectory, "ParamBlocks.dll");
if (!PlugIn.LoadPlugIn(plugIn, out _))
{
    Console.Error.WriteLine("Could not load " + plugIn);
    return 1;
}
RhinoApp.RaiseIdle();
string line;
while ((line = Console.ReadLine()) != null)
{
    RhinoApp.RunScript(line, true);
    RhinoApp.RaiseIdle();
}
return 0;
