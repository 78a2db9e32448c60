// Stand-in for Civil 3D's ProxyDllTemplate.tpl: each call prints its name and the values filled in.
using System;

namespace Autodesk.SubassemblyComposer.CivilRuntime
{
    public class %SubassemblyClassName_Proxy%
    {
        static void Print(string call)
        {
            Console.WriteLine(call + ": %SubassemblyClassName_Proxy%, %XamlFileName_Proxy%.xaml, %Version_Proxy%");
        }

        public void Draw() { Print("Draw"); }
        public void GetLogicalNames() { Print("GetLogicalNames"); }
        public void GetInputParameters() { Print("GetInputParameters"); }
        public void GetOutputParameters() { Print("GetOutputParameters"); }
    }
}
