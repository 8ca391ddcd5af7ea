// Plain stand-in for the CAD host program: it loads the subassembly, creates variabler_Bordstein
// by reflection as the host does from its catalog, and calls the methods named on its command line
// in order.
namespace Host
{
  internal static class Program
  {
    private static void Main(string[] methods)
    {
      System.Type type = System.Reflection.Assembly.Load("Subassembly").GetType("Subassembly.variabler_Bordstein", true);
      object subassembly = System.Activator.CreateInstance(type);
      foreach (string method in methods)
        type.GetMethod(method).Invoke(subassembly, null);
    }
  }
}
