using System.Windows.Forms.Integration;

namespace MediaSourcePlayer
{
    /// <summary>
    /// The WindowsFormsHost of MediaPlayer.xaml, which can refresh the control it hosts.
    /// </summary>
    public class ExtendedWindowsFormsHost : WindowsFormsHost
    {
        public void Refresh()
        {
            Child.Refresh();
        }
    }
}
