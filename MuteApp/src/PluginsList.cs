/*
 * Holds the loaded plugins as an observable list and routes between them, the device and the
 * light. LoadPlugins finds IPlugin types on disk, hooks their events, loads each with its saved
 * settings and keeps only those whose Load returns true. At most one listed plugin is active.
 * Light, pattern and settings events count only when they come from it. Switching the active
 * plugin pauses the old one, drops its extra webhook data and starts the new one with the current
 * custom color. Device changes and mute-button reads from LuxControl are forwarded to the plugins.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using MuteApp.forms;
using MuteApp.lux;
using MuteApp.PluginContracts;

namespace MuteApp
{
    public class PluginsList: ObservableCollection<PluginViewItem>
    {
        public PluginsList() : base()
        {
            // Subscribed for the list's lifetime; the handlers walk whichever plugins are listed
            // when the event fires.
            LuxControl.Instance.DeviceChanged += OnDeviceChanged;
            LuxControl.Instance.MuteRead += OnMuteRead;
        }

        public void LoadPlugins()
        {
            // Falls back to a path relative to the working directory when the folder two levels
            // above the executable's directory does not exist.
            String pluginsDir = "../../plugins/general";

            if (Directory.Exists(GenericPluginLoader<IPlugin>.AssemblyDirectory + "\\..\\..\\plugins\\general"))
            {
                pluginsDir = GenericPluginLoader<IPlugin>.AssemblyDirectory + "\\..\\..\\plugins\\general";
            }

            ICollection<IPlugin> plugins = GenericPluginLoader<IPlugin>.LoadPlugins(pluginsDir);
            // Null means the folder is missing, and the list then stays as it was.
            if (plugins == null)
            {
                return;
            }

            foreach (IPlugin plugin in plugins)
            {
                // Handlers are hooked before Load, so events raised during Load are already heard.
                plugin.LightChanged += OnPluginLightChanged;
                plugin.PatternPlayed += OnPluginPatternPlayed;
                plugin.SpecialCommandExecuted += OnPluginSpecialCommand;
                plugin.SettingsChanged += OnPluginSettingsChanged;
                plugin.RegisterShortcut += OnPluginRegisterShortcut;
                
                PluginSettings settings = LuxSettings.ReadPluginSettings(plugin.Name);

                // A plugin whose Load returns false is not listed, and its handlers are removed
                // again so it no longer reaches this list.
                if (plugin.Load(settings))
                {
                    Add(new PluginViewItem() { Plugin = plugin });

                    // Only the first connected device's serial is passed on.
                    if (LuxControl.Instance.DeviceFound())
                    {
                        PluginSerialData data = new PluginSerialData();
                        data.Serial = LuxControl.Instance.ConnectedDevices[0].SerialNumber;
                        data.IsBluetooth = LuxControl.Instance.HasBluetooth();
                        data.IsMuteButton = LuxControl.Instance.HasMute();

                        plugin.SerialChanged(data);
                    }
                }
                else
                {
                    plugin.LightChanged -= OnPluginLightChanged;
                    plugin.PatternPlayed -= OnPluginPatternPlayed;
                    plugin.SpecialCommandExecuted -= OnPluginSpecialCommand;
                    plugin.SettingsChanged -= OnPluginSettingsChanged;
                    plugin.RegisterShortcut -= OnPluginRegisterShortcut;
                }
            }
        }

        public void UnloadPlugins()
        {
            // Clearing the handler first means the null assignment below raises no change event,
            // though the setter still pauses the old active plugin.
            ActivePluginChanged = null;
            ActivePlugin = null;
            foreach (PluginViewItem plugin in this)
            {
                plugin.Plugin.Unload();
            }

            Clear();
        }

        private void OnDeviceChanged()
        {
            // Every listed plugin gets the device's capabilities, as LoadPlugins gives them to
            // plugins loaded while a device is already attached.
            if (LuxControl.Instance.DeviceFound())
            {
                PluginSerialData data = new PluginSerialData();
                data.Serial = LuxControl.Instance.ConnectedDevices[0].SerialNumber;
                data.IsBluetooth = LuxControl.Instance.HasBluetooth();
                data.IsMuteButton = LuxControl.Instance.HasMute();

                foreach (PluginViewItem plugin in this)
                    plugin.Plugin.SerialChanged(data);
            }

            // Connect and disconnect notices go only to the active plugin.
            if (this.ActivePlugin != null)
            {
                if (LuxControl.Instance.DeviceFound())
                {
                    this.ActivePlugin.Plugin.DeviceConnected();
                }
                else
                {
                    this.ActivePlugin.Plugin.DeviceDisconnected();
                }
            }
        }

        private void OnMuteRead()
        {
            // Every listed plugin, active or not, gets the cached mute-button state.
            foreach (PluginViewItem plugin in this)
            {
                plugin.Plugin.MuteButtonStateChanged(LuxControl.Instance.GetCachedMuteButtonDown());
            }
        }

        /// <summary>
        /// Returns the first plugin with a matching name, or null; when names repeat, the later
        /// plugins are never found.
        /// </summary>
        public PluginViewItem GetPluginByName(string name)
        {
            foreach (PluginViewItem plugin in this)
            {
                if (plugin.Name == name)
                {
                    return plugin;
                }
            }

            return null;
        }

        //
        // Events from plugins list
        //
        private void OnPluginLightChanged(object sender, EventArgs e)
        {
            // Light requests from plugins that are not active are dropped.
            if (this.ActivePlugin != null && sender == this.ActivePlugin.Plugin)
            {
                System.Windows.Media.Color col = (e as LightChangeEventArgs).color;
                LuxLight.SetLight(col);
            }
        }

        private async void OnPluginPatternPlayed(object sender, EventArgs e)
        {
            if (this.ActivePlugin != null && sender == this.ActivePlugin.Plugin)
            {
                int patternId = (e as PatternPlayedEventArgs).patternId;
                int times = (e as PatternPlayedEventArgs).times;
                
                // Pattern 0 is ignored. 1001 is always built here with PlayTimes 1 rather than
                // taken from the presets, and LuxLight plays it through its blink branch.
                if (patternId != 0)
                {
                    LuxPatterns presetPatterns = new LuxPatterns();
                    LuxPattern p = presetPatterns.GetPatternById(patternId);
                    // If in a call
                    if (patternId == 1001)
                    {
                        p = new LuxPattern { ID = 1001, Title = "In a call", PlayTimes = 1 };
                    }
                    if (p != null)
                    {
                        // A times of 0 makes PlayPattern use the pattern's PlayTimes; the cast to
                        // byte keeps only the low byte of a larger value.
                        await LuxLight.PlayPattern(p, (byte)times).ConfigureAwait(false);
                    }
                }
            }
        }

        private void OnPluginSpecialCommand(object sender, EventArgs e)
        {
            string cmd = (e as SpecialCommandEventArgs).command;
            // Activate is the only command accepted from any plugin: the sender becomes active
            // through a name lookup, so it must already be listed.
            if (cmd == "Activate")
            {
                if (this.ActivePlugin == null || sender != this.ActivePlugin.Plugin)
                {
                    this.ActivePlugin = GetPluginByName((sender as IPlugin).Name);
                }
            }

            // Every other command counts only from the active plugin, and unknown commands are
            // ignored.
            if (this.ActivePlugin != null && sender == this.ActivePlugin.Plugin)
            {
                // Only Extra Webhook Data reads these parameters, and it needs them to be a
                // Dictionary<string, string>.
                object ps = (e as SpecialCommandEventArgs).parameters;

                if (cmd == "Desktime Enable")
                {
                    LuxControl.Instance.ChangeDesktimeEnabled(true, true);
                    // The cached color is forgotten whether Desktime is enabled or disabled, so
                    // the next SetLight reaches the device either way.
                    LuxLight.ForgetLastColor();
                }
                else if (cmd == "Desktime Disable")
                {
                    LuxLight.ForgetLastColor();
                    LuxControl.Instance.ChangeDesktimeEnabled(false, false);
                }
                else if (cmd == "Help")
                {
                    MainWindow w = (MainWindow)System.Windows.Application.Current.MainWindow;
                    w.mainToolbar.SelectTabButton(w.mainToolbar.btnHelp);
                }
                else if (cmd == "Extra Webhook Data")
                {
                    // Store extra data, to be send
                    // when there's a mute / unmute from Lux app
                    extraWebhookParams = (Dictionary<string, string>)ps;
                }
            }
        }

        private void OnPluginSettingsChanged(object sender, EventArgs e)
        {
            // Settings are saved under the sender's Name, so only the active plugin's changes are
            // stored.
            if (this.ActivePlugin != null && this.ActivePlugin.Plugin != null && sender == this.ActivePlugin.Plugin)
            {
                PluginSettings settings = (e as SettingsChangedEventArgs).settings;
                LuxSettings.WritePluginSettings((sender as IPlugin).Name, settings);
            }
        }

        private void OnPluginRegisterShortcut(object sender, EventArgs e)
        {
            // Shortcuts are registered for any plugin, active or not.
            RegisterShortcutEventArgs args = (e as RegisterShortcutEventArgs);
            LuxSettings.HotKeysList.AddCustomAction(args.shortcut, args.id, args.callmethod);
        }

        //
        // Active plugin properties
        //
        private PluginViewItem activePlugin = null;
        /// <summary>
        /// A public delegate field rather than an event, so an assignment replaces all handlers;
        /// UnloadPlugins uses this to clear them.
        /// </summary>
        public EventHandler ActivePluginChanged;

        private void RaiseActivePluginChanged()
        {
            if (ActivePluginChanged != null)
                ActivePluginChanged(this, EventArgs.Empty);
        }

        private Dictionary<String, String> extraWebhookParams = null;
        /// <summary>
        /// Stays null until the active plugin sends Extra Webhook Data, and goes back to null
        /// whenever the active plugin changes.
        /// </summary>
        public Dictionary<String, String> ExtraWebhookParams
        {
            get
            {
                return extraWebhookParams;
            }
        }

        public PluginViewItem ActivePlugin
        {
            get
            {
                return activePlugin;
            }
            set
            {
                // Setting the same item again does nothing: no Pause, no Start and no event.
                if (activePlugin != value)
                {
                    // Stop from other plugins
                    if (activePlugin != null)
                    {
                        activePlugin.Plugin.Pause();
                    }
                    if (extraWebhookParams != null)
                    {
                        extraWebhookParams = null;
                    }

                    // We sets the new one
                    activePlugin = value;
                    if (value != null)
                    {
                        // The new plugin gets the custom color before Start, so it has it from the
                        // beginning.
                        value.Plugin.SetCustomColor(LuxCustomColorMediator.CustomColor);
                        value.Plugin.Start();
                    }

                    // Raise
                    RaiseActivePluginChanged();
                }                
            }
        }
    }
}
