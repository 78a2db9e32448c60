// Stand-in for Autodesk Civil 3D: loads a subassembly DLL, creates its class by name
// and makes the calls Civil 3D makes. Usage: mono Civil3D.exe <subassembly DLL> <class name>
using System;
using System.Reflection;

static class Program
{
    static void Main(string[] args)
    {
        Type type = Assembly.LoadFrom(args[0]).GetType(args[1], true);
        object subassembly = Activator.CreateInstance(type);
        foreach (string call in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
            type.GetMethod(call).Invoke(subassembly, null);
    }
}
