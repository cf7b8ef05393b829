/*
 * Runs the "RotateStoryboard" resource while the control is visible and stops it when the control
 * is hidden.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EATray.Views
{
    /// <summary>
    ///     Interaction logic for LoadingAnimation.xaml
    /// </summary>
    public partial class LoadingAnimation : UserControl
    {
        private readonly Storyboard _storyBoard;

        public LoadingAnimation()
        {
            InitializeComponent();

            // If the resource is missing, this is null and the visibility handler does nothing.
            _storyBoard = TryFindResource("RotateStoryboard") as Storyboard;
            IsVisibleChanged += VisibilityChanged;
        }

        private void VisibilityChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (_storyBoard == null)
                return;

            // NewValue holds the new IsVisible state, so true starts the rotation and false stops
            // it.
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
