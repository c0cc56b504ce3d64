using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MediaSourcePlayer
{
    /// <summary>
    /// The native window that MediaPlayer hosts and whose handle the media source draws into. It
    /// shows a short label after each snapshot.
    /// </summary>
    public class HwndControl : Control
    {
        private const int SnapshotLabelMilliseconds = 1000;

        private readonly Label _snapshotLabel = new Label { AutoSize = true, Visible = false, Text = Resource.SnapshotSaved };
        private readonly Timer _snapshotLabelTimer = new Timer { Interval = SnapshotLabelMilliseconds };

        public HwndControl()
        {
            Controls.Add(_snapshotLabel);
            _snapshotLabelTimer.Tick += delegate
            {
                _snapshotLabelTimer.Stop();
                _snapshotLabel.Visible = false;
            };
        }

        /// <summary>
        /// How many pixels above the control's bottom edge the snapshot label stands.
        /// </summary>
        [DefaultValue(0)]
        public int BottomOffset { get; set; }

        /// <summary>
        /// Shows the snapshot label for about a second.
        /// </summary>
        public void ShowSnapshotLabel()
        {
            _snapshotLabel.Location = new Point(0, Height - BottomOffset - _snapshotLabel.Height);
            _snapshotLabel.Visible = true;
            _snapshotLabel.BringToFront();
            _snapshotLabelTimer.Stop();
            _snapshotLabelTimer.Start();
        }
    }
}
