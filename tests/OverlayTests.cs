namespace Subassembly.Tests
{
   using System;
   using System.Diagnostics;
   using System.IO;
   using Xunit;

   public class OverlayTests
   {
      /// <summary>
      /// one line per forwarded call, in the order Program calls them, each ending in a newline.
      /// </summary>
      private const string Lines = "Overlay.GetLogicalNames 804421a0ffd64ff0835ad81a35700df3.xaml 13.3.854.0\n"
         + "Overlay.GetInputParameters 804421a0ffd64ff0835ad81a35700df3.xaml 13.3.854.0\n"
         + "Overlay.GetOutputParameters 804421a0ffd64ff0835ad81a35700df3.xaml 13.3.854.0\n"
         + "Overlay.Draw 804421a0ffd64ff0835ad81a35700df3.xaml 13.3.854.0\n";

      //a new folder holding the host's files, as Civil 3D has them beside its executable
      private static string NewFolder()
      {
         // each test gets its own folder, so no test sees a proxy compiled by another.
         string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
         Directory.CreateDirectory(folder);
         foreach (string file in new string[] { "Example.exe", "Subassembly.dll", "ProxyDllTemplate.tpl" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
         return folder;
      }

      //starts the example once in the folder; the exit code, then what it printed
      private static Tuple<int, string> Run(string folder)
      {
         ProcessStartInfo start = new ProcessStartInfo("mono", "Example.exe");
         start.WorkingDirectory = folder;
         start.UseShellExecute = false;
         start.RedirectStandardOutput = true;
         start.RedirectStandardError = true;
         using (Process process = Process.Start(start))
         {
            // stderr is read in the background while stdout is drained, so neither pipe fills and
            // stalls the child.
            System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
            // stderr comes after stdout, so failure tests only check that a message is contained.
            string output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return Tuple.Create(process.ExitCode, output);
         }
      }

      [Fact]
      public void CompilesTheProxyAndForwardsTheFourCalls()
      {
         string folder = NewFolder();
         Assert.Equal(Tuple.Create(0, Lines), Run(folder));
         Assert.True(File.Exists(Path.Combine(folder, "804421a0ffd64ff0835ad81a35700df3_Proxy.dll")));
      }

      [Fact]
      public void RecompilesOnlyWhenTheTemplateIsNewer()
      {
         string folder = NewFolder();
         string template = Path.Combine(folder, "ProxyDllTemplate.tpl");
         Run(folder);
         DateTime compiled = File.GetLastWriteTime(Path.Combine(folder, "804421a0ffd64ff0835ad81a35700df3_Proxy.dll"));
         // a changed template makes a recompile visible in the printed lines.
         File.WriteAllText(template, File.ReadAllText(template).Replace(".xaml", ".xaml again"));
         // older than the proxy: the existing proxy is kept and the output is unchanged.
         File.SetLastWriteTime(template, compiled.AddHours(-1));
         Assert.Equal(Tuple.Create(0, Lines), Run(folder));
         File.SetLastWriteTime(template, compiled.AddHours(1));
         Assert.Equal(Tuple.Create(0, Lines.Replace(".xaml", ".xaml again")), Run(folder));
      }

      [Fact]
      public void UsesTheCompiledProxyWhenTheTemplateIsGone()
      {
         string folder = NewFolder();
         Run(folder);
         File.Delete(Path.Combine(folder, "ProxyDllTemplate.tpl"));
         Assert.Equal(Tuple.Create(0, Lines), Run(folder));
      }

      [Fact]
      public void FailsWithNoTemplateAndNoProxyOrATemplateThatDoesNotCompileOrLoad()
      {
         string folder = NewFolder();
         string template = Path.Combine(folder, "ProxyDllTemplate.tpl");
         // the folder has not been run yet, so there is no proxy either.
         File.Delete(template);
         Tuple<int, string> missing = Run(folder);
         Assert.NotEqual(0, missing.Item1);
         Assert.Contains("ProxyDllTemplate.tpl", missing.Item2);
         File.WriteAllText(template, "not C#");
         Tuple<int, string> broken = Run(folder);
         Assert.NotEqual(0, broken.Item1);
         Assert.Contains("Failed to compile assembly from source!", broken.Item2);
         // this compiles, but declares only Other, so loading fails.
         File.WriteAllText(template, "namespace Autodesk.SubassemblyComposer.CivilRuntime { public class Other { } }");
         Tuple<int, string> unloadable = Run(folder);
         Assert.NotEqual(0, unloadable.Item1);
         Assert.Contains("System.TypeLoadException", unloadable.Item2);
      }
   }
}
