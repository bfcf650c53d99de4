// Stand-in: the Hardcodet.Wpf.TaskbarNotification package is not served here. This TaskbarIcon is
// H.NotifyIcon.Wpf's TaskbarIcon (the same control) under the namespace the code imports, and adds
// nothing to it.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
    }
}
