/*
 * Code-behind whose constructor only loads the XAML-defined toast layout.
 */
using System.Windows.Controls;

namespace EATray.Views
{
    /// <summary>
    /// Interaction logic for PatchPreDeploymentToastView.xaml
    /// </summary>
    public partial class PatchPreDeploymentToastView : UserControl
    {
        public PatchPreDeploymentToastView()
        {
            InitializeComponent();
        }
    }
}
