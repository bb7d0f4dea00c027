/*
 * Tracks the active playback endpoints, remembers each one's mute state from when it was first
 * seen, and mutes, unmutes or restores them on request. Endpoint state changes are handled on the
 * dispatcher captured at construction, which adds devices to DeviceList or removes them; removal
 * restores the remembered state first. Each device's volume notifications go through a worker that
 * keeps only the newest pending one. A handled notification raises WatchedChanged when it comes
 * from the watched device and its mute state differs from the one set with SetWatchedDeviceState.
 * Unload restores every device and stops further events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace MuteApp.utils
{

    /// <summary>
    /// Carries the mute state reported by the notification that raised WatchedChanged.
    /// </summary>
    public class WatchedAudioEventArguments : EventArgs
    {
        private bool _muteState;
        public bool MuteState => _muteState;

        public WatchedAudioEventArguments(bool muteState)
        {
            _muteState = muteState;
        }
    }

    /// <summary>
    /// The constructor registers for endpoint callbacks before listing the active devices.
    /// </summary>
    public class AudioDeviceManager : IMMNotificationClient
    {
        private static AudioDeviceManager _instance;
        private readonly MMDeviceEnumerator _deviceEnumerator = new MMDeviceEnumerator();

        public readonly ObservableCollection<MMDevice> DeviceList = new ObservableCollection<MMDevice>();
        /// <summary>
        /// Belongs to the thread that first reads Instance; OnDeviceStateChanged runs its work
        /// there.
        /// </summary>
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Mute state per device ID as it was when the device was prepared; the revert methods
        /// restore these values.
        /// </summary>
        private readonly Dictionary<string, bool> _defaultStateDictionary = new Dictionary<string, bool>();

        /// <summary>
        /// Mute state last set by the caller. Notifications that report this same state are
        /// dropped.
        /// </summary>
        private bool _watchedDeviceState;
        /// <summary>
        /// An empty value or "All devices" lets notifications from every device through.
        /// </summary>
        private string _watchedDeviceId = "";

        public static AudioDeviceManager Instance => _instance ?? (_instance = new AudioDeviceManager());

        public event EventHandler<WatchedAudioEventArguments> WatchedChanged;
        private bool _unloading;
        /// <summary>
        /// True while a worker task is handling notifications; read and set under _queueLock.
        /// </summary>
        private bool _processingEvent;
        /// <summary>
        /// Holds only the newest notification that arrived while a worker was busy.
        /// </summary>
        private Tuple<MMDevice, AudioVolumeNotificationData> _volumeNotificationQueue;
        private readonly object _queueLock = new object();

        private AudioDeviceManager()
        {
            _deviceEnumerator.RegisterEndpointNotificationCallback(this);
            InitializeDevices();
        }

        private void InitializeDevices()
        {
            foreach (var device in _deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList())
            {
                PrepareDevice(device);
            }
        }

        /// <summary>
        /// Add throws if the ID is already present. Callers only prepare devices missing from
        /// DeviceList, and RemoveDevice drops the entry. The handler captures this device instance.
        /// </summary>
        private void PrepareDevice(MMDevice device)
        {
            _defaultStateDictionary.Add(device.ID, device.AudioEndpointVolume.Mute);
            DeviceList.Add(device);
            device.AudioEndpointVolume.OnVolumeNotification += data =>
            {
                // While one notification is being handled, later ones overwrite a single slot and
                // only the newest is kept, so the bursts of notifications that come with a mute
                // toggle collapse into one. The flag is checked and set under _queueLock.
                lock (_queueLock)
                {
                    if (_processingEvent)
                    {
                        _volumeNotificationQueue = new Tuple<MMDevice, AudioVolumeNotificationData>(device, data);
                        return;
                    }

                    _processingEvent = true;
                }

                // The first notification is handled at once. After a 20 ms wait, each notification
                // found in the slot is handled after another 20 ms wait.
                var task = Task.Run(async () =>
                {
                    OnVolumeNotification(device, data);

                    await Task.Delay(20);
                    do
                    {
                        while (_volumeNotificationQueue != null)
                        {
                            // Takes the stored notification and empties the slot in one step;
                            // anything stored after this is handled on the next pass.
                            var tempQueue = Interlocked.Exchange(ref _volumeNotificationQueue, null);

                            await Task.Delay(20);

                            OnVolumeNotification(tempQueue.Item1, tempQueue.Item2);
                        }

                        // Cleared only while the slot is empty, so a notification stored after the
                        // last check above is handled by this loop rather than lost.
                        lock (_queueLock)
                            _processingEvent = _volumeNotificationQueue != null;
                    } while (_processingEvent);
                });

                task.ConfigureAwait(false);
            };
        }

        /// <summary>
        /// The revert reads the dictionary entry, so it must run before the entry is removed.
        /// </summary>
        private void RemoveDevice(MMDevice device)
        {
            DeviceList.Remove(device);
            if (_defaultStateDictionary.ContainsKey(device.ID))
            {
                RevertDevice(device);
                _defaultStateDictionary.Remove(device.ID);
            }
            // Disposing releases the device's native volume callback, so reconnecting the device
            // does not add another one.
            device.Dispose();
        }

        public void SetWatchedDevice(string deviceId)
        {
            _watchedDeviceId = deviceId;
        }

        public void SetWatchedDeviceState(bool muteState)
        {
            _watchedDeviceState = muteState;
        }

        /// <summary>
        /// Any failure, including a device ID with no recorded state, is swallowed, and the device
        /// is left as it was.
        /// </summary>
        private void RevertDevice(MMDevice device)
        {
            try
            {
                device.AudioEndpointVolume.Mute = _defaultStateDictionary[device.ID];
            }
            catch
            {
            }
        }

        public void RevertDevice(string deviceId)
        {
            var device = DeviceList.FirstOrDefault(d => d.ID == deviceId);

            if (device != null)
            {
                RevertDevice(device);
            }
        }

        public void RevertAll()
        {
            foreach (var device in DeviceList)
            {
                RevertDevice(device.ID);
            }
        }

        /// <summary>
        /// Restores every listed device except the given one, which keeps its current state.
        /// </summary>
        public void RevertAllExcept(string deviceId)
        {
            foreach (var device in DeviceList)
            {
                if (device.ID != deviceId)
                    RevertDevice(device.ID);
            }
        }

        /// <summary>
        /// Returns true whenever the assignment does not throw, even if the device was already
        /// muted.
        /// </summary>
        private bool MuteDevice(MMDevice device)
        {
            try
            {
                device.AudioEndpointVolume.Mute = true;
                return true;
            }
            catch
            {
            }

            return false;
        }

        public bool MuteDevice(string deviceId)
        {
            var device = DeviceList.FirstOrDefault(d => d.ID == deviceId);

            if (device != null)
            {
                return MuteDevice(device);
            }

            return false;
        }

        private bool UnmuteDevice(MMDevice device)
        {
            try
            {
                device.AudioEndpointVolume.Mute = false;
                return true;
            }
            catch
            {
            }

            return false;
        }

        public bool UnmuteDevice(string deviceId)
        {
            var device = DeviceList.FirstOrDefault(d => d.ID == deviceId);

            if (device != null)
            {
                return UnmuteDevice(device);
            }

            return false;
        }

        /// <summary>
        /// True if at least one device accepted the change. An empty list gives false.
        /// </summary>
        public bool MuteAll()
        {
            var changed = false;

            foreach (var device in DeviceList)
            {
                if (MuteDevice(device))
                    changed = true;
            }

            return changed;
        }

        public bool UnmuteAll()
        {
            var changed = false;

            foreach (var device in DeviceList)
            {
                if (UnmuteDevice(device))
                    changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Runs on a pool thread and blocks while the application dispatcher reads
        /// _watchedDeviceId. WatchedChanged is raised on this pool thread.
        /// </summary>
        private void OnVolumeNotification(MMDevice device, AudioVolumeNotificationData data)
        {
            if (_unloading || ! DeviceList.Contains(device)) return;

            var changed = true;

            Application.Current.Dispatcher.Invoke(() =>
            {
                // With "dev1" watched, a notification from "dev2" is dropped; with "All devices"
                // watched, it passes.
                if (_watchedDeviceId != "All devices" && _watchedDeviceId != "" && _watchedDeviceId != device.ID)
                {
                    changed = false;
                }
            });

            if (!changed) return;
            // With the watched state false, a device that mutes reports Muted true, which raises
            // the event with true.
            if (data.Muted == _watchedDeviceState) return;

            WatchedChanged?.Invoke(this, new WatchedAudioEventArguments(data.Muted));
        }

        /// <summary>
        /// Sets the flag first, so notifications that arrive afterwards, including any caused by
        /// the revert, raise no event.
        /// </summary>
        public void Unload()
        {
            _unloading = true;
            RevertAll();
        }

#region Token: IMMNotificationClient
        /// <summary>
        /// Invoke blocks the callback thread until the dispatcher has finished. Becoming active
        /// adds an unlisted device, and any other new state removes the listed instance, the one
        /// holding the callback and the dictionary entry.
        /// </summary>
        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            _dispatcher.Invoke(() =>
            {
                var device = _deviceEnumerator.GetDevice(deviceId);

                if (device.DataFlow != DataFlow.Render) return; // Ignore Microphones.

                var activeDevice = DeviceList.FirstOrDefault(d => d.ID == deviceId);

                if (newState == DeviceState.Active)
                {
                    if (activeDevice == null)
                        PrepareDevice(device);
                }
                else
                {
                    if (activeDevice != null)
                    {
                        RemoveDevice(activeDevice);
                    }
                }
            });
        }

        /// <summary>
        /// Arrival and removal are acted on through OnDeviceStateChanged, so these callbacks are
        /// left empty.
        /// </summary>
        public void OnDeviceAdded(string deviceId)
        {
        }

        public void OnDeviceRemoved(string deviceId)
        {
        }

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
        }

        public void OnPropertyValueChanged(string deviceId, PropertyKey key)
        {
        }
#endregion
  }
}
