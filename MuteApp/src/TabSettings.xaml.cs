/*
 * Code-behind for the settings page. Its properties forward to LuxSettings so the XAML can bind to
 * stored colors and flags. On the first Loaded event it fills the controls from LuxSettings with
 * saving turned off, then builds the audio device box and rebuilds it whenever
 * AudioDeviceManager's device list changes. Control handlers and the two routed commands write
 * user edits back to LuxSettings. Hotkey boxes record modifier-plus-key combinations as gesture
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MuteApp.utils;
using System.Windows.Interop;
using NAudio.CoreAudioApi;

namespace MuteApp
{
    /// <summary>
    /// Interaction logic for TabSettings.xaml
    /// </summary>
    /// 

    public partial class PageSettings
    {
        public static readonly RoutedUICommand ActUpdateWebhook = new RoutedUICommand();
        public static readonly RoutedUICommand ActGenerateId = new RoutedUICommand();
        /// <summary>
        /// Loaded can fire again when the page re-enters the visual tree; this flag keeps the
        /// control setup and the CollectionChanged subscription to one run.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Kept index-aligned with audioSelectBox.Items: position 0 is "All devices", and each
        /// later entry is the ID of the device whose friendly name sits at the same index.
        /// </summary>
        private List<string> _audioDeviceIdList = new List<string>();

        private AudioDeviceManager _audioDeviceManager = AudioDeviceManager.Instance;

        // ### Properties bound to colors in the XAML ###
        public Color CustomColor { set => LuxSettings.CustomColor = value; get => LuxSettings.CustomColor; }
        /// <summary>
        /// Changes the Color of the brush already held by LuxSettings rather than storing a new
        /// brush.
        /// </summary>
        public Color LightMuted { set => LuxSettings.LightBrushMuted.Color = value; get => LuxSettings.LightBrushMuted.Color; }
        /// <summary>
        /// A null brush from the binding is ignored, so the stored brush is never cleared.
        /// </summary>
        public SolidColorBrush LightBrushMuted { set { if (value != null) LuxSettings.LightBrushMuted = value; } get => LuxSettings.LightBrushMuted; }
        public Color LightUnmuted { set => LuxSettings.LightBrushUnmuted.Color = value; get => LuxSettings.LightBrushUnmuted.Color; }
        public SolidColorBrush LightBrushUnmuted { set { if (value != null) LuxSettings.LightBrushUnmuted = value; } get => LuxSettings.LightBrushUnmuted; }
        public bool IsPushToTalkEnabled { set => LuxSettings.IsPushToTalkEnabled = value; get => LuxSettings.IsPushToTalkEnabled; }
        public bool IsZapierEnabled { set => LuxSettings.IsZapierEnabled = value; get => LuxSettings.IsZapierEnabled; }
        public LuxHotKeys HotKeys => LuxSettings.HotKeysList;

        public PageSettings()
        {        
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_initialized)
                return;
            _initialized = true;
            // In the designer only the flag is set; no settings are read and no handlers are
            // attached.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;
            // Set UI settings from Defaults - won't save, but fires events.
            LuxSettings.SavingDisabled = true; // Don't want to save the values we load below.

            try
            {
                // Setting IsChecked raises the Checked or Unchecked handlers below, which write
                // the same value back into LuxSettings.
                cbStartWithWindows.IsChecked = LuxSettings.StartWithWindows;
                cbStartMinimized.IsChecked = LuxSettings.StartMinimized;
                txtWebhookCallerId.Text = LuxSettings.OutgoingWebhookCallerId;
                txtWebhookUrl.Text = LuxSettings.OutgoingWebhookUrl;

                txtDeviceID.Text = LuxSettings.LuxaforId;

                chkZapier.IsChecked = LuxSettings.IsZapierEnabled;

                //Construct lists and listen on changes
                ConstructDeviceLists();
                // Subscribed only after the first build, so later device arrivals and removals
                // rebuild the box.
                _audioDeviceManager.DeviceList.CollectionChanged += AudioDeviceListUpdate;
                //Check if saved device is connected
                if (_audioDeviceIdList.Contains(LuxSettings.SelectedAudioDevice))
                    audioSelectBox.SelectedIndex = _audioDeviceIdList.IndexOf(LuxSettings.SelectedAudioDevice);
                else
                {
                    // A saved device that is not present falls back to index 0, the "All devices"
                    // entry.
                    LuxSettings.SelectedAudioDevice = "All devices";
                    audioSelectBox.SelectedIndex = 0;
                }
            }
            finally
            {
                LuxSettings.SavingDisabled = false;
            }
        }

        // ---------------- Settings tab --------------------
        private void cbStartWithWindows_Checked(object sender, RoutedEventArgs e)
        {
            LuxSettings.StartWithWindows = true;
        }

        private void cbStartWithWindows_Unchecked(object sender, RoutedEventArgs e)
        {
            LuxSettings.StartWithWindows = false;
        }

        private void cbStartMinimized_Checked(object sender, RoutedEventArgs e)
        {
            LuxSettings.StartMinimized = true;
        }

        private void cbStartMinimized_Unchecked(object sender, RoutedEventArgs e)
        {
            LuxSettings.StartMinimized = false;
        }

        // Audio Device SelectBox
        private void AudioDeviceListUpdate(object sender, NotifyCollectionChangedEventArgs e)
        {
          ConstructDeviceLists();
          // The rebuilt box shows the stored device again; one that is not attached stays unshown.
          audioSelectBox.SelectedIndex = _audioDeviceIdList.IndexOf(LuxSettings.SelectedAudioDevice);
        }

        private void ConstructDeviceLists()
        {
          // Clearing the items resets the selection to −1, which AudioSelectBox_SelectionChanged
          // ignores, so the stored device is not overwritten during a rebuild.
          _audioDeviceIdList = new List<string>();
          audioSelectBox.Items.Clear();

          _audioDeviceIdList.Add("All devices");
          audioSelectBox.Items.Add("All devices");

          foreach (var d in _audioDeviceManager.DeviceList)
          {
            _audioDeviceIdList.Add(d.ID);
            audioSelectBox.Items.Add(d.DeviceFriendlyName);
          }
        }

        private void AudioSelectBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
          // Ignores the −1 that an empty or rebuilt box reports and any index past the ID list.
          if (audioSelectBox.SelectedIndex < 0 || audioSelectBox.SelectedIndex >= _audioDeviceIdList.Count)
            return;
          LuxSettings.SelectedAudioDevice = _audioDeviceIdList[audioSelectBox.SelectedIndex];
        }

        //ShortcutSelectBox

        private void HotKeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key handled keeps the raw key from being typed into the box; only the
            // formatted gesture text is shown.
            e.Handled = true;
            // Combinations with Alt arrive as Key.System, with the real key in SystemKey.
            Key key = (e.Key == Key.System ? e.SystemKey : e.Key);

            // A lone modifier press is ignored, so the box waits for the key that completes the
            // combination.
            if (key == Key.LeftShift || key == Key.RightShift
                || key == Key.LeftCtrl || key == Key.RightCtrl
                || key == Key.LeftAlt || key == Key.RightAlt
                || key == Key.LWin || key == Key.RWin)
                return;

            // Without a modifier only Delete does anything, clearing the shortcut to "None".
            if (Keyboard.Modifiers == ModifierKeys.None)
            {
                if (key == Key.Delete) ((TextBox)sender).Text = "None";
                return;
            }

            string str;
            try
            {
                // For example M with Ctrl and Shift held becomes "Ctrl+Shift+M"; combinations that
                // KeyGesture rejects throw and end up as "None".
                var gest = new KeyGesture(key, Keyboard.Modifiers);
                var conv = new KeyGestureConverter();
                str = conv.ConvertToInvariantString(gest);
            }
            catch
            {
                str = "None";
            }

            ((TextBox)sender).Text = str;

        }

        private void Button_MouseUp(object sender, MouseButtonEventArgs e)
        {

        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // The sender's DataContext must be a LuxHotKey; an empty shortcut shows a prompt while
            // the box has focus.
            if ((((sender as TextBox).DataContext as LuxHotKey).ShortcutText) == "None")
                (sender as TextBox).Text = "Type Shortcut";

        }

        // ---------------- Webhook settings --------------------
        private void ActUpdateWebhook_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        /// <summary>
        /// Commits both webhook fields at once; the LostFocus and Return handlers below commit each
        /// field alone.
        /// </summary>
        private void ActUpdateWebhook_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Update properties from UI
            LuxSettings.OutgoingWebhookCallerId = txtWebhookCallerId.Text;
            LuxSettings.OutgoingWebhookUrl = txtWebhookUrl.Text;
        }

        private void TxtWebhookCallerId_LostFocus(object sender, RoutedEventArgs e)
        {
            LuxSettings.OutgoingWebhookCallerId = txtWebhookCallerId.Text;
        }

        private void TxtWebhookUrl_LostFocus(object sender, RoutedEventArgs e)
        {
            LuxSettings.OutgoingWebhookUrl = txtWebhookUrl.Text;
        }

        private void TxtWebhookUrl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) LuxSettings.OutgoingWebhookUrl = txtWebhookUrl.Text;
        }

        private void TxtWebhookCallerId_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) LuxSettings.OutgoingWebhookCallerId = txtWebhookCallerId.Text;
        }

        // ---------------- Device ID settings --------------------
        private void txtDeviceID_GotMouseCapture(object sender, MouseEventArgs e)
        {
            // Selects the whole ID when the box captures the mouse, so one click is enough to copy
            // it.
            txtDeviceID.SelectAll();
        }

        private void txtDeviceID_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A right click selects all too, so the context menu acts on the whole ID.
            if (e.ChangedButton == MouseButton.Right) txtDeviceID.SelectAll();
        }
        private void GenerateId_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        /// <summary>
        /// Shows whatever ID LuxSettings holds once GenerateNewId has finished.
        /// </summary>
        private async void GenerateId_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            await LuxWebApi.GenerateNewId();
            txtDeviceID.Text = LuxSettings.LuxaforId;
        }

    }
}
