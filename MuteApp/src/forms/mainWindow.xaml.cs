/*
 * The main window shows a status line and icon for the connected devices, switches between the
 * General, Settings and Help views, and on closing stores the current color and brightness back
 * into LuxSettings. Device events from LuxControl reach UpdateLuxaforStatus through the
 * Dispatcher. That method then rewrites the labels and icon and tells the LuxDeviceMonitor to scan
 * often while no device is found and rarely once one is. On load, a full scan runs and an update
 * check starts in the background, fading in a notice if a newer version exists. Closing only hides
 * the window while HideOnClose is true.
 */
using MuteApp.lux;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

namespace MuteApp.forms
{
    public enum StatusIconType { Waiting, Ok, Error };
    public partial class MainWindow : Window
    {
        /// <summary>
        /// When true, the Closing handler cancels the close and hides the window. The settings are
        /// copied in both cases.
        /// </summary>
        public bool HideOnClose = true;

        /// <summary>
        /// Built in the constructor with this window's Dispatcher. UpdateLuxaforStatus calls it on
        /// every run, so it has to exist before Window_Loaded triggers the first status update.
        /// </summary>
        private LuxDeviceMonitor deviceMonitor = null;

        public MainWindow()
        {
            this.InitializeComponent();
            // Created at once, so the tray icon is there even while the window starts hidden;
            // efficiency mode stays off so the mute button and shortcuts keep their pace.
            trayIcon.ForceCreate(false);

            // With StartMinimized set, the window starts hidden and only the tray icon is shown.
            if (LuxSettings.StartMinimized)
                this.Visibility = Visibility.Hidden;
            else
                this.Visibility = Visibility.Visible;

            // The stored brightness is applied before the lights are restored from settings below.
            LuxLight.Brightness = LuxSettings.Brightness;

            // device has been changed (connected/disconnected)
            LuxControl.Instance.DeviceChanged += DeviceChanged;

            deviceMonitor = new LuxDeviceMonitor(Dispatcher);
            pageGeneral.paneColor.RestoreLightsFromSettings();

            pageGeneral.LoadPlugins();
        }

