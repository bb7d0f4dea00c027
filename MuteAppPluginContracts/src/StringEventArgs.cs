/*
 * Event args carrying one string Value, set by the constructor and changeable later.
 */
namespace MuteApp.PluginContracts
{
    public class StringEventArgs : System.EventArgs
    {
        public StringEventArgs(string s)
        {
            Value = s;
        }

        public string Value { get; set; }
    }
}
