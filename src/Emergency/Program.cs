/*
 * Entry point that installs an assembly resolver and then hands control to Client.HandleMain,
 * whose return value becomes the exit code. When the runtime cannot find an assembly, MissingDll
 * looks for an embedded resource whose name ends with that assembly's file name and loads it from
 * its bytes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;

namespace Emergency {
   static class Program {
      public static Assembly MissingDll(object sender, ResolveEventArgs args) {
         // The simple name is the text before the first comma, so "MQTTnet, Culture=neutral" gives
         // "MQTTnet.dll".
         String dllName = args.Name.Split(new[] { ',' })[0];
         if (!dllName.EndsWith(".dll")) { dllName = dllName + ".dll"; }
         var assembly = Assembly.GetExecutingAssembly();
         var resourceName = assembly.GetManifestResourceNames()
             .FirstOrDefault(n => n.EndsWith(dllName, StringComparison.OrdinalIgnoreCase));
         // Returning null lets the resolution fail as it would without this handler.
         if (resourceName == null) { return null; }
         var stream = assembly.GetManifestResourceStream(resourceName);
         if (stream == null) { return null; }
         byte[] bytes = new BinaryReader(stream).ReadBytes((int)stream.Length);
         stream.Close();
         if (bytes == null) { return null; }
         return AppDomain.CurrentDomain.Load(bytes);
      }

      [STAThread]
      static int Main() {
         // Registered before calling into Client, so assemblies referenced from there can be
         // resolved from resources.
         AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(MissingDll);

         return Client.HandleMain();
      }
   }
}
