// Stand-in for MediaPortal's GUIGraphicsContext: the host hooks its action handler into OnAction.
namespace MediaPortal.GUI.Library
{
    public delegate void OnActionHandler(Action action);

    public class GUIGraphicsContext
    {
        public static OnActionHandler OnAction;
    }
}
