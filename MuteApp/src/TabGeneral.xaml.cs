/*
 * Hosts the general page: a brightness slider, a navigation list, and a viewer that shows either
 * the mute pane or the active plug-in's GUI. Slider moves are mapped onto device brightness and
 * queued, and a 100 ms DispatcherTimer applies the latest one through LuxLight.LightToDevice.
 * LoadPlugins builds the plug-in list and restores the last active plug-in, and
 * OnActivePluginChanged swaps the viewers and records the choice in LuxSettings. PropertyChanged
 * lets bindings on Plugins and ActivePlugin refresh, and when the parent window closes without
 * being cancelled, the mute pane and plug-ins are unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;




namespace MuteApp
{
    public class EmulatedIPlugin {
        public string Name { get; set; }
    }

    public partial class PageGeneral : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Lowest brightness this slider can reach: slider 0 maps to 0.06 and 360 maps to 1.0, so
        /// the light cannot be dimmed below 0.06 from here.
        /// </summary>
        const double MinBrightnessThreshold = 0.06;

        private System.Windows.Threading.DispatcherTimer sliderThrottlerDispatcherTimer;
        private double? sliderDelayedBrightness;

        #endregion


        #region Constructor

        public PageGeneral()
        {
            InitializeComponent();

            // Quit if this is design mode
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this)) return;

            // Restore brightness from settings
            LuxLight.Brightness = LuxSettings.Brightness;
            // This is the inverse of the mapping in SliderCustomBrightness_ValueChanged: a stored
            // brightness of 0.53 gives (0.53 - 0.06) * 360 / 0.94 = 180. The value is set before
            // ValueChanged is hooked, so this start-up assignment is not queued back to the
            // device.
            this.SliderCustomBrightness.Value = (LuxSettings.Brightness - MinBrightnessThreshold)*360/(1.0-MinBrightnessThreshold);
            this.SliderCustomBrightness.ValueChanged += SliderCustomBrightness_ValueChanged;
            lstGeneralNav.SelectedIndex = 0;

            //throttle slider events to once per 100ms
            sliderThrottlerDispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            sliderThrottlerDispatcherTimer.Tick += sliderThrottlerDispatcherTimer_Tick;
            sliderThrottlerDispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            sliderThrottlerDispatcherTimer.Start();

        }
        #endregion

        #region Methods
        private void sliderThrottlerDispatcherTimer_Tick(object sender, System.EventArgs e)
        {
            if (sliderDelayedBrightness.HasValue)
            {
                var brightness = sliderDelayedBrightness.GetValueOrDefault();
                // Cleared so each queued value reaches the device only once; Brightness is set
                // first and LightToDevice then pushes the current light.
                sliderDelayedBrightness = null;

                LuxLight.Brightness = brightness;
                LuxLight.LightToDevice();
            }

        }

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        public void LoadPlugins()
        {
            // A fresh list replaces any earlier one, and the handler is attached before
            // ActivePlugin is assigned, so that if the assignment raises ActivePluginChanged, the
            // viewers and saved name are updated.
            this.Plugins = new PluginsList();
            this.Plugins.LoadPlugins();
            this.Plugins.ActivePluginChanged += OnActivePluginChanged;
            // The plug-in that was active last time becomes active again.
            this.Plugins.ActivePlugin = this.Plugins.GetPluginByName(LuxSettings.LastActivePlugin);
        }

        private void SliderCustomBrightness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!double.IsNaN(e.OldValue))
            {
                // Maps the slider onto 0.06..1.0, so slider 180 gives 180 / 360 * 0.94 + 0.06 =
                // 0.53; only the latest value is kept for the timer.
                sliderDelayedBrightness = SliderCustomBrightness.Value / 360 * (1.0 - MinBrightnessThreshold) + MinBrightnessThreshold;
            }
        }

        private void OnActivePluginChanged(object sender, System.EventArgs e)
        {
            var newActivePlugin = this.plugins.ActivePlugin;

            // With no plug-in, the mute viewer comes back, the saved solid colour is restored to
            // the device, and liSolidColor's name is stored as the last active plug-in.
            if (newActivePlugin == null)
            {
                // restore color
                ViewerPlugin.Visibility = Visibility.Collapsed;
                ViewerMute.Visibility = Visibility.Visible;
                LuxLight.RestoreSolidColorToDevice();
                LuxSettings.LastActivePlugin = liSolidColor.Name;
            }
            else { 
                ViewerMute.Visibility = Visibility.Collapsed;
                // The plug-in's GUI is forced visible before it becomes the viewer content.
                System.Windows.FrameworkElement gui = newActivePlugin.Gui();
                gui.Visibility = Visibility.Visible;
                ViewerPlugin.Content = gui;
                ViewerPlugin.Visibility = Visibility.Visible;
                LuxSettings.LastActivePlugin = newActivePlugin.Name;
            } 

            // Raised in both branches so bindings on ActivePlugin pick up the new selection.
            NotifyPropertyChanged("ActivePlugin");
        }

        private void tabGeneral_Loaded(object sender, RoutedEventArgs e)
        {
            // Quit if this is design mode
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this)) return;

            // not sure if parent is custom window with closing event
            Window parentWindow = Window.GetWindow(this);
            if (parentWindow != null) {
                // Unloading happens only if the close has not been cancelled when this handler
                // runs; plugins is null when LoadPlugins was never called.
                parentWindow.Closing += (object s1, System.ComponentModel.CancelEventArgs e1) => {
                    // clean up - note we ignore if user canceled the close
                    if (!e1.Cancel) {
                        paneMute.Unload();
                        if (plugins != null)
                            plugins.UnloadPlugins();
                    }
                };
            }
        }
        #endregion

        #region Properties
        public PluginsList Plugins {
            get { return plugins; }
            set { plugins = value;
                NotifyPropertyChanged("Plugins");
            }
        }

		public object ActivePlugin { 
            // Null until LoadPlugins has created the list.
            get { return (plugins == null ? null : plugins.ActivePlugin); }
            set
            {
				// A PluginViewItem becomes the active plug-in; any other value clears the active
				// plug-in, when a list exists, and returns navigation to the first entry.
				if (value is PluginViewItem) { 
	                plugins.ActivePlugin = value as PluginViewItem;
				}
				else if (plugins != null) {
					plugins.ActivePlugin = null;
                    // set up mute / status
                    lstGeneralNav.SelectedIndex = 0;
				}
            }
		}

        #endregion

        #region PropertyChanged

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Fields
        private PluginsList plugins;
        #endregion

    }
}
