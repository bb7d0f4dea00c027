/*
 * Event args for a named command with untyped parameters; response starts null and is settable, so
 * a handler can write a result back for the raiser.
 */
namespace MuteApp.PluginContracts
{
    public class SpecialCommandEventArgs : System.EventArgs
    {
        public SpecialCommandEventArgs(string _command, object _parameters)
        {
            command = _command;
            parameters = _parameters;
        }

        public string command { get; set; }
        public object parameters { get; set; }
        public object response { get; set; }
    }
}
