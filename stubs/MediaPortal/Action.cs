// Stand-in for MediaPortal's Action, with a short list of its action names.
namespace MediaPortal.GUI.Library
{
    /// <summary>
    /// Holds just the action type that reaches the host's OnAction handler.
    /// </summary>
    public class Action
    {
        public enum ActionType
        {
            ACTION_MOVE_LEFT,
            ACTION_MOVE_RIGHT,
            ACTION_MOVE_UP,
            ACTION_MOVE_DOWN,
            ACTION_SELECT_ITEM,
            ACTION_PREVIOUS_MENU,
            ACTION_PLAY,
            ACTION_PAUSE,
            ACTION_STOP,
            ACTION_VOLUME_UP,
            ACTION_VOLUME_DOWN,
            ACTION_VOLUME_MUTE
        }

        public readonly ActionType Type;

        /// <summary>
        /// Both amounts are ignored in this stub, unlike MediaPortal's Action, which keeps them.
        /// </summary>
        public Action(ActionType type, float amount1, float amount2)
        {
            Type = type;
        }
    }
}
