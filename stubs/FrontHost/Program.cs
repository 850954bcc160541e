// The start example, a stand-in for the front loading a plug-in: sets up the stand-in front, loads
// the assembly named on the command line, and asks the licence stand-in about each IFrontPlugin
// class's module before creating it. The licence stand-in always refuses.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;

namespace FrontHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: FrontHost.exe PLUGIN.dll");
                return 2;
            }
            var dataDirectory = Path.Combine(Path.GetTempPath(), "front-data");
            Directory.CreateDirectory(dataDirectory);
            new StandInFront(dataDirectory);

            var assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            Type[] types;
            // Types that need WPF do not load under Mono; the plug-in class itself does.
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types.Where(t => t.IsPublic && typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var moduleId = type.GetCustomAttribute<PluginLicenseModuleIdAttribute>()?.ModuleId;
                if (moduleId == null || !LicenseStandIn.IsModuleLicensed(moduleId.Value))
                {
                    Console.WriteLine($"{type.FullName}: licence refused for module {moduleId}; the plug-in is not started.");
                    continue;
                }
                using ((IFrontPlugin)Activator.CreateInstance(type))
                    Console.WriteLine($"{type.FullName}: started.");
            }
            return 0;
        }
    }
}
