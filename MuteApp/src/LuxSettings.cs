/*
 * Keeps the app's settings in the current user's registry hive behind static properties, with a
 * cache that is filled the first time it is needed. The first cached getter or setter reads every
 * app value into the F-prefixed fields through the typed Read*Setting helpers. Each helper falls
 * back to a default when a value is absent or unreadable. Every setter except StartWithWindows
 * changes one field and then rewrites all of them through SaveSettings. Hotkeys are loaded in the
 * static constructor and saved along with the other settings. Each plugin gets its own subkey of
 * name/value pairs, and the start-with-Windows flag lives in the Windows Run key.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using Microsoft.Win32;
using MuteApp.forms;
using MuteApp.PluginContracts;
using MuteApp.Properties;
using NAudio.CoreAudioApi;

namespace MuteApp
{
    internal static class LuxSettings
    {
        private const string KEY_NAME_WINDOWS_STARTUP = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string KEY_NAME_APP = @"SOFTWARE\Ralvinix\LuxaforMuteButton\Settings";
        private const string KEY_NAME_HOTKEYS = @"SOFTWARE\Ralvinix\LuxaforMuteButton\Settings\Hotkeys";
        private const string KEY_NAME_PLUGINS = @"SOFTWARE\Ralvinix\LuxaforMuteButton\Plugins";
        private const string VAL_NAME_WINDOWS_STARTUP_APP = "Luxafor Mute Button";
        private const string VAL_NAME_START_MINIMIZED = "StartMinimized";
        private const string VAL_NAME_WEBHOOK_ID = "OutgoingWebhookId";
        private const string VAL_NAME_WEBHOOK_URL = "OutgoingWebhookUrl";
        private const string VAL_NAME_LUXAFOR_ID = "LuxaforId";
        private const string VAL_NAME_ZAPIER_ENABLED = "ZapierEnabled";
        private const string VAL_NAME_CUSTOM_COLOR = "CustomColor";
        private const string VAL_NAME_SELECTED_COLOR = "SelectedColor";
        private const string VAL_NAME_BRIGHTNESS = "Brightness";
        private const string VAL_NAME_LAST_ACTIVE_PLUGIN = "LastActivePlugin";
        private const string VAL_NAME_AUDIO_DEVICE = "AudioDevice";
        private const string VAL_NAME_PUSH_TO_TALK = "PushToTalk";
        private const string VAL_NAME_LIGHT_MUTED = "LightMuted";
        private const string VAL_NAME_LIGHT_UNMUTED = "LightUnmuted";
        /// <summary>
        /// Color.ToString writes ARGB hex, so this default is stored as "#FFFFA500" until it is
        /// changed.
        /// </summary>
        public static readonly Color DefaultCustomColor = Color.FromArgb(255, 255, 165, 0);
        public static readonly Color DefaultSelectedColor = Color.FromArgb(255, 0, 0, 0);
        /// <summary>
        /// The static constructor fills this from the registry, and SaveHotKeys writes back every
        /// entry it holds.
        /// </summary>
        public static LuxHotKeys HotKeysList;
        /// <summary>
        /// Opened writable on the first use of StartWithWindows and then kept open; it stays null
        /// if the Run key does not exist.
        /// </summary>
        private static RegistryKey rkRun;
        /// <summary>
        /// InitAppKey creates or opens this once and it stays open for the rest of the process;
        /// every Read*Setting call and SaveSettings go through it.
        /// </summary>
        private static RegistryKey rkApp;
        /// <summary>
        /// ReloadSettings sets this and nothing in this class clears it, so the app key is read
        /// into the cache at most once per process.
        /// </summary>
        private static bool Loaded;
        /// <summary>
        /// When true, setters still update the cache, but SaveSettings writes nothing, and that
        /// includes the hotkeys.
        /// </summary>
        public static bool SavingDisabled;
        /// <summary>
        /// Null means the Run key has not been checked yet; the StartWithWindows getter fills it on
        /// its first read.
        /// </summary>
        private static bool? FRunWithWindows;
        /// <summary>
        /// This field is nullable, but SaveSettings stores 1 only for true, so both null and false
        /// are saved as 0.
        /// </summary>
        private static bool? FStartMinimized;
        private static string FOutgoingWebhookCallerId = "";
        private static string FOutgoingWebhookUrl = "";
        private static string FLuxaforId = "";
        private static bool FIsZapierEnabled = false;
        private static Color FCustomColor;
        private static Color FSelectedColor;
        private static double FBrightness;
        /// <summary>
        /// ReloadSettings assigns the loaded color into this brush instance rather than replacing
        /// it, while the LightBrushMuted setter swaps in the caller's brush object.
        /// </summary>
        private static SolidColorBrush FLightBrushMuted = new SolidColorBrush(Colors.Green);
        private static SolidColorBrush FLightBrushUnmuted = new SolidColorBrush(Colors.Red);
        private static bool FIsPushToTalkEnabled = false;
        /// <summary>
        /// ReloadSettings reads this value with a default of "", so once the cache is loaded an
        /// absent AudioDevice value replaces this initial text with an empty string.
        /// </summary>
        private static string FSelectedAudioDevice = "All devices";
        public static readonly Color DefaultMutedColor = Colors.Green;
        public static readonly Color DefaultUnmutedColor = Colors.Red;
        /// <summary>
        /// Starts null and becomes the stored string or "" after loading. SaveSettings skips it
        /// while it is null, so setting it to null leaves the stored value untouched.
        /// </summary>
        private static string FLastActivePlugin;

        /// <summary>
        /// The static constructor runs before any member is first used, so HotKeysList is built and
        /// its stored state applied before any caller sees it. It reads only the hotkeys key; the
        /// other settings still wait for CheckLoadSettings.
        /// </summary>
        static LuxSettings()
        {
            HotKeysList = new LuxHotKeys();
            LoadHotKeys();
        }

        /// <summary>
        /// Any registry value type is turned into text, so a DWORD 5 reads as "5"; a missing value,
        /// or a failure in ToString, gives the default.
        /// </summary>
        private static string ReadStringSetting(string valueName, string defaultVal = "")
        {
            InitAppKey();

            var val = rkApp.GetValue(valueName);
            if (val == null) return defaultVal;

            try
            {
                return val.ToString();
            }
            catch
            {
                return defaultVal;
            }
        }

        /// <summary>
        /// Unboxes the value directly, so only a DWORD value, which comes back as a boxed int,
        /// counts; a string "1" or a QWORD fails the cast and the default is returned.
        /// </summary>
        private static int ReadIntSetting(string valueName, int defaultVal = 0)
        {
            InitAppKey();

            var val = rkApp.GetValue(valueName);
            if (val == null) return defaultVal;

            try
            {
                return (int)val;
            }
            catch
            {
                return defaultVal;
            }
        }

        /// <summary>
        /// Parses with the invariant culture to match how SaveSettings writes Brightness, so "0.5"
        /// reads as 0.5 whatever the user's decimal separator is; text that does not parse gives
        /// the default.
        /// </summary>
        private static double ReadDoubleSetting(string valueName, double defaultVal = 0.0)
        {
            InitAppKey();

            var val = rkApp.GetValue(valueName);
            if (val == null) return defaultVal;
            var str = val.ToString();
            try
            {
                return double.Parse(str, CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultVal;
            }

        }

        /// <summary>
        /// ColorConverter accepts the hex text that Color.ToString writes, such as "#FFFF0000", as
        /// well as named colors; text it cannot parse gives the default instead of an exception.
        /// </summary>
        private static Color ReadColorSetting(string valueName, Color defaultVal)
        {
            InitAppKey();

            var val = rkApp.GetValue(valueName);
            if (val == null) return defaultVal;
            var str = val.ToString();
            try
            {
                return (Color)ColorConverter.ConvertFromString(str);
            }
            catch
            {
                return defaultVal;
            }

        }

        /// <summary>
        /// Fills every cached field from the app key in one pass. Each value falls back on its own,
        /// so one unreadable value does not reset the others.
        /// </summary>
        private static void ReloadSettings()
        {
            Loaded = true;

            // A missing or non-DWORD value reads as 0, so start-minimized defaults to off.
            FStartMinimized = ReadIntSetting(VAL_NAME_START_MINIMIZED, 0) == 1;
            FOutgoingWebhookCallerId = ReadStringSetting(VAL_NAME_WEBHOOK_ID);
            FOutgoingWebhookUrl = ReadStringSetting(VAL_NAME_WEBHOOK_URL);
            FLuxaforId = ReadStringSetting(VAL_NAME_LUXAFOR_ID);
            FIsZapierEnabled = ReadIntSetting(VAL_NAME_ZAPIER_ENABLED) == 1;
            FCustomColor = ReadColorSetting(VAL_NAME_CUSTOM_COLOR, DefaultCustomColor);
            FSelectedColor = ReadColorSetting(VAL_NAME_SELECTED_COLOR, DefaultSelectedColor);
            // Brightness defaults to 0.5 when it is absent or does not parse.
            FBrightness = ReadDoubleSetting(VAL_NAME_BRIGHTNESS, 0.5);
            FLastActivePlugin = ReadStringSetting(VAL_NAME_LAST_ACTIVE_PLUGIN);
            FSelectedAudioDevice = ReadStringSetting(VAL_NAME_AUDIO_DEVICE);
            FIsPushToTalkEnabled = ReadIntSetting(VAL_NAME_PUSH_TO_TALK) == 1;
            FLightBrushMuted.Color = ReadColorSetting(VAL_NAME_LIGHT_MUTED, DefaultMutedColor);
            FLightBrushUnmuted.Color = ReadColorSetting(VAL_NAME_LIGHT_UNMUTED, DefaultUnmutedColor);
        }

        /// <summary>
        /// CreateSubKey opens the key with write access and creates it on first run, so the readers
        /// and SaveSettings never work with a null key.
        /// </summary>
        private static void InitAppKey()
        {
            if (rkApp == null)
            {
                rkApp = Registry.CurrentUser.CreateSubKey(KEY_NAME_APP);
            }
        }

        /// <summary>
        /// Writes every cached value, not just the one that changed. Each setter loads the cache
        /// first, so values not yet read are written back as stored, not as defaults.
        /// </summary>
        private static void SaveSettings()
        {
            if (SavingDisabled)
                return;

            InitAppKey();

            // Stored as a DWORD 1 or 0 because ReadIntSetting only accepts a boxed int when
            // reading it back.
            rkApp.SetValue(VAL_NAME_START_MINIMIZED, FStartMinimized == true ? 1 : 0);
            rkApp.SetValue(VAL_NAME_WEBHOOK_ID, FOutgoingWebhookCallerId);
            rkApp.SetValue(VAL_NAME_WEBHOOK_URL, FOutgoingWebhookUrl);
            rkApp.SetValue(VAL_NAME_LUXAFOR_ID, FLuxaforId);
            rkApp.SetValue(VAL_NAME_ZAPIER_ENABLED, (FIsZapierEnabled ? 1 : 0));
            rkApp.SetValue(VAL_NAME_CUSTOM_COLOR, FCustomColor.ToString());
            rkApp.SetValue(VAL_NAME_SELECTED_COLOR, FSelectedColor.ToString());
            // Written as invariant-culture text rather than as a number, so ReadDoubleSetting
            // parses it back the same way on any locale.
            rkApp.SetValue(VAL_NAME_BRIGHTNESS, FBrightness.ToString(CultureInfo.InvariantCulture));
            rkApp.SetValue(VAL_NAME_AUDIO_DEVICE, FSelectedAudioDevice);
            rkApp.SetValue(VAL_NAME_PUSH_TO_TALK, (FIsPushToTalkEnabled ? 1 : 0));
            rkApp.SetValue(VAL_NAME_LIGHT_MUTED, FLightBrushMuted.Color.ToString());
            rkApp.SetValue(VAL_NAME_LIGHT_UNMUTED, FLightBrushUnmuted.Color.ToString());

            if (FLastActivePlugin != null)
                rkApp.SetValue(VAL_NAME_LAST_ACTIVE_PLUGIN, FLastActivePlugin);

            // Hotkeys are written on every save, so any settings setter also persists the current
            // state of HotKeysList.
            SaveHotKeys();
        }

        /// <summary>
        /// Loads only while Loaded is false. Since this class never resets the flag, changes made
        /// to the app key outside the app after the first load are not seen.
        /// </summary>
        private static void CheckLoadSettings()
        {
            // Reload if our cached copy is not up to date
            
            if (!Loaded)
            {
                ReloadSettings();
            }
        }

        /// <summary>
        /// Each hotkey gets two values named after its action: an action that prints as X writes
        /// X.Enabled as 1 or 0 and X.Shortcut as text.
        /// </summary>
        private static void SaveHotKeys()
        {
            // CreateSubKey makes the hotkeys key if needed and opens it writable; the key is
            // closed after the loop.
            var key = Registry.CurrentUser.CreateSubKey(KEY_NAME_HOTKEYS);

            foreach (LuxHotKey hotkey in HotKeysList)
            {
                var item = hotkey.HotKeyAction.ToString() + ".";
                var val = 0;
                if (hotkey.Enabled)
                    val = 1;
                key.SetValue(item + "Enabled", val);
                key.SetValue(item + "Shortcut", hotkey.ShortcutText);
            }

            key.Close();
        }

        /// <summary>
        /// Works as the reverse of SaveHotKeys: a missing Enabled value means enabled and a missing
        /// Shortcut means an empty shortcut. Only entries already in HotKeysList are read, so
        /// stored values for any other action are ignored.
        /// </summary>
        private static void LoadHotKeys()
        {

            var key = Registry.CurrentUser.CreateSubKey(KEY_NAME_HOTKEYS);

            foreach (LuxHotKey hotkey in HotKeysList)
            {
                var item = hotkey.HotKeyAction.ToString() + ".";
                var obj = key.GetValue(item + "Enabled", 1);
                hotkey.Enabled = ((int)obj) == 1 ? true : false;

                obj = key.GetValue(item + "Shortcut", "");
                hotkey.ShortcutText = obj.ToString();
            }

            key.Close();

        }

        /// <summary>
        /// Rereads only the entry whose action text equals _id, and the other entries keep their
        /// in-memory state. An id that matches no entry changes nothing, although the hotkeys key
        /// is still created if it is absent.
        /// </summary>
        public static void LoadHotKey(string _id)
        {
            var key = Registry.CurrentUser.CreateSubKey(KEY_NAME_HOTKEYS);

            foreach (LuxHotKey hotkey in HotKeysList)
            {
                if (hotkey.HotKeyAction.ToString() == _id)
                {
                    var item = hotkey.HotKeyAction.ToString() + ".";
                    var obj = key.GetValue(item + "Enabled", 1);
                    hotkey.Enabled = ((int)obj) == 1 ? true : false;

                    obj = key.GetValue(item + "Shortcut", "");
                    hotkey.ShortcutText = obj.ToString();
                }
            }

            key.Close();

        }

        /// <summary>
        /// Copies the key's values into a new PluginSettings, keeping only string and integer
        /// values, so binary and multi-string values are dropped. The key is closed here, so the
        /// caller must not use it afterwards.
        /// </summary>
        private static PluginContracts.PluginSettings ReadPluginSettingsFromKey(RegistryKey key)
        {
            var settings = new PluginContracts.PluginSettings();

            foreach (string pname in key.GetValueNames())
            {
                var pval = key.GetValue(pname);
                if (pval is string || pval is int || pval is long || pval is ulong)
                {
                    settings.Add(pname, pval);
                }
            }

            key.Close();

            return settings;
        }

        /// <summary>
        /// Each plugin has its own subkey named after the plugin. CreateSubKey makes it if it is
        /// missing, so a plugin that has never been saved gets an empty settings set.
        /// </summary>
        public static PluginContracts.PluginSettings ReadPluginSettings(string PluginName)
        {
            var path = LuxSettings.KEY_NAME_PLUGINS + @"\" + PluginName;
            var key = Registry.CurrentUser.CreateSubKey(path);

            return LuxSettings.ReadPluginSettingsFromKey(key);
        }

        /// <summary>
        /// A null value deletes the stored entry, and the failure is ignored when the entry is
        /// already absent. Booleans are stored as a DWORD 1 or 0, so ReadPluginSettings returns
        /// them as int, not bool; values of other types are skipped. The key is closed when done.
        /// </summary>
        private static void SavePluginSettingsToKey(PluginContracts.PluginSettings settings, RegistryKey key)
        {
            foreach (var pair in settings)
            {
                if (pair.Value == null)
                {
                    // Delete the setting
                    try
                    {
                        key.DeleteValue(pair.Key);
                    }
                    catch { }
                    continue;
                }
                if (pair.Value is string || pair.Value is int || pair.Value is long || pair.Value is ulong)
                {
                    key.SetValue(pair.Key, pair.Value);
                }
                else if (pair.Value is bool)
                {
                    var val = 0;
                    // pair.Value is known to be a bool here, so the nullable cast only unboxes it.
                    if (pair.Value as bool? == true)
                        val = 1;
                    key.SetValue(pair.Key, val);
                }
            }

            key.Close();
        }

        /// <summary>
        /// Writes only the pairs present in settings; stored values that it does not name are left
        /// as they are.
        /// </summary>
        public static void WritePluginSettings(string PluginName, PluginContracts.PluginSettings settings)
        {
            var path = LuxSettings.KEY_NAME_PLUGINS + @"\" + PluginName;
            var key = Registry.CurrentUser.CreateSubKey(path);

            LuxSettings.SavePluginSettingsToKey(settings, key);
        }

        #region Properties

        /// <summary>
        /// Unlike the other properties, this reads and writes the Windows Run key directly rather
        /// than the app key. The getter caches its answer on first read, and the setter updates it.
        /// </summary>
        public static bool StartWithWindows
        {
            get
            {
                if (rkRun == null)
                {
                    // Opened writable so the setter can use the same handle; OpenSubKey returns
                    // null when the Run key is absent.
                    rkRun = Registry.CurrentUser.OpenSubKey(KEY_NAME_WINDOWS_STARTUP, true);
                }

                if (FRunWithWindows == null)
                {
                    // Only the presence of the value counts; its path is not compared with the
                    // running program.
                    if (rkRun == null || rkRun.GetValue(VAL_NAME_WINDOWS_STARTUP_APP) == null)
                    {
                        FRunWithWindows = false;
                    }
                    else
                    {
                        FRunWithWindows = true;
                    }
                }
                return FRunWithWindows == true;
            }
            set
            {
                if (rkRun == null)
                {
                    rkRun = Registry.CurrentUser.OpenSubKey(KEY_NAME_WINDOWS_STARTUP, true);
                }

                // With no Run key nothing is written and the cached answer is left as it was, so
                // the getter keeps reporting the earlier state.
                if (rkRun != null)
                {
                    if (value == true)
                    {
                        // Element 0 of the command-line args is the program path as it was
                        // started, and it is stored as the startup command.
                        string filename = Environment.GetCommandLineArgs()[0];
                        rkRun.SetValue(VAL_NAME_WINDOWS_STARTUP_APP, filename);
                    }
                    else
                    {
                        // DeleteValue with false does not throw when the value is already absent.
                        rkRun.DeleteValue(VAL_NAME_WINDOWS_STARTUP_APP, false);
                    }
                    FRunWithWindows = value;
                }
            }
        }

        /// <summary>
        /// This and the cached properties that follow share one pattern: the getter loads the cache
        /// on first use, and the setter loads it, changes one field, then rewrites every setting
        /// through SaveSettings.
        /// </summary>
        public static bool StartMinimized
        {
            get
            {
                CheckLoadSettings();
                return FStartMinimized == true;
            }
            set
            {
                CheckLoadSettings();
                FStartMinimized = value;
                SaveSettings();
            }
        }

        public static SolidColorBrush LightBrushMuted
        {
            get
            {
                LuxSettings.CheckLoadSettings();
                return FLightBrushMuted;
            }
            set
            {
                CheckLoadSettings();
                // Stores the caller's brush object itself, so later changes to that brush's Color
                // show up here but reach the registry only on the next SaveSettings.
                FLightBrushMuted = value;
                SaveSettings();
                // The mute pane is refreshed after the save, and only when an instance exists, so
                // it shows the stored value.
                if (PaneGeneralMute.Instance != null)
                    PaneGeneralMute.Instance.UpdateProperties();
            }
        }

        public static SolidColorBrush LightBrushUnmuted
        {
            get
            {
                LuxSettings.CheckLoadSettings();
                return FLightBrushUnmuted;
            }
            set
            {
                CheckLoadSettings();
                FLightBrushUnmuted = value;
                SaveSettings();
                if (PaneGeneralMute.Instance != null)
                    PaneGeneralMute.Instance.UpdateProperties();
            }
        }

        public static bool IsPushToTalkEnabled
        {
            get
            {
                LuxSettings.CheckLoadSettings();
                return FIsPushToTalkEnabled;
            }
            set
            {
                CheckLoadSettings();
                FIsPushToTalkEnabled = value;
                SaveSettings();
                if (PaneGeneralMute.Instance != null)
                    PaneGeneralMute.Instance.UpdateProperties();
            }
        }

        public static string SelectedAudioDevice
        {
            get
            {
                LuxSettings.CheckLoadSettings();
                return FSelectedAudioDevice;
            }
            set
            {
                CheckLoadSettings();
                FSelectedAudioDevice = value;
                SaveSettings();
                if (PaneGeneralMute.Instance != null)
                    PaneGeneralMute.Instance.UpdateProperties();
            }
        }

        public static string OutgoingWebhookCallerId
        {
            get
            {
                LuxSettings.CheckLoadSettings();
                return FOutgoingWebhookCallerId;
            }
            set
            {
                CheckLoadSettings();
                FOutgoingWebhookCallerId = value;
                SaveSettings();
            }
        }

        public static string OutgoingWebhookUrl
        {
            get
            {
                LuxSettings.CheckLoadSettings();
                return FOutgoingWebhookUrl;
            }
            set
            {
                CheckLoadSettings();
                FOutgoingWebhookUrl = value;
                SaveSettings();
            }
        }

        public static string LuxaforId
        {
            get
            {
                LuxSettings.CheckLoadSettings();
                return FLuxaforId;
            }
            set
            {
                CheckLoadSettings();
                FLuxaforId = value;
                SaveSettings();
            }
        }

        public static bool IsZapierEnabled
        {
            get
            {
                LuxSettings.CheckLoadSettings();
                return FIsZapierEnabled;
            }
            set
            {
                CheckLoadSettings();
                FIsZapierEnabled = value;
                SaveSettings();
                if (PaneGeneralMute.Instance != null)
                    PaneGeneralMute.Instance.UpdateProperties();
            }
        }

        public static Color CustomColor
        {
            get
            {
                LuxSettings.CheckLoadSettings();
                return FCustomColor;
            }
            set
            {
                CheckLoadSettings();
                FCustomColor = value;
                SaveSettings();
            }
        }

        public static Color SelectedColor
        {
            get
            {
                LuxSettings.CheckLoadSettings();
                return FSelectedColor;
            }
            set
            {
                CheckLoadSettings();
                FSelectedColor = value;
                SaveSettings();
            }
        }

        /// <summary>
        /// There is no range check: any double is cached and saved as given.
        /// </summary>
        public static double Brightness
        {
            get
            {
                LuxSettings.CheckLoadSettings();
                return FBrightness;
            }
            set
            {
                CheckLoadSettings();
                FBrightness = value;
                SaveSettings();
            }
        }

        public static string LastActivePlugin
        {
            get
            {
                LuxSettings.CheckLoadSettings();
                return FLastActivePlugin;
            }
            set
            {
                CheckLoadSettings();
                FLastActivePlugin = value;

                SaveSettings();
            }
        }

        #endregion
    }
}
