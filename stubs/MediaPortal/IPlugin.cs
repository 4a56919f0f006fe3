// Stand-in for MediaPortal's IPlugin: a process plugin that the host starts and stops.
namespace MediaPortal.GUI.Library
{
    public interface IPlugin
    {
        void Start();
        void Stop();
    }
}
