using System.Windows.Controls;

namespace MuteApp.controls
{
    /// <summary>
    /// Interaction logic for Spinner.xaml
    /// </summary>
    public partial class Spinner : UserControl
    {

        /// <summary>
        /// A light-free container with two empty canvases, with no logic of its own here.
        /// </summary>
        public Spinner()
        {
            InitializeComponent();
        }
    }
}
