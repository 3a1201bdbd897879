/*
 * Gives access to a proxy class in a DLL stored beside the running assembly, and rebuilds that DLL
 * at runtime from a template when it is missing or older than the template. The static constructor
 * decides whether to rebuild, fills the template placeholders, compiles with CodeDom, then loads
 * the DLL and caches reflection handles plus one proxy instance. Each public instance method
 * forwards, with no arguments, to the matching method on that one shared instance and ignores any
 * return value. Because all of this state is static, the load runs once, before any member of the
 * type is first used.
 */
namespace Subassembly
{
   using System;
   
   internal class Overlay
   {
      private static object _subassemblyProxy;
      private static System.Reflection.MethodInfo _DrawMethod;
      private static System.Reflection.MethodInfo _GetLogicalNamesMethod;
      private static System.Reflection.MethodInfo _GetInputParametersMethod;
      private static System.Reflection.MethodInfo _GetOutputParametersMethod;
      static Overlay()
      {
         Overlay._subassemblyProxy = null;
         Overlay._DrawMethod = null;
         Overlay._GetLogicalNamesMethod = null;
         Overlay._GetInputParametersMethod = null;
         Overlay._GetOutputParametersMethod = null;

         // The proxy DLL lives next to this assembly, while the template is looked up next to the
         // host executable, so the two directories can differ.
         string assemblyLoc = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

         //Load the subassembly proxy DLL first. If the DLL doesn't exist or the existing one is outdated, 
         //recompile it from the latest template.
         string proxyDLLFile = System.IO.Path.Combine(assemblyLoc, "804421a0ffd64ff0835ad81a35700df3_Proxy.dll");
         
         string subassemblyComposerDir = System.IO.Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
         string templateFile = System.IO.Path.Combine(subassemblyComposerDir, "ProxyDllTemplate.tpl");

         //dynamically determine whether we need to re-compile the proxy DLL
         bool needCompileProxyDLL = false;
         // A missing DLL always forces a rebuild; otherwise the template's timestamp is checked
         // only when the template exists.
         if (false == System.IO.File.Exists(proxyDLLFile))
         {
            needCompileProxyDLL = true;
         }
         else if (System.IO.File.Exists(templateFile))
         {
            DateTime proxyDLLLastUpdateTime = System.IO.File.GetLastWriteTime(proxyDLLFile);
            DateTime templateFileLastUpdateTime = System.IO.File.GetLastWriteTime(templateFile);
            // For example, if the DLL was last written before the template was edited, its write
            // time is earlier, so the DLL is rebuilt.
            if (proxyDLLLastUpdateTime < templateFileLastUpdateTime)
               needCompileProxyDLL = true;
         }
         else
         {
            //if template file doesn't exist, then just use the existing proxy DLL
         }

         if (needCompileProxyDLL)
         {
            string proxyCodes = System.IO.File.ReadAllText(templateFile);
            // Each placeholder in the template is replaced with a fixed value so the generated
            // source names this class and its own file.
            proxyCodes = proxyCodes.Replace("%SubassemblyClassName_Proxy%", "Overlay");
            proxyCodes = proxyCodes.Replace("%XamlFileName_Proxy%", "804421a0ffd64ff0835ad81a35700df3");
            proxyCodes = proxyCodes.Replace("%Version_Proxy%", "13.3.854.0");

            //Build the necessary list of assemblies to be used as references for the proxy DLL
            string assemblyWinformsDll =  "System.Windows.Forms.dll";
            string assemblyCSharpDll =  "Microsoft.CSharp.dll";
            string assemblySystemDll =  "System.dll";
            string[] assemblyList = new string[] { assemblyWinformsDll, assemblyCSharpDll, assemblySystemDll };

            // The old DLL is removed first so that the compiler can write the new one to the same
            // path.
            if (System.IO.File.Exists(proxyDLLFile))
               System.IO.File.Delete(proxyDLLFile);

            CompileCodes(proxyCodes, assemblyList, proxyDLLFile);
         }

         InitializeMethods(proxyDLLFile);
      }

      private static void InitializeMethods(string dllFile)
      {
         try
         {
            //use the new loaded proxy DLL
            System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(dllFile);
            // Passing true makes a missing type throw, and the catch below wraps that failure.
            Type proxyClass = assembly.GetType("Autodesk.SubassemblyComposer.CivilRuntime.Overlay", true);

            // GetMethod matches public methods by name alone, so an overloaded name throws
            // AmbiguousMatchException, which the catch also wraps.
            _DrawMethod = proxyClass.GetMethod("Draw");
            _GetLogicalNamesMethod = proxyClass.GetMethod("GetLogicalNames");
            _GetInputParametersMethod = proxyClass.GetMethod("GetInputParameters");
            _GetOutputParametersMethod = proxyClass.GetMethod("GetOutputParameters");
            // This needs a public parameterless constructor, and the single instance is shared by
            // every Overlay object.
            _subassemblyProxy = Activator.CreateInstance(proxyClass);
         }
         catch(Exception exception)
         {
            throw new ApplicationException("Failed to load the proxy DLL!", exception);
         }
      }

      private static void CompileCodes(string sourceCodes, string[] assembliesReferenced, string outputDLLPath)
      {
         // The third argument turns on debug information, and GenerateExecutable set to false
         // makes the output a library.
         System.CodeDom.Compiler.CompilerParameters compileParams = new System.CodeDom.Compiler.CompilerParameters(assembliesReferenced, outputDLLPath, true);
         compileParams.GenerateExecutable = false;

         using (Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider())
         {
            System.CodeDom.Compiler.CompilerResults results = provider.CompileAssemblyFromSource(compileParams, new string[] { sourceCodes });
            if (results.Errors.HasErrors)
            {
               throw new ApplicationException("Failed to compile assembly from source!" + results.Errors.ToString());
            }
         }
      }
      
      /// <summary>
      /// Draw and the other forwarders rely on the static constructor having already filled the
      /// handles, and reflection wraps any exception from the target in TargetInvocationException.
      /// </summary>
      public void Draw()
      {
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
