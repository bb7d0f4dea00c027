/*
 * Keeps the last custom color picked and sends it to the light only when told it is active. It
 * reports every set to OnColorSet subscribers, and PluginsList reads CustomColor to seed a newly
 * activated plugin.
 */
using System.Windows.Media;

namespace MuteApp
{
    internal static class LuxCustomColorMediator
    {
        //
        // Raised when a custom color is set
        //
        public static event LuxCustomColorMediatorColorEventHandler OnColorSet;

        public static Color CustomColor
        {
            get
            {
                return LastColor;
            }
        }

        static Color LastColor;

        public static void SetCustomColor(Color col, bool isActive)
        {
            LastColor = col;
            if (isActive)
            {
                LuxLight.SetSolidColor(col, true, false);
            }

            if (OnColorSet != null)
            {
                OnColorSet(col, isActive);
            }
        }
    }
}
