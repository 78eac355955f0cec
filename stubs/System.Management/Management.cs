// Stand-in for WMI's System.Management off Windows, with only the members Installer1 calls.
// It answers "Select * From Win32_USBHub" with one object per USB device of this machine, read
// from /sys/bus/usb/devices, or from the folder that USB_DEVICES_DIR names in its place.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            // Only this one query text is accepted, and any other throws NotSupportedException;
            // the real searcher sends any WQL query to WMI.
            if (!string.Equals(query.Trim(), "Select * From Win32_USBHub", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Only \"Select * From Win32_USBHub\" is answered here.");
            }
            string root = Environment.GetEnvironmentVariable("USB_DEVICES_DIR");
            if (string.IsNullOrEmpty(root))
            {
                root = "/sys/bus/usb/devices";
            }

            var hubs = new List<ManagementBaseObject>();
            if (Directory.Exists(root))
            {
                foreach (string device in Directory.GetDirectories(root))
                {
                    string vendor = Path.Combine(device, "idVendor");
                    string product = Path.Combine(device, "idProduct");
                    if (!File.Exists(vendor) || !File.Exists(product))
                    {
                        continue;
                    }
                    string serial = Path.Combine(device, "serial");
                    string instance = File.Exists(serial) ? File.ReadAllText(serial).Trim() : Path.GetFileName(device);
                    hubs.Add(new ManagementBaseObject("USB\\VID_" + File.ReadAllText(vendor).Trim().ToUpperInvariant()
                        + "&PID_" + File.ReadAllText(product).Trim().ToUpperInvariant() + "\\" + instance));
                }
            }
            return new ManagementObjectCollection(hubs);
        }

        // No COM object is held here, so there is nothing to release.
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator() => objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly string deviceId;

        internal ManagementBaseObject(string deviceId)
        {
            this.deviceId = deviceId;
        }

        /// <summary>
        /// Any name but DeviceID throws NotSupportedException here; real WMI objects expose many
        /// properties and give a ManagementException for an unknown name.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            if (propertyName != "DeviceID")
            {
                throw new NotSupportedException("Only DeviceID is answered here.");
            }
            return deviceId;
        }
    }
}
