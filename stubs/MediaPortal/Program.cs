// Stand-in for the MediaPortal host program. It loads the plugin DLLs in plugins/process beside it;
// with no argument it starts them and prints each action they send, with /config it opens the setup
// window of the first plugin that has one.
namespace MediaPortal
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;
    using MediaPortal.GUI.Library;

    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            List<object> plugins = new List<object>();
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins", "process"), "*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
                {
                    if (!type.IsAbstract && (typeof(IPlugin).IsAssignableFrom(type) || typeof(ISetupForm).IsAssignableFrom(type)))
                        plugins.Add(Activator.CreateInstance(type));
                }
            }

            if (args.Length > 0 && args[0] == "/config")
            {
                foreach (ISetupForm setup in plugins.OfType<ISetupForm>())
                    Console.WriteLine(setup.PluginName());
                ISetupForm withSetup = plugins.OfType<ISetupForm>().FirstOrDefault(p => p.HasSetup());
                if (withSetup == null)
                    return;
                withSetup.ShowPlugin();
                if (Application.OpenForms.Count > 0)
                    Application.Run(Application.OpenForms[0]);
            }
            else
            {
                GUIGraphicsContext.OnAction = action => Console.WriteLine(action.Type);
                foreach (IPlugin plugin in plugins.OfType<IPlugin>())
                    plugin.Start();
                Console.ReadLine();
                foreach (IPlugin plugin in plugins.OfType<IPlugin>())
                    plugin.Stop();
            }
        }
    }
}
