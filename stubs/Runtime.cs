// Stand-in for the CAD host's runtime API (Autodesk.AutoCAD.Runtime): the interface through which
// the host starts and stops a plug-in.
namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
