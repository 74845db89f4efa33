// Stand-in for Gma.UserActivityMonitor's HookManager (global mouse and keyboard hooks), which no
// registry here serves. It only declares the events the notifier subscribes to; nothing raises them.
using System.Windows.Forms;

namespace Gma.UserActivityMonitor
{
    public static class HookManager
    {
        public static event MouseEventHandler MouseMove;
        public static event MouseEventHandler MouseDown;
        public static event KeyEventHandler KeyDown;
    }
}
