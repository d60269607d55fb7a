/*
 * Tracks the set of ready drive roots. Each time a device change is reported, it compares a fresh
 * drive list with that set and publishes one event per drive that disappeared or appeared. The
 * initial snapshot and every comparison run asynchronously through delegate BeginInvoke, so Send
 * is raised on a thread-pool thread rather than on the caller's thread.
 */
using Alphaleonis.Win32.Filesystem;
using NorveTor.Indexing;
using BackItUp.NLogger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorveTor.Event
{
    public class DeviceChangedEventArgs : EventArgs
    {
        public string Name { get; protected set; }
        public bool Removed { get; protected set; }
        public DeviceChangedEventArgs(string name, bool removed)
        {
            Name = name;
            Removed = removed;
        }
    }
    public class DeviceChangedInfo
    {
        public bool IsRemoved
        {
            get; private set;
        }

        public string DriveName
        {
            get; private set;
        }

        public DeviceChangedInfo(bool isRemoved, string driveName)
        {
            IsRemoved = isRemoved;
            DriveName = driveName;
        }
    }

    public class DeviceChangedEvent : Event
    {
        private static DeviceChangedEvent _instance = null;
        public static DeviceChangedEvent SharedInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DeviceChangedEvent();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Holds the root names of ready drives from the last snapshot; it is locked during
        /// comparison.
        /// </summary>
        private HashSet<string> _devices = new HashSet<string>();
        private DeviceChangedEvent()
        {
            // Seeds the set in the background so the first reported change has a baseline; a
            // comparison that runs before seeding finishes sees an empty set and counts every
            // ready drive as inserted.
            Action action = () =>
            {
                List<string> drives = DriveInfo.GetDrives().Where(o => o.IsReady).Select(o => o.Name).ToList();
                _devices.UnionWith(drives);
            };
            action.BeginInvoke(ar =>
            {
                action.EndInvoke(ar);
            }, action);
        }

        /// <summary>
        /// The info argument is only logged; the actual changes come from rescanning all drives.
        /// </summary>
        public void OnDeviceChanged(DeviceChangedInfo info)
        {
            LogHelper.DefaultLogger.DebugFormat("OnDeviceChanged, IsRemoved={0}, FirstDrive={1}", info.IsRemoved, info.DriveName);
            Action action = () =>
            {
                List<string> devices = DriveInfo.GetDrives().Where(o => o.IsReady).Select(o => o.Name).ToList();

                List<string> removedDevices = null;
                List<string> insertedDevices = null;
                lock (_devices)
                {
                    // Example: a stored set of {C:\, D:\} and a new list of {C:\, E:\} give D:\ as
                    // removed and E:\ as inserted, and the set is then replaced by the new list.
                    removedDevices = _devices.Except(devices).ToList();
                    insertedDevices = devices.Except(_devices).ToList();
                    _devices.Clear();
                    _devices.UnionWith(devices);
                }

                // Removals are sent before insertions, and both are sent outside the lock.
                foreach (string device in removedDevices)
                {
                    DeviceChangedEventArgs e = new DeviceChangedEventArgs(device, true);
                    Send(e);
                }

                foreach (string device in insertedDevices)
                {
                    DeviceChangedEventArgs e = new DeviceChangedEventArgs(device, false);
                    Send(e);
                }
            };
            action.BeginInvoke(ar =>
            {
                action.EndInvoke(ar);
            }, action);
        }
    }
}
