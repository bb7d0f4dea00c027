/*
 * Keeps the lux device connection current by having a DispatcherTimer call
 * LuxControl.Instance.Scan on each tick, and by scanning at once on the dispatcher when a device
 * disconnects. When a pattern ends, the light is pushed to the device, then pushed again a second
 * later unless a new pattern is playing.
 */
using MuteApp.lux;
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MuteApp
{
    class LuxDeviceMonitor
    {
        Dispatcher dispatcher;
        DispatcherTimer dispatcherTimer;

        public Dispatcher Dispatcher { get => dispatcher; set { dispatcher = value; } }
        public TimeSpan ScanInterval { get => dispatcherTimer.Interval; set { dispatcherTimer.Interval = value; } }

        public LuxDeviceMonitor(Dispatcher dispatcher)
        {
            Dispatcher = dispatcher;

            MuteApp.lux.LuxControl.Instance.PatternEnded += PatternEnded;
            MuteApp.lux.LuxControl.Instance.DeviceDisconnected += DeviceDisconnected;

            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            // Starts at 2 seconds, the same value SetScanIntervalFrequent restores.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 2);
            dispatcherTimer.Start();
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            LuxControl.Instance.Scan();
        }

        private void DeviceDisconnected()
        {
            // Invoke runs the scan on the dispatcher's thread and blocks the caller until it
            // finishes.
            Dispatcher.Invoke(delegate
            {
                LuxControl.Instance.Scan();
            });
        }

        private void PatternEnded()
        {
            Dispatcher.Invoke(delegate
            {
                LuxLight.LightToDevice();

                // do it again in 1s
                Task.Delay(1000).ContinueWith(t =>
                {
                    // Skipped if a new pattern is playing by the time the delay ends.
                    if (!LuxControl.Instance.IsPlayingPattern)
                    {
                        LuxLight.LightToDevice();
                    }
                });
            });
        }

        public void SetScanIntervalFrequent()
        {
            // Only shortens, so an interval already at or below 2 seconds is left as is.
            if (ScanInterval.TotalSeconds > 2) ScanInterval = new TimeSpan(0, 0, 2);
        }

        public void SetScanIntervalInfrequent()
        {
            // Only lengthens, so an interval of 60 seconds or more is kept.
            if (ScanInterval.TotalSeconds < 60) ScanInterval = new TimeSpan(0, 0, 60);
        }
    }
}
