/*
 * Holds the light-side objects of the app: a bindable list of global hot keys, a queue that plays
 * light notifications one at a time, the fixed pattern catalog, power-event handling and a
 * single-instance named pipe. Each LuxHotKey keeps a reference to the HotKey it registered and
 * re-registers whenever its shortcut text or Enabled flag changes. The notification queue plays an
 * item, then waits for LuxControl's PatternEnded event or a 10 second timer before playing the
 * next. A second launch calls SendToPipe, and the Pipeserver thread started by ListenToPipe in the
 * first instance answers any message by showing and activating the main window.
 */
using CrashReporterDotNET;
using MuteApp.lux;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Windows;
using System.Windows.Input;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using DataObject = System.Windows.DataObject;

namespace MuteApp
{
    #region ### Lux Objects ###

    /// <summary>
    /// Starts with one built-in entry that shows and activates the main window; callers add more
    /// through AddCustomAction.
    /// </summary>
    public class LuxHotKeys: ObservableCollection<LuxHotKey>
    {
       public LuxHotKeys()
        {
            // Enabled is set before Action, and no Shortcut exists yet, so nothing registers here;
            // registration happens once ShortcutText is given a gesture.
            Add(new LuxHotKey() { Title = "Open Luxafor Mute Button", HotKeyAction = LuxHotKeyAction.OpenLuxafor.ToString(), Enabled = true, Action = OnShowForm });
        }

        public void AddCustomAction(string _title, string _id, EventHandler callback)
        {
            // The wrapped action ignores the HotKey it receives and calls callback with a null
            // sender and event args that carry this title, id and the callback itself.
            Add(new LuxHotKey() { Title = _title, HotKeyAction = _id, Enabled = true, Action = (hotKey) => callback(null, new MuteApp.PluginContracts.RegisterShortcutEventArgs(_title, _id, callback)) });
            // Called after Add, so the new entry is already in the collection when
            // LuxSettings.LoadHotKey runs for this id.
            LuxSettings.LoadHotKey(_id);
        }

        /// <summary>
        /// Action of the built-in entry; its HotKey argument is unused.
        /// </summary>
        private void OnShowForm(HotKey hotKey)
        {
            MuteApp.App.mainForm.Show();
            MuteApp.App.mainForm.Activate();
        }
    }
  
    /// <summary>
    /// Binds one shortcut to an action; the hotKey field is non-null only between a successful
    /// RegisterHotkeyAction and the next UnregisterHotkeyAction.
    /// </summary>
    public class LuxHotKey : INotifyPropertyChanged
    {
        HotKey hotKey;

