// Stand-in for MediaPortal's GUIWindow: only the member that the plugin overrides.
namespace MediaPortal.GUI.Library
{
    public class GUIWindow
    {
        public virtual int GetID
        {
            get { return 0; }
            set { }
        }
    }
}
