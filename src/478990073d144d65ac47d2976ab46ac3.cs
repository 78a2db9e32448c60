/*
 * Builds and loads a proxy assembly for one subassembly, then forwards calls to it by reflection.
 * The static constructor compiles a template into a DLL next to this assembly when the DLL is
 * missing or older than the template. Otherwise it reuses the existing DLL. InitializeMethods
 * loads the DLL, looks up four methods and creates one proxy instance. Each public method invokes
 * one cached method on that instance with no arguments, so every instance of this class shares the
 * same proxy.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.CSharp;

namespace Subassembly
{
    internal class CH_EN_Beschriftung_QP_V2020
    {
        /// <summary>
        /// Shared by all instances of this class and created once, in InitializeMethods.
        /// </summary>
        private static object _subassemblyProxy;
        private static MethodInfo _DrawMethod;
        private static MethodInfo _GetLogicalNamesMethod;
        private static MethodInfo _GetInputParametersMethod;
        private static MethodInfo _GetOutputParametersMethod;

        static CH_EN_Beschriftung_QP_V2020()
        {
            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string proxyDllPath = Path.Combine(assemblyDir, "478990073d144d65ac47d2976ab46ac3_Proxy.dll");
            string applicationDir = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            string templatePath = Path.Combine(applicationDir, "ProxyDllTemplate.tpl");

            // Recompile when the DLL is missing, or when the template was written after the DLL,
            // e.g. a DLL written at 09:00 and a template at 10:00 gives proxyTime < templateTime
            // and a rebuild.
            bool mustCompile = false;
            if (!File.Exists(proxyDllPath))
            {
                mustCompile = true;
            }
            else if (File.Exists(templatePath))
            {
                DateTime proxyTime = File.GetLastWriteTime(proxyDllPath);
                DateTime templateTime = File.GetLastWriteTime(templatePath);
                if (proxyTime < templateTime)
                    mustCompile = true;
            }
            else
            {
                // With no template to compare against, the existing DLL is loaded as it is.
                InitializeMethods(proxyDllPath);
                return;
            }

            if (mustCompile)
            {
                string template = File.ReadAllText(templatePath);
                // Fills the template placeholders with this class name, file name and version
                // text.
                string source = template.Replace("%SubassemblyClassName_Proxy%", "CH_EN_Beschriftung_QP_V2020");
                source = source.Replace("%XamlFileName_Proxy%", "478990073d144d65ac47d2976ab46ac3");
                source = source.Replace("%Version_Proxy%", "13.0.613.0");

                string[] references = new string[]
                {
                    "System.Windows.Forms.dll",
                    "Microsoft.CSharp.dll",
                    "System.dll"
                };

                // Removes the out-of-date DLL before the compiler writes a new one to the same
                // path.
                if (File.Exists(proxyDllPath))
                    File.Delete(proxyDllPath);

                CompileCodes(source, references, proxyDllPath);
            }

            InitializeMethods(proxyDllPath);
        }

        private static void InitializeMethods(string dllFile)
        {
            try
            {
                // Any exception in this block is caught and dropped, which leaves the method
                // fields and the proxy null.
                Assembly proxyAssembly = Assembly.LoadFrom(dllFile);
                Type proxyType = proxyAssembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.CH_EN_Beschriftung_QP_V2020", true);
                _DrawMethod = proxyType.GetMethod("Draw");
                _GetLogicalNamesMethod = proxyType.GetMethod("GetLogicalNames");
                _GetInputParametersMethod = proxyType.GetMethod("GetInputParameters");
                _GetOutputParametersMethod = proxyType.GetMethod("GetOutputParameters");
                _subassemblyProxy = Activator.CreateInstance(proxyType);
            }
            catch (Exception)
            {
            }
        }

        private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
        {
            // The third argument requests debug information, and GenerateExecutable false makes
            // the output a library at outputDLLPath.
            CompilerParameters parameters = new CompilerParameters(assembliesReferenced, outputDLLPath, true);
            parameters.GenerateExecutable = false;

            using (CSharpCodeProvider provider = new CSharpCodeProvider())
            {
                CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { sourceCodes });
                if (results.Errors.HasErrors)
                {
                    StringBuilder errors = new StringBuilder();
                    foreach (CompilerError error in results.Errors)
                    {
                        errors.AppendLine(error.ToString());
                    }
                    // The message lists each compiler error on its own line. Because this runs
                    // inside the static constructor, the exception reaches callers wrapped in a
                    // TypeInitializationException.
                    throw new ApplicationException("Failed to compile assembly from source!" + errors.ToString());
                }
            }
        }

        public void Draw()
        {
            // Passes no arguments, so the proxy's Draw must take none, and any return value is
            // discarded.
            _DrawMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetLogicalNames()
        {
            _GetLogicalNamesMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetOutputParameters()
        {
            _GetOutputParametersMethod.Invoke(_subassemblyProxy, null);
        }

        public void GetInputParameters()
        {
            _GetInputParametersMethod.Invoke(_subassemblyProxy, null);
        }
    }
}
