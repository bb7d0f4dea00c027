/*
 * A slider whose track shows a gradient, either a hue spectrum or a black-to-white ramp. The brush
 * is built once in OnApplyTemplate from Mode and Orientation, so a later change to either is not
 * reflected on the track. Every change of Value is read as a hue in degrees, turned into a fully
 * saturated, full-brightness color by ColorUtilities.ColorFromHSV, and published as SelectedColor.
 * The template must supply PART_Spectrum, and PART_TrackVisibleBorder in brightness mode.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MuteApp
{
    /// <summary>
    /// A slider with a colored track. Depending on the mode, it can either
    /// show a linear spectrum that represents the hue axis of HSV color space,
    /// or a brightness track that goes from black to white.
    /// </summary>
    public class ColorSlider : Slider
    {
        LinearGradientBrush _pickerBrush;
        Rectangle _spectrumDisplay;
        /// <summary>
        /// SelectedColor stays Transparent only until OnApplyTemplate pushes the first value.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register("SelectedColor", typeof(Color), typeof(ColorSlider), new PropertyMetadata(Colors.Transparent));
        public static readonly DependencyProperty ModeProperty = DependencyProperty.Register("Mode", typeof(ColorSliderModes), typeof(ColorSlider), new PropertyMetadata(ColorSliderModes.Spectrum));

        static ColorSlider()
        {
            // Makes WPF look up a style keyed by this type instead of reusing the plain Slider
            // style, which is where the PART_ template children come from.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ColorSlider), new FrameworkPropertyMetadata(typeof(ColorSlider)));
        }

        /// <summary>
        /// Gets or sets the selected color on the slider.
        /// </summary>
        public Color SelectedColor { get => (Color)GetValue(SelectedColorProperty); set => SetValue(SelectedColorProperty, value); }
        public ColorSliderModes Mode { get => (ColorSliderModes)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A missing or differently typed PART_TrackVisibleBorder makes this cast or the
            // Visibility assignment throw.
            if (Mode == ColorSliderModes.Brightness) ((Border)GetTemplateChild("PART_TrackVisibleBorder")).Visibility = Visibility.Visible;
            _spectrumDisplay = (Rectangle)GetTemplateChild("PART_Spectrum");
            if (Mode == ColorSliderModes.Spectrum) CreateSpectrum();
            else CreateBrightness();
            // NaN stands in for the missing previous value; this call sets SelectedColor for the
            // starting Value before the user moves the thumb.
            OnValueChanged(Double.NaN, Value);
        }

        protected override void OnValueChanged(double oldValue, double newValue)
        {
            // Value is a hue in degrees; for example 120 gives hi 2 and f 0 in ColorFromHSV, so
            // the result is pure green (0, 255, 0).
            Color col = ColorUtilities.ColorFromHSV(newValue, 1, 1);
            SelectedColor = col;
            base.OnValueChanged(oldValue, newValue);
        }

        private void CreateSpectrum()
        {
            _pickerBrush = new LinearGradientBrush();

            // Vertical sliders run the gradient from top to bottom; horizontal ones from left to
            // right, centered across the track.
            if (Orientation == Orientation.Vertical)
            {
                _pickerBrush.StartPoint = new Point(0.5, 0);
                _pickerBrush.EndPoint = new Point(0.5, 1);
            }
            else
            {
                _pickerBrush.StartPoint = new Point(0, 0.5);
                _pickerBrush.EndPoint = new Point(1, 0.5);
            }

            _pickerBrush.ColorInterpolationMode = ColorInterpolationMode.SRgbLinearInterpolation;

            List<Color> colorsList = ColorUtilities.GenerateHsvSpectrum();
            // With the 30 colors from GenerateHsvSpectrum, offset is 1/30, so stops fall at 0,
            // 1/30 … 29/30.
            double offset = 1d / colorsList.Count;

            int i = 0;
            for (; i < colorsList.Count; i++)
            {
                _pickerBrush.GradientStops.Add(new GradientStop(colorsList[i], i * offset));
            }
            // After the loop i equals the count, so this moves the last stop to the very end
            // (29/30 becomes 1.0) and the red that closes the spectrum fills the track's end; the
            // list must not be empty.
            _pickerBrush.GradientStops[i - 1].Offset = 1.0;

            _spectrumDisplay.Fill = _pickerBrush;
        }

        private void CreateBrightness()
        {
            _pickerBrush = new LinearGradientBrush();

            if (Orientation == Orientation.Vertical)
            {
                _pickerBrush.StartPoint = new Point(0.5, 0);
                _pickerBrush.EndPoint = new Point(0.5, 1);
            }
            else
            {
                _pickerBrush.StartPoint = new Point(0, 0.5);
                _pickerBrush.EndPoint = new Point(1, 0.5);
            }

            _pickerBrush.ColorInterpolationMode = ColorInterpolationMode.SRgbLinearInterpolation;

            List<Color> colorsList = new List<Color>(2);
            colorsList.Add(Color.FromRgb(0, 0, 0));
            colorsList.Add(Color.FromRgb(255, 255, 255));

            // Two colors give offset 0.5, so the stops start at 0 and 0.5 before the white stop is
            // moved to 1.0.
            double offset = 1d / colorsList.Count;

            int i = 0;
            for (; i < colorsList.Count; i++)
            {
                _pickerBrush.GradientStops.Add(new GradientStop(colorsList[i], i * offset));
            }
            _pickerBrush.GradientStops[i - 1].Offset = 1.0;

            _spectrumDisplay.Fill = _pickerBrush;
        }
    }
}
