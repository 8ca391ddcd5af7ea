using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test runs the host stand-in in a folder of its own, since the loader's static constructor
// runs once a process.
public class ProxyLoaderTests : IDisposable
{
  private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
  private readonly string dll;
  private readonly string template;

  public ProxyLoaderTests()
  {
    Directory.CreateDirectory(dir);
    foreach (string file in new[] { "Host.exe", "Subassembly.dll", "ProxyDllTemplate.tpl" })
      File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
    // The loader is expected to write its compiled library next to the copied files under this
    // name.
    dll = Path.Combine(dir, "607afc54c60d4d059c8013e729c25e7d_Proxy.dll");
    template = Path.Combine(dir, "ProxyDllTemplate.tpl");
  }

  public void Dispose()
  {
    Directory.Delete(dir, true);
  }

  private string Run(bool succeeds, params string[] methods)
  {
    ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Host.exe") + "\" " + string.Join(" ", methods));
    start.UseShellExecute = false;
    start.RedirectStandardOutput = true;
    start.RedirectStandardError = true;
    using (Process process = Process.Start(start))
    {
      string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
      process.WaitForExit();
      // The combined output becomes the failure message, so a wrong exit code shows what the host
      // printed.
      Assert.True(succeeds == (process.ExitCode == 0), output);
      return output;
    }
  }

  [Fact]
  public void FirstUseCompilesTheTemplateAndForwardsEachCall()
  {
    string[] methods = { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" };
    string output = Run(true, methods);

    // Each invoked method must print exactly one line, in call order.
    Assert.Equal(Array.ConvertAll(methods, m => "variabler_Bordstein." + m + " 607afc54c60d4d059c8013e729c25e7d 12.0.588.0"),
      output.Trim().Split('\n'));
    Assert.True(File.Exists(dll));
  }

  [Fact]
  public void LibraryIsReusedUntilTheTemplateIsNewer()
  {
    Run(true, "Draw");
    DateTime compiled = File.GetLastWriteTime(dll);
    // An equal timestamp is not newer, so the second run must leave the library untouched.
    File.SetLastWriteTime(template, compiled);
    Run(true, "Draw");
    Assert.Equal(compiled, File.GetLastWriteTime(dll));

    // Editing the placeholder adds a suffix to the output, which shows that the library was
    // rebuilt.
    File.WriteAllText(template, File.ReadAllText(template).Replace("%Version_Proxy%", "%Version_Proxy% changed"));
    File.SetLastWriteTime(template, compiled.AddMinutes(1));
    Assert.Contains("Draw 607afc54c60d4d059c8013e729c25e7d 12.0.588.0 changed", Run(true, "Draw"));

    // With no template, the library already built keeps being used.
    File.Delete(template);
    Assert.Contains("Draw 607afc54c60d4d059c8013e729c25e7d 12.0.588.0 changed", Run(true, "Draw"));
  }

  [Fact]
  public void TemplateThatDoesNotCompileFailsAndLeavesNoLibrary()
  {
    File.WriteAllText(template, "not C#");

    string output = Run(false, "Draw");
    Assert.Contains("Failed to compile assembly from source!", output);
    Assert.Matches("error CS[0-9]+", output);
    Assert.False(File.Exists(dll));

    // This compiles, but the class sits in another namespace, so the library lacks the type the
    // loader asks for.
    File.WriteAllText(template, "namespace Other { public class variabler_Bordstein { } }");
    output = Run(false, "Draw");
    Assert.Contains("Failed to load proxy from " + dll, output);
    Assert.Contains("TypeLoadException", output);
  }
}
