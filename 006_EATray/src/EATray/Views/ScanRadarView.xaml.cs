/*
 * Runs the radar storyboard from the control's resources only while the control is visible: it
 * starts when shown and stops when hidden. If the resource is not found, visibility changes do
 * nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EATray.Views
{
    /// <summary>
    /// Interaction logic for ScanRadarView.xaml
    /// </summary>
    public partial class ScanRadarView : UserControl
    {
        private readonly Storyboard _storyBoard;

        public ScanRadarView()
        {
            InitializeComponent();
            _storyBoard = TryFindResource("ScanRadarStoryBoard") as Storyboard;
            IsVisibleChanged += VisibilityChanged;
        }

        private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_storyBoard == null)
                return;
            // A null or false new value means the control was hidden, so the animation is stopped.
            if (e.NewValue != null && (bool)e.NewValue)
            {
                _storyBoard.Begin();
                _storyBoard.Resume();
            }
            else
            {
                _storyBoard.Stop();
            }
        }
    }
}
