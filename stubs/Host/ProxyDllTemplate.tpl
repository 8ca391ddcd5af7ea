// Plain stand-in for the CAD host's proxy template: each method prints the class, the method, the
// XAML file name and the version as the loader filled them in.
namespace Autodesk.SubassemblyComposer.CivilRuntime
{
  public class %SubassemblyClassName_Proxy%
  {
    public void Draw() { Write("Draw"); }
    public void GetLogicalNames() { Write("GetLogicalNames"); }
    public void GetInputParameters() { Write("GetInputParameters"); }
    public void GetOutputParameters() { Write("GetOutputParameters"); }

    private static void Write(string method)
    {
      System.Console.WriteLine("%SubassemblyClassName_Proxy%." + method + " %XamlFileName_Proxy% %Version_Proxy%");
    }
  }
}
