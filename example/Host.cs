// The example host: does the CAD program's part for the plug-in and no more. It sets MENUNAME to the
// main customization file's path without ".cuix", loads MNUFileCreator.dll from beside itself, creates
// the class that implements IExtensionApplication and calls Initialize(), runs the WinForms message
// loop until the plug-in's deferred work has run, then calls Terminate().
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace MNUFileCreator.Example
{
    public static class Host
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Host.exe MAIN_CUSTOMIZATION_FILE_WITHOUT_.cuix");
                return 2;
            }
            Run(args[0]);
            return 0;
        }

        public static void Run(string menuName)
        {
            CadApplication.SetSystemVariable("MENUNAME", menuName);

            string pluginPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MNUFileCreator.dll");
            Type pluginType = Assembly.LoadFrom(pluginPath).GetTypes().First(type => typeof(IExtensionApplication).IsAssignableFrom(type));
            IExtensionApplication plugin = (IExtensionApplication)Activator.CreateInstance(pluginType);
            plugin.Initialize();

            // The plug-in's timer fires after one second and does its work in that tick; this timer
            // fires after it, on the same thread, so the loop ends once that work is done.
            using (Timer done = new Timer())
            {
                done.Interval = 2500;
                done.Tick += (sender, e) => Application.ExitThread();
                done.Start();
                Application.Run();
            }
            plugin.Terminate();
        }
    }
}
