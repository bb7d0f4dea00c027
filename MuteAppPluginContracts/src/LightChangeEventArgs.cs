/*
 * Event args carrying one WPF Color; the constructor sets it, and it stays settable afterwards.
 */
using System.Windows.Media;

namespace MuteApp.PluginContracts
{
    public class LightChangeEventArgs : System.EventArgs
    {
        public LightChangeEventArgs(Color col)
        {
            color = col;
        }

        public Color color { get; set; }
    }
}