        public string HotKeyAction { get; set; }
        public string Title { get; set; }
        private bool _enabled;
        /// <summary>
        /// Every set acts at once: true tries to register, which needs both Action and Shortcut,
        /// and false unregisters. No PropertyChanged is raised.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set {
                _enabled = value;
                if (_enabled) { RegisterHotkeyAction(); }
                else { UnregisterHotkeyAction(); }
            }
        }
        public KeyGesture Shortcut {get;set;}
        public Action<HotKey> Action { get; set; }

        public string ShortcutText
        {
            // Returns "None" with no gesture, the gesture's own DisplayString if it has one, else
            // the invariant converter text, such as "Ctrl+M" for Control plus M.
            get
            {
                if (Shortcut == null)
                {
                    return HOTKEY_TEXT_NONE;
                }
                else
                {
                    if (Shortcut.DisplayString != "")
                    {
                        return Shortcut.DisplayString;
                    }
                    else
                    {
                        KeyGestureConverter conv = new KeyGestureConverter();
                        return conv.ConvertToInvariantString(Shortcut);
                    }
                }
            }
            // Any earlier hot key is removed before the new one is set. The placeholder texts and
            // "" clear the shortcut and leave nothing registered.
            set
            {
                if (value == HOTKEY_TEXT_TYPE || value == HOTKEY_TEXT_NONE || value == "")
                {
                    UnregisterHotkeyAction();
                    Shortcut = null;
                    return;
                }

                KeyGestureConverter conv = new KeyGestureConverter();
                // ConvertFromInvariantString throws on text it cannot parse. That happens before the
                // old key is unregistered, so the old shortcut stays set and working.
                KeyGesture key = conv.ConvertFromInvariantString(value) as KeyGesture;
                UnregisterHotkeyAction();
                Shortcut = key;

                // Registers only if Enabled and Action are also set; otherwise the gesture is kept
                // and registers later, when Enabled becomes true.
                RegisterHotkeyAction();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name when none is passed; ResetShortcut
        /// passes the name explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The ShortcutText setter treats both texts as no shortcut; the getter returns
        /// HOTKEY_TEXT_NONE when Shortcut is null.
        /// </summary>
        public const string HOTKEY_TEXT_NONE = "None";
        public const string HOTKEY_TEXT_TYPE = "Type Shortcut";

        #region ### Reset Shortcut ###
        private ICommand _resetShortcutCommand;
        /// <summary>
        /// Created on first read and cached, so bindings always get the same command instance.
        /// </summary>
        public ICommand ResetShortcutCommand
        {
            get
            {
                if (_resetShortcutCommand == null)
                {
                    _resetShortcutCommand = new RelayCommand(param => this.ResetShortcut());
                }

                return _resetShortcutCommand;
            }
        }

        /// <summary>
        /// Clears the gesture through ShortcutText, which also unregisters the HotKey.
        /// </summary>
        private void ResetShortcut()
        {
            this.ShortcutText = HOTKEY_TEXT_NONE;
            // The ShortcutText setter raises no change event itself, so this tells bindings to
            // reread the text, now "None".
            this.NotifyPropertyChanged("ShortcutText");
        }
        #endregion

        #region ### Hotkeys ###
        /// <summary>
        /// All three conditions must hold; a missing Action, a disabled entry or a null Shortcut
        /// leaves hotKey unchanged.
        /// </summary>
        private void RegisterHotkeyAction()
        {
            if (Action != null && Enabled && Shortcut != null)
            {
                this.hotKey = new HotKey(Shortcut, this.Action, true);
            }
        }

        /// <summary>
        /// Does nothing when no HotKey is held; the field is cleared after unregistering, so a
        /// second call is a no-op.
        /// </summary>
        private void UnregisterHotkeyAction()
        {
            if (this.hotKey != null)
            {
                this.hotKey.Unregister();
                this.hotKey = null;
            }
        }
        #endregion
    }
    #endregion

    /// <summary>
    /// Plays queued light patterns one at a time. NotificationInProgress is static, so every queue
    /// instance shares it, and while it is true new items wait. Each play arms the timer for 10 s
    /// as a fallback; PatternEnded cuts that to 0.2 s, and the tick clears the flag and starts the
    /// next item.
    /// </summary>
    public class LuxNotificationQueue : System.Collections.Generic.Queue<LuxNotificationQueueItem>
    {
       private static bool NotificationInProgress = false;
        System.Windows.Threading.DispatcherTimer dispatcherTimer;

        public LuxNotificationQueue()
        {
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer();
            dispatcherTimer.Interval = new TimeSpan(0, 0, 10); //10 sec
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            LuxControl.Instance.PatternEnded += OnPatternEnded;
            
        }

        /// <summary>
        /// PatternEnded shortens the wait instead of starting the next item itself, so the next
        /// item begins 0.2 s after a pattern finishes.
        /// </summary>
        private void OnPatternEnded()
        {
            // Skipped when no Application exists; otherwise Invoke runs the change on the
            // application's dispatcher and blocks the caller until it finishes.
            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Acts only while a notification is playing; switching IsEnabled off and on
                    // restarts the countdown with the new 0.2 s interval.
                    if (NotificationInProgress && dispatcherTimer != null)
                    {
                        this.dispatcherTimer.IsEnabled = false;
                        this.dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 200); //0.2 sec
                        this.dispatcherTimer.IsEnabled = true;
                    }
                });
            }
        }

        /// <summary>
        /// Fires 10 s after a play started, or 0.2 s after PatternEnded. The timer is stopped first
        /// so it does not tick again while idle; PlayNotification re-arms it when items remain.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {

            NotificationInProgress = false;
            this.dispatcherTimer.IsEnabled = false;


            if (this.Count > 0)
            {
                PlayNotification();
            }
        }

        public void AddNotification(LuxPattern pattern, byte times)
        {
            // With 20 items already queued, the new one is dropped without notice, but
            // PlayNotification still runs.
            if (this.Count < 20) // Do not allow more than 20 notifications in a queue (to not freeze Luxafor device)
            {
                this.Enqueue(
                    new LuxNotificationQueueItem() { Pattern = pattern, Times = times }
                );
            }
            PlayNotification();
        }

        /// <summary>
        /// Dequeue throws on an empty queue, but every caller ensures at least one item:
        /// AddNotification has just enqueued or found 20 items, and the tick checks Count first.
        /// </summary>
        private void PlayNotification()
        {
            if (!NotificationInProgress)
            {
                NotificationInProgress = true;
                LuxNotificationQueueItem item = Dequeue();
                // The returned task is not awaited, since ConfigureAwait(false) does not wait, so
                // playback continues while the timer counts the slot.
                LuxLight.PlayPattern(item.Pattern, item.Times).ConfigureAwait(false);
                this.dispatcherTimer.Interval = new TimeSpan(0, 0, 10);
                this.dispatcherTimer.IsEnabled = true;
            }
        }
    }

    public class LuxNotificationQueueItem
    {
        public LuxPattern Pattern { get; set; }
        public byte Times { get; set; }
    }

    /// <summary>
    /// Fixed pattern catalog in display order; IDs do not follow list order (5 comes first), so
    /// lookups go through GetPatternById.
    /// </summary>
    public class LuxPatterns : System.Collections.Generic.List<LuxPattern>
    { 
        public LuxPatterns(): base()
        {
            this.Add(new LuxPattern() { ID=5, Title="Police", PlayTimes=4 });
            this.Add(new LuxPattern() { ID = 1, Title = "Traffic lights", PlayTimes = 1 });
            this.Add(new LuxPattern() { ID = 2, Title = "Random 1", PlayTimes = 1 });
            this.Add(new LuxPattern() { ID = 3, Title = "Random 2", PlayTimes = 1 });
            this.Add(new LuxPattern() { ID = 4, Title = "Random 3", PlayTimes = 1 });
            this.Add(new LuxPattern() { ID = 6, Title = "Random 4", PlayTimes = 1 });
            this.Add(new LuxPattern() { ID = 7, Title = "Random 5", PlayTimes = 1 });
            this.Add(new LuxPattern() { ID = 8, Title = "Rainbow", PlayTimes = 1 });
            this.Add(new LuxPattern() { ID = 101, Title = "Red flashes", PlayTimes = 3 });
            this.Add(new LuxPattern() { ID = 102, Title = "Green flashes", PlayTimes = 3 });
            this.Add(new LuxPattern() { ID = 103, Title = "Blue flashes", PlayTimes = 3 });
            this.Add(new LuxPattern() { ID = 104, Title = "White flashes", PlayTimes = 3 });
            this.Add(new LuxPattern() { ID = 105, Title = "Yellow flashes", PlayTimes = 3 });
            this.Add(new LuxPattern() { ID = 106, Title = "Magenta flashes", PlayTimes = 3 });
            this.Add(new LuxPattern() { ID = 107, Title = "Cyan flashes", PlayTimes = 3 });
            this.Add(new LuxPattern() { ID = 201, Title = "Sea", PlayTimes = 5 });
            this.Add(new LuxPattern() { ID = 202, Title = "White wave", PlayTimes = 5 });
            this.Add(new LuxPattern() { ID = 203, Title = "Synthetic", PlayTimes = 5 });
        }

        /// <summary>
        /// Linear search by ID; returns the first match, or null for an ID not in the list, such as
        /// 9.
        /// </summary>
        public LuxPattern GetPatternById(int id)
        {
            foreach (LuxPattern pattern in this)
            {
                if (pattern.ID == id)
                    return pattern;
            }
            return null;
        }
    }

    public class LuxPattern
    {
        #region ### Play Pattern ###
        private ICommand _playCommand;
        public ICommand PlayCommand
        {
            get
            {
                if (_playCommand == null)
                {
                    _playCommand = new RelayCommand(param => this.Play());
                }

                return _playCommand;
            }
        }

        /// <summary>
        /// Passes 0 as times, whereas queued items pass their own count; the task is not awaited,
        /// so the command returns at once.
        /// </summary>
        private void Play()
        {
            LuxLight.PlayPattern(this, 0).ConfigureAwait(false); //leave it in infinite loop
        }
        #endregion

        public int ID { get; set; }
        public string Title { get; set; }
        public int PlayTimes { get; set;  }
    }
    /// <summary>
    /// Turns the light off temporarily on suspend and sends it to the device again on resume; other
    /// power modes are ignored.
    /// </summary>
    internal class LuxPowerManager
    {

        private static void OnPowerChange(object s, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case Microsoft.Win32.PowerModes.Resume:
                    LuxLight.LightToDevice();
                    break;
                case Microsoft.Win32.PowerModes.Suspend:
                    LuxLight.SwitchOffTemporary();
                    break;
            }
        } // OnPowerChange

        /// <summary>
        /// The static constructor runs once, before the type is first used; PowerModeChanged is a
        /// static event, so the subscription lasts for the whole process.
        /// </summary>
        static LuxPowerManager()
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerChange;
        }
    }
    /// <summary>
    /// Both sides use the fixed PipeName, so a later launch reaches the listener of the instance
    /// already running on the local machine.
    /// </summary>
    internal class LuxSingleInstance
    {
        static readonly string PipeName = "{BE090BE8-FED7-4F83-ABFD-114C99219895}";
        public static void ListenToPipe(MuteApp.forms.MainWindow mainForm)
        {

            // These static fields must be set before the thread starts, because createPipeServer
            // reads them to open the pipe and to show the window.
            Pipeserver.pipeName = PipeName;
            Pipeserver.dispatcher = mainForm.Dispatcher;

            var pipeThread = new System.Threading.Thread(Pipeserver.createPipeServer);
            pipeThread.SetApartmentState(System.Threading.ApartmentState.STA);
            // Runs in the background, so this blocking listener does not keep the process alive at
            // exit.
            pipeThread.IsBackground = true;
            pipeThread.Start();
        }

        public static void SendToPipe()
        {
            // Write-only client to the pipe on the local machine (".").
            using (var pipeClient = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.Out, System.IO.Pipes.PipeOptions.Asynchronous))
            {
                try
                {
                    // Waits up to 2000 ms for the listener; on a timeout or any other error, the
                    // catch below swallows it and the call just returns.
                    pipeClient.Connect(2000);

                    using (var sw = new StreamWriter(pipeClient))
                    {
                        // The server ignores the text; any non-empty message makes it show the
                        // window.
                        sw.WriteLine("show");
                    }
                }
                catch
                {
                    //Error connecting to named pipe
                }
            }
        }
    }
    /// <summary>
    /// Blocking pipe listener run on its own thread; pipeName and dispatcher must be set first,
    /// which ListenToPipe does.
    /// </summary>
    public class Pipeserver
    {

        public static string pipeName;
        public static System.Windows.Threading.Dispatcher dispatcher;

        private static System.IO.Pipes.NamedPipeServerStream pipeServer = null;
        private static readonly int BufferSize = 256;

        public static void createPipeServer()
        {
            var decoder = System.Text.Encoding.Default.GetDecoder();
            Byte[] bytes = new Byte[BufferSize];
            char[] chars = new char[BufferSize];

            var numBytes = 0;
            var msg = new System.Text.StringBuilder();

            try
            {
                // Allows one server instance, in message mode, so IsMessageComplete marks where
                // each client message ends.
                pipeServer = new System.IO.Pipes.NamedPipeServerStream(
                    pipeName,
                    System.IO.Pipes.PipeDirection.In,
                    1,
                    System.IO.Pipes.PipeTransmissionMode.Message,
                    System.IO.Pipes.PipeOptions.Asynchronous);

                while (true)
                {
                    // Wait for a client to connect
                    pipeServer.WaitForConnection();
                    

                    // Reads messages until the client closes the pipe: Read then returns 0, which
                    // ends both loops.
                    do
                    {
                        msg.Length = 0;
                        // A message longer than 256 bytes arrives over several reads; the inner
                        // loop joins them until IsMessageComplete.
                        do
                        {
                            numBytes = pipeServer.Read(bytes, 0, BufferSize);
                            if (numBytes > 0)
                            {
                                int charLen = decoder.GetCharCount(bytes, 0, numBytes);
                                decoder.GetChars(bytes, 0, numBytes, chars, 0);
                                msg.Append(chars, 0, charLen);
                            }
                        }
                        while (numBytes > 0 && !pipeServer.IsMessageComplete);

                        // Clears any partial character held by the decoder so it does not carry
                        // into the next message.
                        decoder.Reset();

                        // Any message with bytes shows the window; its contents are not checked.
                        if (numBytes > 0)
                        {
                            //Received msg from other instance

                            dispatcher.Invoke(
                                System.Windows.Threading.DispatcherPriority.Normal,
                                new Action(() =>
                                {
                                    MuteApp.App.mainForm.Show();
                                    MuteApp.App.mainForm.Activate(); // Show main window
                                }));
                        }
                    } while (numBytes != 0);

                    // Frees the single server instance so WaitForConnection can accept the next
                    // launch.
                    pipeServer.Disconnect();
                }
            }
            catch { /*something went wrong*/ }
        }
    }
}
