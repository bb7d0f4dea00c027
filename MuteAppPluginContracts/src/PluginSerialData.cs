/*
 * Plain data holder: a 64-bit serial number and two flags, all public mutable fields.
 */
namespace MuteApp.PluginContracts
{
    public class PluginSerialData
    {
        public ulong Serial;
        public bool IsBluetooth;
        public bool IsMuteButton;
    }
}
