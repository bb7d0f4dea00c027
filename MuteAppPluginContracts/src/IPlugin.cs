/*
 * Defines what a plugin must provide to the host: a Name, lifecycle calls (Load, Start, Pause,
 * Unload, ReloadSettings), device and serial notifications, a custom colour and mute-button state,
 * and a WPF FrameworkElement from Gui. Events let the plugin signal back to whoever subscribes.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace MuteApp.PluginContracts
{
    public interface IPlugin
    {
        #region required properties

        string Name { get; }

        #endregion

        #region required methods

        void Start();
        void Pause();
        void Unload();
        bool Load(PluginSettings settings);
        void ReloadSettings(PluginSettings settings);
        void DeviceConnected();
        void DeviceDisconnected();
        void SerialChanged(PluginSerialData serialdata);
        void SetCustomColor(Color customColor);
        void MuteButtonStateChanged(bool down);
        FrameworkElement Gui();

        #endregion

        #region Quasi-required events

        /// <summary>
        /// All five events are plain EventHandler, so a handler receives EventArgs and must cast to
        /// a derived args type to read any data.
        /// </summary>
        event EventHandler LightChanged;
        
        event EventHandler PatternPlayed;
        
        event EventHandler SpecialCommandExecuted;
        
        event EventHandler SettingsChanged;
        
        event EventHandler RegisterShortcut;
        #endregion
    }
}
