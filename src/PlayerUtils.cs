/*
 * Queues an action on the WPF application dispatcher without waiting; does nothing when
 * Application.Current is null.
 */
using System;
using System.Windows;

namespace MediaSourcePlayer
{
    internal static class PlayerUtils
    {
        public static void RunUiThreadAction(Action act)
        {
            if (Application.Current!=null)
                Application.Current.Dispatcher.BeginInvoke(act);
        }
    }
}
