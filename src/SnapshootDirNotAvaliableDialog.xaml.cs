/*
 * Dialog that closes itself three seconds after it is loaded, or at once when its button is
 * clicked. The button stops the timer first, so a pending Elapsed does not close the window again.
 */
using System;
using System.Timers;
using System.Windows;

namespace MediaSourcePlayer
{
    /// <summary>
    /// Interaction logic for SnapshootDirNotAvaliableDialog.xaml
    /// </summary>
    public partial class SnapshootDirNotAvaliableDialog : Window
    {
        private Timer timer=new Timer(3000);
        public SnapshootDirNotAvaliableDialog()
        {
            InitializeComponent();
            timer.Interval = 3000;
            timer.Elapsed += timer_Elapsed;
        }

        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            timer.Stop();
            // Elapsed is raised on a thread-pool thread, so Close is run on the UI thread through
            // the dispatcher.
            Application.Current.Dispatcher.Invoke(new Action(Close));
        }

        private void SnapshootDirNotAvaliableDialog_OnLoaded(object sender, RoutedEventArgs e)
        {
            timer.Start();
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            timer.Stop();
            Close();
        }
    }
}
