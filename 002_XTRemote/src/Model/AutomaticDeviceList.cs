/*
 * Keeps a self-updating list of devices found by network broadcast. A seeker broadcasts, and each
 * answer either adds a new DeviceModel or resets a known device's Age to 1. A dispatcher timer
 * rebroadcasts on every tick and lowers each device's Age, and removes and disposes a device once
 * its Age reaches zero. Snapshots taken under objLock let the timer and enumerators loop over the
 * devices without holding the lock while items are removed. Pause and Resume switch the timer off
 * and on, and Dispose unhooks the seeker, stops the timer and disposes every device.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using XTRemote;
using XTRemote.Core;

using XTRemote.Log;
using XTRemote.Server;
using System.Windows.Threading;
using System.Windows.Data;


namespace XTRemote.Model
{
    public sealed class AutomaticDeviceList : DeviceList, IDisposable, IEnumerable<Device>, IEnumerable
    {
        public override DeviceModel this[MAC index]
        {
            get
            {
                DeviceModel m;
                // An unknown MAC yields null here, while the setter throws KeyNotFoundException
                // for the same case.
                return !TryGetByMAC(index, out m) ? default : m;
            }

            set
            {
                if (TryGetByMAC(index, out DeviceModel m))
                {
                    Replace(m, value);
                }
                else throw new KeyNotFoundException();
            }
        }

        public TimeSpan Interval { get => interval;
            set
            {
                // Values above MaxAge are ignored without notification; with the default
                // two-minute MaxAge, setting three minutes changes nothing.
                if (interval != value && value.TotalSeconds <= maxAge.TotalSeconds)
                {
                    interval = value;

                    // After Dispose the timer field is null, so only the stored value and the
                    // notification change.
                    if (Thread.VolatileRead(ref isDisposed) == 0)
                    {
                        timer.Interval = interval;

                        lock (objLock)
                        {
                            foreach (DeviceModel d in InternalList)
                            {
                                // Devices restart their lifecycle with the new period in
                                // milliseconds, e.g. 30000 for 30 seconds.
                                d.StartLifecycle(timer.Dispatcher, (int)interval.TotalMilliseconds);
                            }
                        }
                    }

                    InvokePropertyChanged(nameof(AutomaticDeviceList.Interval));
                }
            }
        }

        public TimeSpan MaxAge { get => maxAge;
            set
            {
                // MaxAge may not drop below Interval, which keeps the per-tick decay in the timer
                // callback at most 1.
                if (maxAge != value && value.TotalSeconds >= interval.TotalSeconds)
                {
                    maxAge = value;

                    InvokePropertyChanged(nameof(AutomaticDeviceList.MaxAge));
                }
            }
        }

        public bool IsPaused => isPaused;

        public AutomaticDeviceList(Dispatcher dispatcher)
        {
            this.seeker = CalrinoSeeker.Create(dispatcher);

            this.seeker.NewDeviceResponse += OnNewDeviceResponse;
            // The first broadcast goes out at construction, so devices can appear before the timer
            // is ever enabled.
            this.seeker.SendBroadcast();

            // The timer starts disabled; Resume enables it, and isPaused is still false at that
            // point.
            this.timer = new DispatcherTimer(interval, DispatcherPriority.Background, TimerCallback, dispatcher) { IsEnabled = false };
        }

        public AutomaticDeviceList(Dispatcher dispatcher, TimeSpan searchInterval, bool startImmediately = false) : this(dispatcher)
        {
            this.interval = searchInterval;
            this.timer.Interval = this.interval;

            if (startImmediately)
            {
                this.Resume();
            }
        }

        private void OnNewDeviceResponse(object sender, CalrinoSeeker.DeviceListEventArgs e)
        {
            if (Thread.VolatileRead(ref isDisposed) == 0)
            {
                if (this.TryGetByMAC(e.Result.MAC, out DeviceModel device))
                {
                    // Any answer resets the device to full life. A changed firmware, or a device
                    // that had missed answers, triggers a refresh.
                    float age = device.Age;
                    device.Age = 1;

                    // With the defaults each tick removes 0.25, so a device answering every tick
                    // is seen at 0.75; two missed ticks leave it at 0.25, below 0.4.
                    if (device.DeviceFirmware != e.Result.Firmware || age < 0.4)
                    {
                        device.Update(false);
                    }
                    else if (device.DeviceType.HasSensorFirmware() && device.Status == Core.DeviceStatus.Busy)
                    {
                        // A Busy device with sensor firmware is refreshed on every answer until
                        // its status changes.
                        device.Update(false);
                    }
                }
                else
                {
                    device = new DeviceModel(e.Result);

                    this.Add(device);
                }
            }
        }

        private void TimerCallback(object sender, EventArgs e)
        {
            // The seeker is null after Dispose, and a tick already queued on the dispatcher must
            // then do nothing.
            if (this.seeker != null && Thread.VolatileRead(ref isDisposed) == 0)
            {
                this.seeker.SendBroadcast();

                DeviceModel[] items = null;

                lock (objLock)
                {
                    // The loop below removes items, so it walks a copy rather than the live list.
                    items = this.ToArray();
                }

                // The decay per tick is interval divided by maxAge: 30000 / 120000 gives 0.25, so
                // a silent device is removed after four ticks, about two minutes.
                float maxTickValue = 1f / (float)(this.maxAge.TotalMilliseconds / this.interval.TotalMilliseconds);

                foreach (var item in items)
                {
                    float age = item.Age - maxTickValue;

                    if (age <= 0f)
                    {
                        this.Remove(item);
                    }
                    else item.Age = age;
                }
            }
        }

        public void Pause()
        {
            if (Thread.VolatileRead(ref isDisposed) != 0) throw new ObjectDisposedException(nameof(AutomaticDeviceList));

            if (!isPaused)
            {
                isPaused = true;
                timer.IsEnabled = false;
            }
        }

        public void Resume()
        {
            if (Thread.VolatileRead(ref isDisposed) != 0) throw new ObjectDisposedException(nameof(AutomaticDeviceList));

            // The second condition lets the first Resume after construction enable the timer even
            // though isPaused is false.
            if (isPaused || !this.timer.IsEnabled)
            {
                this.isPaused = false;

                this.timer.IsEnabled = true;
                // Broadcasting now avoids waiting a full interval for the first answers.
                this.seeker.SendBroadcast();
            }
        }

        protected override bool Remove(DeviceModel item)
        {
            if (base.Remove(item))
            {
                // A device is disposed only if it was really in the list.
                item.Dispose();
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Hides the base enumerator and returns one over a copy, so callers can enumerate while
        /// devices are added or removed.
        /// </summary>
        public new IEnumerator<Device> GetEnumerator()
        {
            Device[] items = null;

            lock (this.objLock)
            {
                items = this.ToArray();
            }

            return ((IEnumerable<Device>)items).GetEnumerator();
        }

        public void Dispose()
        {
            // Only the first call swaps 0 to 1 and tears down; later calls do nothing.
            if (Interlocked.CompareExchange(ref isDisposed, 1, 0) == 0)
            {
                if (this.seeker != null)
                {
                    this.seeker.NewDeviceResponse -= OnNewDeviceResponse;
                    this.seeker.Dispose();
                    this.seeker = null;
                }

                if (this.timer != null)
                {
                    this.timer.Stop();
                    this.timer = null;
                }

                lock (objLock)
                {
                    // Collection synchronization for InternalList is switched off before the list
                    // is cleared.
                    BindingOperations.DisableCollectionSynchronization(this.InternalList);

                    foreach (DeviceModel d in this.InternalList)
                    {
                        d.Dispose();
                    }

                    this.InternalList.Clear();
                }
            }
        }

        private DispatcherTimer timer;
        volatile CalrinoSeeker seeker;

        volatile bool isPaused;
        private TimeSpan interval = TimeSpan.FromMilliseconds(30000);

        private TimeSpan maxAge = TimeSpan.FromMinutes(2); // must be greater than interval!

        private readonly object objLock = new object();

        /// <summary>
        /// An int rather than a bool, so Interlocked and VolatileRead can be used; 0 means live, 1
        /// disposed.
        /// </summary>
        int isDisposed;
    }
}
