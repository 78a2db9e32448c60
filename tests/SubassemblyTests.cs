/*
 * Copies the host executable and its proxy template into one fresh temporary folder and the
 * subassembly DLL into another, runs the host under mono, and checks its exit code and combined
 * output. Tests that call Run twice rely on the first run leaving the proxy DLL in the subassembly
 * folder, then change the template's text or timestamp.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test runs the stand-in host (mono Civil3D.exe) on the subassembly's DLL; host and DLL lie in separate folders.
public class SubassemblyTests : IDisposable
{
    const string Dll = "478990073d144d65ac47d2976ab46ac3.dll";
    /// <summary>
    /// Each host call is expected to print its name followed directly by this text.
    /// </summary>
    const string Values = ": CH_EN_Beschriftung_QP_V2020, 478990073d144d65ac47d2976ab46ac3.xaml, 13.0.613.0";
    /// <summary>
    /// A base directory ending in bin/Debug/&lt;folder&gt;/ gives bin/Debug/net48, so the tests use
    /// the same configuration as themselves.
    /// </summary>
    static readonly string Built = Path.Combine("bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48");
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own pair of folders.
    /// </summary>
    readonly string host = Directory.CreateTempSubdirectory().FullName, sub = Directory.CreateTempSubdirectory().FullName;
    string Template => Path.Combine(host, "ProxyDllTemplate.tpl");
    string Proxy => Path.Combine(sub, "478990073d144d65ac47d2976ab46ac3_Proxy.dll");

    public SubassemblyTests()
    {
        string stub = Path.Combine(Root, "stubs/Civil3D", Built);
        File.Copy(Path.Combine(stub, "Civil3D.exe"), Path.Combine(host, "Civil3D.exe"));
        File.Copy(Path.Combine(stub, "ProxyDllTemplate.tpl"), Template);
        File.Copy(Path.Combine(Root, "src", Built, Dll), Path.Combine(sub, Dll));
    }

    public void Dispose()
    {
        Directory.Delete(host, true);
        Directory.Delete(sub, true);
    }

    (int code, string output) Run()
    {
        var process = Process.Start(new ProcessStartInfo("mono", $"{host}/Civil3D.exe {sub}/{Dll} Subassembly.CH_EN_Beschriftung_QP_V2020")
            { RedirectStandardOutput = true, RedirectStandardError = true });
        // Reading stderr asynchronously while stdout is read to the end keeps either full pipe
        // from blocking the process.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    [Fact]
    public void Proxy_IsCompiledBesideTheSubassemblyDll()
    {
        Assert.Equal(0, Run().code);
        Assert.True(File.Exists(Proxy));
    }

    [Fact]
    public void Draw_ReachesTheProxy() => Assert.Contains("Draw" + Values, Run().output);

    [Fact]
    public void Parameters_ReachTheProxy()
    {
        string output = Run().output;
        foreach (string call in new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters" })
            Assert.Contains(call + Values, output);
    }

    [Fact]
    public void Proxy_NotOlderThanTheTemplate_IsReused()
    {
        Run();
        File.WriteAllText(Template, "not C#");
        // An equal timestamp must count as not older, so the invalid template is never compiled.
        File.SetLastWriteTime(Template, File.GetLastWriteTime(Proxy));
        Assert.Equal(0, Run().code);
    }

    [Fact]
    public void Proxy_WithoutTheTemplate_IsLoaded()
    {
        Run();
        File.Delete(Template);
        Assert.Contains("Draw" + Values, Run().output);
    }

    [Fact]
    public void Proxy_OlderThanTheTemplate_IsCompiledAgain()
    {
        Run();
        // The changed suffix shows up in the output only if the proxy was built again from the
        // edited template.
        File.WriteAllText(Template, File.ReadAllText(Template).Replace(".xaml", ".new"));
        File.SetLastWriteTime(Template, File.GetLastWriteTime(Proxy).AddSeconds(1));
        Assert.Contains("Draw" + Values.Replace(".xaml", ".new"), Run().output);
    }

    [Fact]
    public void Template_ThatDoesNotCompile_FailsTheRun()
    {
        // With no earlier run there is no proxy, so the host has to compile this text.
        File.WriteAllText(Template, "not C#");
        var (code, output) = Run();
        Assert.NotEqual(0, code);
        Assert.Contains("Failed to compile assembly from source!", output);
        Assert.Contains("error CS", output);
    }
}
