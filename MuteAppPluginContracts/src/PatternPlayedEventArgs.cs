/*
 * Event args holding a pattern id and a times count; when the constructor omits times, it is 0.
 */
namespace MuteApp.PluginContracts
{
    public class PatternPlayedEventArgs : System.EventArgs
    {
        public PatternPlayedEventArgs(int _patternId, int _times = 0)
        {
            patternId = _patternId;
            times = _times;
        }

        public int patternId { get; set; }
        public int times { get; set; }
    }
}
