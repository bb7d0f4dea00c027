/*
 * Wraps a loaded plugin for list display, passing Name and Gui straight to Plugin, which must be
 * set before either is used.
 */
using System.Windows;
using MuteApp.PluginContracts;

namespace MuteApp
{
    public class PluginViewItem
    {
        public IPlugin Plugin { get; set; }
        
        public string Name
        { 
            get
            {
                return this.Plugin.Name;
            }
        }

        public FrameworkElement Gui()
        {
            return this.Plugin.Gui();
        }
    }
}
