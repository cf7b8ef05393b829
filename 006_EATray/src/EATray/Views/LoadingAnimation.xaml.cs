/*
 * Runs the rotation storyboard only while the control is visible, starting it when the control is
 * shown and stopping it when it is hidden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EATray.Views
{
    /// <summary>
    /// Interaction logic for LoadingAnimation.xaml
    /// </summary>
    public partial class LoadingAnimation : UserControl
    {
        private readonly Storyboard? _storyBoard;

        public LoadingAnimation()
        {
            InitializeComponent();
            // TryFindResource returns null when the resource is missing, and then visibility
            // changes leave the animation untouched.
            _storyBoard = TryFindResource("RotateStoryboard") as Storyboard;
            IsVisibleChanged += VisibilityChanged;
        }

        private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_storyBoard != null)
            {
                if (e.NewValue != null && (bool)e.NewValue)
                {
                    // Begin restarts the storyboard from the start, and Resume continues it if it
                    // had been paused.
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
}
