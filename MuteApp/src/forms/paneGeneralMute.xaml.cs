/*
 * These classes define the Mute Plugin UI and associated functionality, it is the underlying implementation to paneGeneralMute.xaml
 * 
 * The purpose of this plugin is to be able to mute a microphone with a button.
 */


using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MuteApp.utils;
using MuteApp.lux;
using System.ComponentModel;


namespace MuteApp.forms
{
    /// <summary>
    /// The UI component of the Mute Plugin.
    /// </summary>
    public partial class PaneGeneralMute : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// Used to check if the light color will sync with the button

        /// Once this value has been set to something other than NULL, it indicates
        /// that the light was originally put in a state that is muting/unmuting the microphone
        /// and should continue to do so.
        /// </summary>
        private bool? _isMutedLight = null;

        /// <summary>
        /// Green for muted and red for unmuted are used until UpdateProperties loads the brushes
        /// from settings. A null setting keeps these defaults.
        /// </summary>
        private SolidColorBrush _lightBrushMuted = new SolidColorBrush(Colors.Green);
        private SolidColorBrush _lightBrushUnmuted = new SolidColorBrush(Colors.Red);
        /// <summary>
        /// Starts from LuxControl.HasMute() and is refreshed on every DeviceChanged event.
        /// </summary>
        private bool _isMuteButtonDevice;
        private bool _isPushToTalkEnabled;
        /// <summary>
        /// A shared singleton that does the actual muting and reports outside changes to the
        /// watched device.
        /// </summary>
        private readonly AudioDeviceManager _audioDeviceManager = AudioDeviceManager.Instance;
        public static readonly RoutedUICommand StartMuteCommand = new RoutedUICommand();
        public static readonly RoutedUICommand StopMuteCommand = new RoutedUICommand();
        public static readonly RoutedUICommand GoToWebsiteCommand = new RoutedUICommand();
        /// <summary>
        /// This field is static, so every pane instance shares one selection. It starts as null,
        /// not "", until the first assignment.
        /// </summary>
        private static string _selectedAudioDevice;
        /// <summary>
        /// Ticks of the last mute-button signal that was accepted, used by the 50 ms filter in
        /// MuteButtonStateChanged.
        /// </summary>
        private long _lastSignalTicks = 0;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set at the end of the constructor, after UpdateProperties has already run.
        /// </summary>
        public static PaneGeneralMute Instance;

        public PaneGeneralMute()
        {

            this.InitializeComponent();

            // Mute changes made outside the app to the watched device are sent through the UI
            // dispatcher into SetMute, so the buttons, light and webhooks follow them.
            _audioDeviceManager.WatchedChanged += (sender, arguments) =>
            {
                Application.Current.Dispatcher.Invoke(() => SetMute(arguments.MuteState));
            };

            _isMuteButtonDevice = LuxControl.Instance.HasMute();
            LuxControl.Instance.DeviceChanged += DeviceChanged;
            LuxControl.Instance.MuteRead += MuteButtonStateChanged;

            // Each action is registered under a display name and a key; the hotkey list then calls
            // the given handler.
            LuxSettings.HotKeysList.AddCustomAction("Toggle Microphone Mute", "ToggleMute", OnShortcutToggleMute);
            LuxSettings.HotKeysList.AddCustomAction("Mute Microphone", "StartMute", OnShortcutStartMute);
            LuxSettings.HotKeysList.AddCustomAction("Unmute Microphone", "StopMute", OnShortcutStopMute);

            // Runs after InitializeComponent because it can reach StartMute or StopMute, which
            // change btnStart, btnStop and lbError.
            UpdateProperties();

            Instance = this;
        }

        /// <summary>
        /// Updates the buttons for the new mute state and, when the state changed,
        /// notifies the webhooks and recolors the light.
        /// </summary>
        /// <param name="isMuted"></param>
        private void MuteButtonChange(bool isMuted)
        {
            // _isMutedLight begins as null, so the first call always counts as a change and sends
            // the webhooks and the light color. After that, calling false twice in a row does
            // nothing beyond updating the buttons.
            bool? previousMutedLight = _isMutedLight;
            if (isMuted)
            {
                _isMutedLight = true;
                btnStop.Visibility = Visibility.Visible;
                btnStart.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnStop.Visibility = Visibility.Collapsed;
                btnStart.Visibility = Visibility.Visible;
                _isMutedLight = false;
            }

            if (previousMutedLight != _isMutedLight)
            {
                OutboundApiCall(isMuted);
                ZapierCall(isMuted);
                WasToggledMute();
            }
        }

