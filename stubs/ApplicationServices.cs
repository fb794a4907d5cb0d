// Stand-in for the CAD host's application services (Autodesk.AutoCAD.ApplicationServices): the host's
// system variables and its command line. The host's own commands are not rebuilt; a command queued on
// the command line is written to standard output, one string a line, in the order queued.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentCollection
    {
        private readonly Document mdiActiveDocument = new Document();

        public Document MdiActiveDocument
        {
            get { return mdiActiveDocument; }
        }
    }

    public class Document
    {
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Console.Write(command.EndsWith("\n") ? command : command + "\n");
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private static readonly DocumentCollection documentManager = new DocumentCollection();

        public static DocumentCollection DocumentManager
        {
            get { return documentManager; }
        }

        public static object GetSystemVariable(string name)
        {
            return systemVariables[name];
        }

        public static void SetSystemVariable(string name, object value)
        {
            systemVariables[name] = value;
        }
    }
}
