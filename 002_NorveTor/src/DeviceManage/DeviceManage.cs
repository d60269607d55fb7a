/*
 * Lists the ready volumes and adds, from the mount table, each one's mounted source and a serial
 * number. The serial is the file-system UUID when the source is a block device. LogicalDiskHelper
 * builds the list fresh on every call. The singleton DeviceController keeps the last list keyed by
 * DeviceID and rebuilds it on a 2-second timer. Each poll compares the old and new lists by key,
 * swaps in the new one, then raises Removed and Added events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceManage.Helper;
using DeviceManage.IntegratedModel;

namespace DeviceManage.IntegratedModel
{
    /// <summary>
    /// Insertion and Removal are aliases holding the same values as Added and Removed, so either
    /// name compares equal to its partner.
    /// </summary>
    public enum DeviceEventType
    {
        Added,
        Removed,
        Insertion = Added,
        Removal = Removed
    }

    public class LogicalDiskDevice
    {
        public string DeviceID { get; set; }
        public string Description { get; set; }
        public DriveType DriveType { get; set; }
        public string ProviderName { get; set; }
        public string VolumeName { get; set; }
        public string VolumeSerialNumber { get; set; }

        public override string ToString()
        {
            return string.Format("{0} ({1}, {2}, serial {3})", DeviceID, VolumeName, DriveType, VolumeSerialNumber);
        }
    }
}

namespace DeviceManage.Helper
{
    public class LogicalDiskEventArgs : EventArgs
    {
        public DeviceEventType Type { get; set; }
        public LogicalDiskDevice LogicalDiskDevice { get; set; }

        public override string ToString()
        {
            return Type + " " + LogicalDiskDevice;
        }
    }

    /// <summary>The mounted volumes, from the system's drive list and its mount table.</summary>
    public static class LogicalDiskHelper
    {
        /// <summary>
        /// The ready volumes keyed by lower-case root, each with Name, ProviderName (the network
        /// source of a network drive) and VolumeSerialNumber.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> GetAllLogicalDisk()
        {
            // Keys are lower-cased, so two roots that differ only by case fall into one entry, and
            // the later drive wins.
            var disks = new Dictionary<string, Dictionary<string, string>>();
            foreach (LogicalDiskDevice device in GetDevices())
            {
                disks[device.DeviceID.ToLower()] = new Dictionary<string, string>
                {
                    { "Name", device.DeviceID },
                    { "ProviderName", device.ProviderName },
                    { "VolumeSerialNumber", device.VolumeSerialNumber }
                };
            }
            return disks;
        }

        internal static List<LogicalDiskDevice> GetDevices()
        {
            // The mount table is read once per call and shared by every drive in the loop.
            Dictionary<string, string> sources = ReadMountSources();
            var devices = new List<LogicalDiskDevice>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // A drive whose properties throw an I/O or access error is skipped alone; the rest
                // are still listed.
                try
                {
                    if (!drive.IsReady)
                    {
                        continue;
                    }
                    string source;
                    // The trailing '/' is trimmed to match the keys built in ReadMountSources. For
                    // example, "/mnt/data/" becomes "/mnt/data", and the root "/" becomes "" on
                    // both sides.
                    sources.TryGetValue(drive.Name.TrimEnd('/'), out source);
                    bool isNetwork = drive.DriveType == DriveType.Network;
                    devices.Add(new LogicalDiskDevice
                    {
                        DeviceID = drive.Name,
                        Description = drive.DriveFormat,
                        DriveType = drive.DriveType,
                        ProviderName = isNetwork ? source ?? string.Empty : string.Empty,
                        VolumeName = drive.VolumeLabel,
                        VolumeSerialNumber = GetSerialNumber(source)
                    });
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return devices;
        }

        /// <summary>Mount point to mounted source, from /proc/mounts where there is one.</summary>
        private static Dictionary<string, string> ReadMountSources()
        {
            var sources = new Dictionary<string, string>();
            if (File.Exists("/proc/mounts"))
            {
                foreach (string line in File.ReadAllLines("/proc/mounts"))
                {
                    // Each /proc/mounts line is space-separated with the source first and the
                    // mount point second. Only the \040 escape, an encoded space, is decoded in
                    // the mount point.
                    string[] parts = line.Split(' ');
                    if (parts.Length > 1)
                    {
                        // When a mount point appears more than once, the later line overwrites the
                        // earlier one.
                        sources[parts[1].Replace("\\040", " ").TrimEnd('/')] = parts[0];
                    }
                }
            }
            return sources;
        }

        /// <summary>The file-system UUID of a block device, else the mounted source itself.</summary>
        private static string GetSerialNumber(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                // A drive with no known source gets an empty serial.
                return string.Empty;
            }
            const string uuidFolder = "/dev/disk/by-uuid";
            if (source.StartsWith("/dev/") && Directory.Exists(uuidFolder))
            {
                foreach (string link in Directory.GetFiles(uuidFolder))
                {
                    // Each by-uuid entry's relative link target is resolved against the folder.
                    // For example, "../../sdb1" becomes "/dev/sdb1", which can then be compared
                    // with the mounted source.
                    string target = Path.GetFullPath(Path.Combine(uuidFolder, ReadLink(link) ?? string.Empty));
                    if (target == source)
                    {
                        return Path.GetFileName(link);
                    }
                }
            }
            // A source that is not under /dev/, or that no UUID link points to, is returned
            // unchanged as the serial.
            return source;
        }

        private static string ReadLink(string link)
        {
            var info = new Mono.Unix.UnixSymbolicLinkInfo(link);
            // ContentsPath is the link's target text as stored; a non-link yields null.
            return info.IsSymbolicLink ? info.ContentsPath : null;
        }
    }
}

namespace DeviceManage
{
    /// <summary>Polls the mounted volumes and reports each one that appears or disappears.</summary>
    public class DeviceController
    {
        /// <summary>
        /// Milliseconds, used both as the first delay and as the period.
        /// </summary>
        private const int PollInterval = 2000;
        /// <summary>
        /// The instance is built on first use of the class. Its constructor takes the baseline
        /// list, so volumes already mounted then never raise Added.
        /// </summary>
        private static readonly DeviceController instance = new DeviceController();
        private readonly Timer _timer;
        private Dictionary<string, LogicalDiskDevice> _devices;

        public event EventHandler<LogicalDiskEventArgs> LogicalDiskEventHandler;

        public static DeviceController Instance
        {
            get { return instance; }
        }

        private DeviceController()
        {
            _devices = LogicalDiskHelper.GetDevices().ToDictionary(d => d.DeviceID);
            // The first poll runs 2000 ms after construction and then every 2000 ms.
            _timer = new Timer(Poll, null, PollInterval, PollInterval);
        }

        private void Poll(object state)
        {
            Dictionary<string, LogicalDiskDevice> current;
            try
            {
                // If listing fails, for example because ToDictionary rejects a duplicate DeviceID,
                // that tick is dropped and the previous snapshot stays.
                current = LogicalDiskHelper.GetDevices().ToDictionary(d => d.DeviceID);
            }
            catch (Exception)
            {
                return;
            }
            // Volumes are matched only by DeviceID. A different volume mounted at the same root
            // between two ticks therefore raises no event.
            List<LogicalDiskDevice> removed = _devices.Values.Where(d => !current.ContainsKey(d.DeviceID)).ToList();
            List<LogicalDiskDevice> added = current.Values.Where(d => !_devices.ContainsKey(d.DeviceID)).ToList();
            // The snapshot is replaced before any handler runs. All removals are then reported
            // before any additions.
            _devices = current;
            foreach (LogicalDiskDevice device in removed)
            {
                LogicalDiskEventHandler?.Invoke(this, new LogicalDiskEventArgs { Type = DeviceEventType.Removed, LogicalDiskDevice = device });
            }
            foreach (LogicalDiskDevice device in added)
            {
                LogicalDiskEventHandler?.Invoke(this, new LogicalDiskEventArgs { Type = DeviceEventType.Added, LogicalDiskDevice = device });
            }
        }
    }
}