        private static void OutboundApiCall(bool muted)
        {
            // The outbound webhook is only called when a URL is set.
            if (LuxSettings.OutgoingWebhookUrl != "")
            {
                LuxWebApi.CallOutboundApi(muted);
            }
        }

        private static void ZapierCall(bool muted)
        {
            // Zapier hooks need both the enable flag and a non-empty LuxaforId.
            if (LuxSettings.IsZapierEnabled && LuxSettings.LuxaforId != "")
            {
                LuxWebApi.CallZapierHooks(muted);
            }
        }

        private void StartMuteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Called when the Start Mute UI button is clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StartMuteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            StartMute();
        }

        /// <summary>
        /// Starts the Mute process.
        /// </summary>
        private void StartMute()
        {
            // The watched state is set before muting. If muting fails it is set back, lbError is
            // shown and _muteStatus keeps its old value.
            _audioDeviceManager.SetWatchedDeviceState(true);
            bool capMuted;
            // "All devices" and an empty selection both mean mute every device.
            if (SelectedAudioDevice == "All devices" || SelectedAudioDevice == "")
                capMuted = _audioDeviceManager.MuteAll();
            else
                capMuted = _audioDeviceManager.MuteDevice(SelectedAudioDevice);
            if (capMuted)
            {
                _muteStatus = true;
            }
            else
            {
                _audioDeviceManager.SetWatchedDeviceState(false);
                lbError.Visibility = Visibility.Visible;
            }

            // Passes _muteStatus rather than true, so after a failure the buttons and light still
            // show the state that is really in effect.
            MuteButtonChange(_muteStatus);
        }

        private void StopMuteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Called when the Stop Mute UI button is clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StopMuteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            StopMute();
        }

        /// <summary>
        /// Stops the Mute process.
        /// </summary>
        private void StopMute()
        {
            // Mirrors StartMute: the watched state is cleared first and set again if unmuting
            // fails.
            _audioDeviceManager.SetWatchedDeviceState(false);
            bool capUnmuted;
            if (SelectedAudioDevice == "All devices" || SelectedAudioDevice == "")
                capUnmuted = _audioDeviceManager.UnmuteAll();
            else
                capUnmuted = _audioDeviceManager.UnmuteDevice(SelectedAudioDevice);
            if (capUnmuted)
            {
                _muteStatus = false;
            }
            else
            {
                _audioDeviceManager.SetWatchedDeviceState(true);
                lbError.Visibility = Visibility.Visible;
            }

            MuteButtonChange(_muteStatus);
        }

        private void GoToWebsiteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Called when the Mute application www link has been clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GoToWebsiteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://vendor.example/microphone-mute-button/"));
        }

        /// <summary>
        /// The last mute state that was applied successfully. The SelectedAudioDevice setter
        /// reapplies it to a newly chosen device.
        /// </summary>
        private bool _muteStatus;

        ///* Called when the lights have been changed */
        private void LightColorsChanged()
        {
            // Recolors the light right away with the new brushes for the current state.
            WasToggledMute();
        }
        private Color LightMuted
        {
            get { return _lightBrushMuted.Color; }
        }
        /// <summary>
        /// A null value is ignored. Each accepted brush relights the device immediately.
        /// </summary>
        private SolidColorBrush LightBrushMuted
        {
            set
            {
                if (value != null)
                {
                    _lightBrushMuted = value;

                    LightColorsChanged();
                }
            }
        }
        private Color LightUnmuted
        {
            get { return _lightBrushUnmuted.Color; }
        }
        private SolidColorBrush LightBrushUnmuted
        {
            set
            {
                if (value != null)
                {
                    _lightBrushUnmuted = value;

                    LightColorsChanged();
                }
            }
        }
        /// <summary>
        /// Acts only on a real change, and also raises the notification for NotMuteButtonDevice.
        /// </summary>
        private bool IsMuteButtonDevice
        {
            set
            {
                if (_isMuteButtonDevice != value)
                {
                    _isMuteButtonDevice = value;
                    NotMuteButtonDevice = !value;
                    NotifyPropertyChanged("IsMuteButtonDevice");
                }
            }
        }
        /// <summary>
        /// Turning push-to-talk on mutes unless the light is already muted. For example, with
        /// _isMutedLight still null, enabling it calls StartMute. Turning it off unmutes only if
        /// the light is muted.
        /// </summary>
        private bool IsPushToTalkEnabled
        {
            get { return _isPushToTalkEnabled; }
            set
            {
                if (_isPushToTalkEnabled != value)
                {
                    _isPushToTalkEnabled = value;
                    NotifyPropertyChanged("IsPushToTalkEnabled");

                    if (value && _isMutedLight != true)
                    {
                        StartMute();
                    }
                    else if (!value && _isMutedLight == true)
                    {
                        StopMute();
                    }
                }
            }
        }
        /// <summary>
        /// Assigning the current value does nothing. When leaving "All devices" or "", every other
        /// device is reverted first. The previous mute state is then reapplied to the new device.
        /// The first assignment finds null, so it skips the revert. Any exception falls back to ""
        /// and watches "".
        /// </summary>
        private string SelectedAudioDevice
        {
            get { return _selectedAudioDevice; }
            set
            {
                try
                {
                    if (_selectedAudioDevice == value)
                        return;
                    if (_selectedAudioDevice == "All devices" || _selectedAudioDevice == "")
                    {
                        _audioDeviceManager.RevertAllExcept(value);
                    }
                    _selectedAudioDevice = value;
                    _audioDeviceManager.SetWatchedDevice(_selectedAudioDevice);
                    if (_muteStatus)
                        StartMute();
                    else
                        StopMute();
                }
                catch
                {
                    _selectedAudioDevice = "";
                    _audioDeviceManager.SetWatchedDevice("");
                }
            }
        }

        public bool NotMuteButtonDevice
        {
            get
            {
                return !_isMuteButtonDevice;
            }

            // The setter ignores its value and only raises the notification, because the getter
            // derives from _isMuteButtonDevice.
            set
            {
                NotifyPropertyChanged("NotMuteButtonDevice");
            }
        }

        /// <summary>
        /// Callers pass names explicitly here, so the CallerMemberName default is not used.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void Unload()
        {
            // Hands cleanup over to the shared audio device manager.
            _audioDeviceManager.Unload();
        }

        private void DeviceChanged()
        {
            this.Dispatcher.Invoke(new Action(() =>
                {
                    IsMuteButtonDevice = LuxControl.Instance.HasMute();
                }));
        }

        private void MuteButtonStateChanged()
        {
            this.Dispatcher.Invoke(new Action(() =>
                {
                    // Reads the button state already cached by LuxControl rather than querying the
                    // device.
                    bool muteDown = LuxControl.Instance.GetCachedMuteButtonDown();

                    // Limit how fast toggling the light can be -- intended to prevent lightsaber effect
                    // when the mute button is pressed and held: signals within 50 ms are ignored
                    long now = System.DateTime.Now.Ticks;
                    // 50 ms equals 500,000 ticks. Only accepted signals move the timestamp, so
                    // signals arriving every 30 ms are accepted at 0, 60 and 120 ms and ignored at
                    // 30 and 90 ms.
                    if (now - this._lastSignalTicks < 50 * TimeSpan.TicksPerMillisecond)
                    {
                        return; // Ignore the signal
                    }
                    this._lastSignalTicks = now;

                    // In push-to-talk mode, holding the button down unmutes and releasing it
                    // mutes. Otherwise only a press toggles, and a release is ignored.
                    if (IsPushToTalkEnabled)
                    {
                        SetMute(!muteDown);
                    }
                    else if (muteDown)
                    {
                        ToggleMute();
                    }
                }));
        }

        private void SetMute(bool mute)
        {
            if (mute == false)
                StopMute();
            else
                StartMute();
        }

        private void ToggleMute()
        {
            // Mutes only when the light is known to be unmuted. When the state is true or still
            // null, the call unmutes, so the first toggle before any state exists calls StopMute.
            SetMute(_isMutedLight == false);
        }

        private void OnShortcutToggleMute(object sender, EventArgs e)
        {
            ToggleMute();
        }

        private void OnShortcutStartMute(object sender, EventArgs e)
        {
            SetMute(true);
        }

        private void OnShortcutStopMute(object sender, EventArgs e)
        {
            SetMute(false);
        }

        private void WasToggledMute()
        {
            // Select the color
            Color color = Color.FromRgb(0, 0, 0);
            // With no state yet, the light is set to black.
            if (_isMutedLight == true)
            {
                color = LightMuted;
            }
            else if (_isMutedLight == false)
            {
                color = LightUnmuted;
            }

            // Light the light
            LuxLight.SetLight(color, true, false);
        }

        /// <summary>
        /// Only call this manually if the change came from ColorSettingsWindow, otherwise the settings
        /// will be saved twice.
        /// </summary>
        public void UpdateProperties()
        {
            LightBrushMuted = LuxSettings.LightBrushMuted;
            LightBrushUnmuted = LuxSettings.LightBrushUnmuted;
            SelectedAudioDevice = LuxSettings.SelectedAudioDevice;
            IsPushToTalkEnabled = LuxSettings.IsPushToTalkEnabled;
        }
    }
}
