/*
 * Keeps a pane of selectable colour lights, plus a hue slider that drives a custom light, in step
 * with the device light and a shared custom-colour mediator. A light the user picks goes out
 * through SetLuxaforColor. Slider moves are queued in sliderDelayedColor, and a 100 ms
 * DispatcherTimer flushes them to LuxCustomColorMediator, so a fast drag sends at most one colour
 * per tick. Changes arriving through LuxLight.OnLightSet and LuxCustomColorMediator.OnColorSet
 * move the selection and slider while sending to the device is disabled. Guard flags are raised
 * around each outgoing call and restored in finally, so these incoming events do not echo back
 * out.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Threading;


namespace MuteApp
{
    public partial class PaneGeneralColor : UserControl
    {
        #region Private vars

        const double MinBrightnessThreshold = 0.03;

        /// <summary>
        /// The SelectableLight currently shown as selected, or null when none is; typed as object
        /// and cast back to SelectableLight at each use.
        /// </summary>
        private Object FActiveColorEllipse;


        /// <summary>
        /// Each guard flag is raised with FlagSetter.Start, and the value Start returns is handed
        /// back to FlagSetter.End in a finally, so nested raises leave an outer caller's state
        /// intact. disableSendingToDevice makes SetLuxaforColor and slider queuing do nothing, and
        /// the two ignore flags make the matching incoming handlers return at once.
        /// </summary>
        private bool disableSendingToDevice = false;
        private bool ignoreExternalLightChanges = false;
        private bool ignoreExternalCustomColorChanges = false;
        /// <summary>
        /// Set only while OnCustomColorChangedExternallyEvent moves the slider for an inactive
        /// custom colour, so SliderCustomColor_ValueChanged leaves the selection alone and forwards
        /// the colour at once.
        /// </summary>
        private bool doNotSelectCustomColorBySlider;

        private LuxPatterns patternsList;

        private System.Windows.Threading.DispatcherTimer sliderThrottlerDispatcherTimer;
        /// <summary>
        /// Latest colour from a user slider move, waiting for the next tick; a newer move
        /// overwrites it, so only the last colour within each 100 ms is sent.
        /// </summary>
        private System.Windows.Media.Color? sliderDelayedColor = null;

        #endregion

        #region Private methods

        private void sliderThrottlerDispatcherTimer_Tick(object sender, System.EventArgs e)
        {
            if (sliderDelayedColor.HasValue)
            {
                var lightToUse = sliderDelayedColor.Value;
                // Cleared first so the same colour is not sent again on later ticks.
                sliderDelayedColor = null;

                // Both ignore flags are raised so that if the mediator or device light reports
                // this change back during the call, OnCustomColorChangedExternallyEvent and
                // OnLightSetEvent return instead of moving the slider or selection again.
                var oldCustomColorState = FlagSetter.Start(ref this.ignoreExternalCustomColorChanges);
                var oldLightState = FlagSetter.Start(ref this.ignoreExternalLightChanges);
                try
                {
                    LuxCustomColorMediator.SetCustomColor(lightToUse, true);
                }
                finally
                {
                    FlagSetter.End(ref this.ignoreExternalCustomColorChanges, oldCustomColorState);
                    FlagSetter.End(ref this.ignoreExternalLightChanges, oldLightState);
                }
            }

        }

        private void OnCustomColorChangedExternallyEvent(Color col, bool isActive)
        {
            //this.SliderCustomColor.Value can have lost precision due to conversions 
            //cannot be detemind if two differenst colors are the same based on properties containing corresponding information
            //so this event can have a color that doesnt trigger change of active color due to ColorUtils.ColorToHSV conversion loss of digits

            if (ignoreExternalCustomColorChanges) return;

            // Only the hue is kept, because the slider holds a single hue value; saturation and
            // value are discarded.
            ColorUtilities.ColorToHSV(col, out double hue, out _, out _);

            // Sending stays disabled while the slider moves, so the slider's ValueChanged handler
            // queues nothing and a colour that is already active is not written to the device a
            // second time.
            var oldDisableSending = FlagSetter.Start(ref this.disableSendingToDevice);
            try
            {
                if (!isActive)
                {
                    // For an inactive colour the custom light must not become selected; the flag
                    // is cleared again in finally even if setting Value throws.
                    this.doNotSelectCustomColorBySlider = true;
                }
                try
                {
                    this.SliderCustomColor.Value = hue;
                }
                finally
                {
                    if (!isActive)
                    {
                        this.doNotSelectCustomColorBySlider = false;
                    }

                }
            }
            finally
            {
                FlagSetter.End(ref this.disableSendingToDevice, oldDisableSending);
            }
        }

        private void OnLightSetEvent(System.Windows.Media.Color col)
        {
            if (this.ignoreExternalLightChanges) return;
            // The device colour is compared for exact equality with each panel light's SendBrush
            // colour, and the first match wins; the custom light is tried only when no panel light
            // matches.
            IEnumerable<SelectableLight> ellipses = ControlUtils.GetChildrenOfType<SelectableLight>(this.wrapPanelLights);
            bool found = false;
            foreach (var ellipse in ellipses)
            {
                if (ellipse.SendBrush != null && ((SolidColorBrush)ellipse.SendBrush).Color == col)
                {
                    // ShowSelectedLight disables sending while it works, so marking the matched
                    // light does not write the colour back to the device.
                    this.ShowSelectedLight(ellipse);
                    found = true;
                    break;
                }
            }
            if (!found && ellipseCustom.SendBrush != null && ((SolidColorBrush)ellipseCustom.SendBrush).Color == col)
            {
                ShowSelectedLight(ellipseCustom);
                found = true;
            }
            // No light matches the colour the device was set to, so nothing is shown selected and
            // none is active, and selecting the same light again shows it.
            if (!found && this.FActiveColorEllipse != null)
            {
                ((SelectableLight)this.FActiveColorEllipse).Selected = false;
                this.FActiveColorEllipse = null;
            }
        }

        /// <summary>
        /// sets Luxafor color based on parameters
        /// </summary>
        /// <returns>true if device light set</returns>
        private bool SetLuxaforColor(byte r, byte g, byte b)
        {
            // Returns false without sending while sending is disabled, for example during
            // ShowSelectedLight or an externally driven slider move.
            if (this.disableSendingToDevice) return false;
            // Raised so that, if the device light reports this write during the call,
            // OnLightSetEvent does not run its selection matching again.
            var oldLightState = FlagSetter.Start(ref this.ignoreExternalLightChanges);
            try
            {
                LuxLight.SetSolidColor(System.Windows.Media.Color.FromRgb(r, g, b), true, false);
            }
            finally
            {
                FlagSetter.End(ref this.ignoreExternalLightChanges, oldLightState);
            }
            return true;
        }


        private void SelectableLight_WasSelected(object sender, EventArgs e)
        {
            // ShowSelectedLight restores the sending flag before it returns, so the send below
            // goes out unless a caller further up has sending disabled.
            var col = this.ShowSelectedLight(sender);
            this.SetLuxaforColor(col.R, col.G, col.B);
        }

        /// <summary>
        /// selects colors based on if selectable light was eather visual selected or send to device as selected
        /// </summary>
        /// <param name="sender"></param>
        /// <returns>selected color</returns>
        public System.Windows.Media.Color ShowSelectedLight(object sender)
        {
            // Sending stays disabled for the whole selection change, so if setting Selected raises
            // WasSelected again, SetLuxaforColor returns false instead of writing; the caller
            // decides whether to send the returned colour.
            var oldDisableSending = FlagSetter.Start(ref this.disableSendingToDevice);
            try
            {
                if (sender != this.FActiveColorEllipse)
                {
                    SetSelectedSelectableLight((SelectableLight)sender);
                }

                var activeSendBrush = ((SolidColorBrush)((SelectableLight)this.FActiveColorEllipse).SendBrush);
                var activeFillBrush = ((SolidColorBrush)((SelectableLight)this.FActiveColorEllipse).FillBrush);

                // SendBrush wins when it is present; a light without one falls back to its
                // FillBrush colour.
                return (activeSendBrush != null ? activeSendBrush.Color : activeFillBrush.Color);
            }
            finally
            {
                FlagSetter.End(ref this.disableSendingToDevice, oldDisableSending);
            }
        }

        /// <summary>
        /// Restores lights from settings
        /// device is taken care of separatly and expected to be already set to correct settings elsewhere
        /// </summary>
        public void RestoreLightsFromSettings()
        {
            // Only the custom colour is restored here, with false as the mediator's second
            // argument, the same value the inactive path of the slider handler passes.
            LuxCustomColorMediator.SetCustomColor(LuxSettings.CustomColor, false);
        }

        private void SetSelectedSelectableLight(SelectableLight newSelection)
        {
            // Reselecting the same light does nothing; otherwise the old light is cleared before
            // the new one is marked, so at most one light shows as selected.
            if (this.FActiveColorEllipse == newSelection) return;
            if (this.FActiveColorEllipse != null)
            {
                ((SelectableLight)this.FActiveColorEllipse).Selected = false;
            }
            this.FActiveColorEllipse = newSelection;
            ((SelectableLight)this.FActiveColorEllipse).Selected = true;
        }
        #endregion

        #region Event handlers

        private void SliderCustomColor_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Changes whose old value is NaN are ignored entirely, with no preview, selection or
            // sending.
            if (!double.IsNaN(e.OldValue))
            {
                // The preview must run first, because col below is read from the custom light's
                // SendBrush, which PreviewSliders fills.
                this.PreviewSliders();
                if (!doNotSelectCustomColorBySlider)
                {
                    this.SetSelectedSelectableLight(this.ellipseCustom);
                }
                var col = ((SolidColorBrush)ellipseCustom.SendBrush).Color;
                var oldCustomColorState = FlagSetter.Start(ref this.ignoreExternalCustomColorChanges);
                var oldLightState = FlagSetter.Start(ref this.ignoreExternalLightChanges);
                try
                {
                    // A user move is queued for the timer tick. A move made by
                    // OnCustomColorChangedExternallyEvent is not: for an active colour, which that
                    // change has already sent, nothing is queued, and for an inactive colour it goes
                    // to the mediator at once with false, without selecting the custom light.
                    if (!doNotSelectCustomColorBySlider)
                    {
                        if (!disableSendingToDevice)
                            sliderDelayedColor = col;
                    }
                    else
                    {
                        LuxCustomColorMediator.SetCustomColor(col, !doNotSelectCustomColorBySlider);
                    }
                }
                finally
                {
                    FlagSetter.End(ref this.ignoreExternalCustomColorChanges, oldCustomColorState);
                    FlagSetter.End(ref this.ignoreExternalLightChanges, oldLightState);
                }
            }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Copies the slider's colour in place into the custom light's fill brush and into its send
        /// brush, creating the send brush on first use so later casts and comparisons find one.
        /// </summary>
        private void PreviewSliders()
        {
            var col = this.SliderCustomColor.SelectedColor;
            ((SolidColorBrush)this.ellipseCustom.FillBrush).Color = col;
            SolidColorBrush send = (SolidColorBrush)this.ellipseCustom.SendBrush;
            if (send == null)
            {
                send = new SolidColorBrush();
                this.ellipseCustom.SendBrush = send;
            }
            send.Color = col;
            // Note: Custom gets updated with selection
        }

        public PaneGeneralColor()
        {
            InitializeComponent();
            LuxLight.Brightness = LuxSettings.Brightness;

            // PreviewSliders runs once before the external events are hooked, so ellipseCustom
            // already has a send brush when OnLightSetEvent or ShowSelectedLight compare against
            // it.
            SliderCustomColor.ValueChanged += SliderCustomColor_ValueChanged;
            PreviewSliders();
            LuxLight.OnLightSet += OnLightSetEvent;
            LuxCustomColorMediator.OnColorSet += OnCustomColorChangedExternallyEvent;
            
            patternsList = new LuxPatterns();
            lbPatterns.ItemsSource = patternsList;

            sliderThrottlerDispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            sliderThrottlerDispatcherTimer.Tick += sliderThrottlerDispatcherTimer_Tick;
            // With a 100 ms interval a drag sends at most ten colours per second; the timer runs
            // for the pane's lifetime and ticks with no queued colour do nothing.
            sliderThrottlerDispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            sliderThrottlerDispatcherTimer.Start();
        }
        #endregion
        
    }
}
