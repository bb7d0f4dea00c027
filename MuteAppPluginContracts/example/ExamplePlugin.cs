/*
 * Implements IPlugin with no settings, state or lifecycle work, so only its panel does anything:
 * its two buttons raise LightChanged and PatternPlayed for whoever has subscribed. The other three
 * events have empty accessors, so handlers added to them are dropped and those events can never
 * fire. Every other member returns at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MuteApp.PluginContracts;

namespace MuteApp.ExamplePlugin
{
    /// <summary>
    /// A short example of a plug-in: its panel has one button that sets the light to blue and one
    /// that plays the preset "Police" pattern (id 5).
    /// </summary>
    public class ExamplePlugin : IPlugin
    {
        public string Name => "Example";

        public event EventHandler LightChanged;
        public event EventHandler PatternPlayed;
        public event EventHandler SpecialCommandExecuted { add { } remove { } }
        public event EventHandler SettingsChanged { add { } remove { } }
        public event EventHandler RegisterShortcut { add { } remove { } }

        /// <summary>
        /// Always reports a successful load, and the settings are not read.
        /// </summary>
        public bool Load(PluginSettings settings) => true;

        public void Start() { }
        public void Pause() { }
        public void Unload() { }
        public void ReloadSettings(PluginSettings settings) { }
        public void DeviceConnected() { }
        public void DeviceDisconnected() { }
        public void SerialChanged(PluginSerialData serialdata) { }
        public void SetCustomColor(Color customColor) { }
        public void MuteButtonStateChanged(bool down) { }

        /// <summary>
        /// Builds a new panel on each call. The click lambdas capture this instance, so every panel
        /// returned raises the same plug-in's events, and a click does nothing while no handler is
        /// attached.
        /// </summary>
        public FrameworkElement Gui()
        {
            var lightButton = new Button { Content = "Blue light", Margin = new Thickness(4) };
            lightButton.Click += (sender, e) => LightChanged?.Invoke(this, new LightChangeEventArgs(Colors.Blue));

            var patternButton = new Button { Content = "Play the Police pattern", Margin = new Thickness(4) };
            patternButton.Click += (sender, e) => PatternPlayed?.Invoke(this, new PatternPlayedEventArgs(5));

            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(lightButton);
            panel.Children.Add(patternButton);
            return panel;
        }
    }
}
