//Stand-in for Autodesk Subassembly Composer's ProxyDllTemplate.tpl: it does not rebuild Civil 3D's runtime,
//each method only prints the class, the call and the names the proxy filled in.
namespace Autodesk.SubassemblyComposer.CivilRuntime
{
   using System;

   public class %SubassemblyClassName_Proxy%
   {
      private static void Print(string call)
      {
         Console.WriteLine("%SubassemblyClassName_Proxy%." + call + " %XamlFileName_Proxy%.xaml %Version_Proxy%");
      }

      public void GetLogicalNames()
      {
         Print("GetLogicalNames");
      }

      public void GetInputParameters()
      {
         Print("GetInputParameters");
      }

      public void GetOutputParameters()
      {
         Print("GetOutputParameters");
      }

      public void Draw()
      {
         Print("Draw");
      }
   }
}
