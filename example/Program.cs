//Stand-in for Civil 3D: creates the subassembly's class by name and calls its four methods.
namespace Example
{
   using System;

   internal class Program
   {
      private static void Main()
      {
         Type overlayClass = System.Reflection.Assembly.Load("Subassembly").GetType("Subassembly.Overlay", true);
         object overlay = Activator.CreateInstance(overlayClass, true);
         // the tests expect one printed line per call, in this order; each method is called
         // without arguments.
         foreach (string method in new string[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" })
            overlayClass.GetMethod(method).Invoke(overlay, null);
      }
   }
}