        /// <summary>
        /// Dispatcher.Invoke runs the update synchronously on the UI thread. Passing false reads
        /// the current device list without starting another scan.
        /// </summary>
        private void DeviceChanged()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                UpdateLuxaforStatus(false);
            }));
        }

        /// <summary>
        /// Exactly one of the spinner, checkmark and error icon is left visible. In the Ok case the
        /// checkmark animation only starts when the checkmark was hidden, so repeated Ok updates do
        /// not replay it.
        /// </summary>
        private void SetStatusIcon(StatusIconType icon)
        {
            switch (icon)    
            {
                case StatusIconType.Error:                 
                    spinnerStatus.Visibility = System.Windows.Visibility.Collapsed;
                    checkmarkConnected.Visibility = System.Windows.Visibility.Collapsed;
                    iconError.Visibility = System.Windows.Visibility.Visible;                    
                    break;

                case StatusIconType.Ok:                    
                    spinnerStatus.Visibility = System.Windows.Visibility.Collapsed;
                    if (checkmarkConnected.Visibility != System.Windows.Visibility.Visible)
                    {
                        checkmarkConnected.Visibility = System.Windows.Visibility.Visible;
                        ((Storyboard)Resources["AnimateCheckbox"]).Begin(checkmarkConnected);
                    }
                    iconError.Visibility = System.Windows.Visibility.Collapsed;
                    break;

                case StatusIconType.Waiting:
                    spinnerStatus.Visibility = System.Windows.Visibility.Visible;                    
                    checkmarkConnected.Visibility = System.Windows.Visibility.Collapsed;
                    iconError.Visibility = System.Windows.Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// With MustRescan the device list is refreshed first. Labels: one Bluetooth device gives
        /// "Bluetooth device connected", one mute button gives "Mute button connected", and three
        /// devices give "3 Devices connected". The ID label always shows the serial number of entry
        /// 0 in ConnectedDevices.
        /// </summary>
        private void UpdateLuxaforStatus(bool MustRescan)
        {
            if (MustRescan)
                LuxControl.Instance.Scan();

            if (LuxControl.Instance.DeviceFound() == true)
            {
                labelDeviceId.Content = LuxControl.Instance.ConnectedDevices[0].SerialNumber.ToString();
                if (LuxControl.Instance.HasBluetooth() && LuxControl.Instance.ConnectedDevices.Count == 1)
                    labelStatus.Content = "Bluetooth device connected";
                else if (LuxControl.Instance.HasMute() && LuxControl.Instance.ConnectedDevices.Count == 1)
                    labelStatus.Content = "Mute button connected";
                else
                    labelStatus.Content = (LuxControl.Instance.ConnectedDevices.Count == 1 ? "Device" : LuxControl.Instance.ConnectedDevices.Count.ToString() + " Devices") + " connected";
                SetStatusIcon(StatusIconType.Ok);
                // Once a device is present the light is pushed to it and polling slows down. With
                // none present, polling speeds up so that a new connection is picked up sooner.
                LuxLight.LightToDevice();
                deviceMonitor.SetScanIntervalInfrequent();
            }
            else
            {
                labelDeviceId.Content = "none";
                labelStatus.Content = "No devices connected... Waiting for device to be connected.";
                SetStatusIcon(StatusIconType.Waiting);
                deviceMonitor.SetScanIntervalFrequent();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Skips device scanning and the network check when the window is only being shown in
            // the designer.
            if (DesignerProperties.GetIsInDesignMode(this)) return;

            // Only this first update forces a scan; later updates come from DeviceChanged with no
            // rescan.
            UpdateLuxaforStatus(true);

            // Check for Updates
            CheckForUpdates().ConfigureAwait(false);
        }

        private async Task CheckForUpdates()
        {
            // The await here keeps the UI context, so the code after it runs on the UI thread and
            // can touch labelUpdate.
            if(await LuxWebApi.IsNewVersionAvaialble())
            {
                // Show notification if update is available
                labelUpdate.Visibility = Visibility.Visible;
                // Fades the label's opacity from 0 to 1 over 0.5 s. FillBehavior.Stop then hands
                // opacity back to the property's base value once the animation ends.
                var animation = new DoubleAnimation()
                {
                    From = 0.0,
                    To = 1.0,
                    FillBehavior = FillBehavior.Stop,
                    BeginTime = TimeSpan.FromSeconds(0.00),
                    Duration = new Duration(TimeSpan.FromSeconds(0.5))
                };
                var storyboard = new Storyboard();
                storyboard.Children.Add(animation);
                Storyboard.SetTarget(animation, labelUpdate);
                Storyboard.SetTargetProperty(animation, new PropertyPath(StackPanel.OpacityProperty));
                storyboard.Begin();
            }
        }


        /// <summary>
        /// Runs on every close request. Because the settings copy below sits outside the if, it
        /// happens whether the close is cancelled or goes ahead.
        /// </summary>
        private void frmMain_Closing(object sender, CancelEventArgs e)
        {
            if (HideOnClose)
            {
                e.Cancel = true;
                this.Visibility = Visibility.Hidden;
            }

            // Copies the live custom color, selected solid color and brightness into LuxSettings.
            LuxSettings.CustomColor = LuxCustomColorMediator.CustomColor;
            LuxSettings.SelectedColor = LuxLight.SelectedSolidColor;
            LuxSettings.Brightness = LuxLight.Brightness;

        }

        private void Image_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The rendered size is rounded to whole pixels for the icon; for example, 15.6 × 15.4
            // becomes 16 × 15.
            int width = (int)Math.Round(e.NewSize.Width);
            int height = (int)Math.Round(e.NewSize.Height);

            IconMetaProperties.RefreshSolidColorMenuItemIcon(LuxLight.SelectedSolidColor, sender as Image, width, height);
        }

        private void mainToolbar_SelectionChanged(object sender, EventArgs e)
        {
            // Tab 0 shows General, tab 1 Settings and tab 2 Help. Any other index leaves the views
            // as they are.
            if( mainToolbar.SelectedTab == 0)
            {
                ViewerGeneral.Visibility = Visibility.Visible;
                ViewerSettings.Visibility = Visibility.Collapsed;
                ViewerHelp.Visibility = Visibility.Collapsed;
            } else if (mainToolbar.SelectedTab == 1)
            {
                ViewerGeneral.Visibility = Visibility.Collapsed;
                ViewerSettings.Visibility = Visibility.Visible;
                ViewerHelp.Visibility = Visibility.Collapsed;
            } else if (mainToolbar.SelectedTab == 2)
            {
                ViewerGeneral.Visibility = Visibility.Collapsed;
                ViewerSettings.Visibility = Visibility.Collapsed;
                ViewerHelp.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// This is an async void event handler. Item1 reports success and Item2 carries a message
        /// to show on failure.
        /// </summary>
        private async void btnSubscribe_Click(object sender, RoutedEventArgs e)
        {
            var result = await LuxWebApi.SubscribeEmail(txtSubscribeEmail.Text);
            // An empty box gives (false, ""), which leaves the line as it is.
            if (result.Item1)
                labelSubscribe.Text = "Thank you for subscribing.";
            else if (result.Item2 != "")
                labelSubscribe.Text = result.Item2;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Opens the link outside the app. Setting Handled stops the hosting element from
            // navigating to it as well.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        public PluginsList Plugins
        {
            get
            {
                // Forwards to the plugin list kept by the General page.
                return pageGeneral.Plugins;
            }
        }
    }

    /// <summary>
    /// Yields true for the item that matches the General page's active plugin. A null or
    /// EmulatedIPlugin value counts as active only while no plugin is active; for example, with no
    /// active plugin an EmulatedIPlugin gives true and every other plugin gives false.
    /// </summary>
    public class ActivePluginToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || value is EmulatedIPlugin)
                return App.mainForm.pageGeneral.ActivePlugin == null;
            return value == App.mainForm.pageGeneral.ActivePlugin;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // ConvertBack throws, so bindings that use this converter must be one-way.
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
