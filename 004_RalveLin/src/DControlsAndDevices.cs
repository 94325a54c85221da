/*
 * Stores control-to-device links as ID pairs behind a lock on the list. Add rejects a repeated
 * pair. Remove throws when the pair is missing, while RemoveControl and RemoveDevice silently drop
 * every match. Queries return results taken under the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveLin
{
    public class DControlsAndDevices
    {
        public DSystem System { get; }
        readonly List<DControlsAndDevicesData> ControlsAndDevicesList = new List<DControlsAndDevicesData>();

        public DControlsAndDevices(DSystem system) { this.System = system; }

        public DControlsAndDevicesData this[int index]
        {
            get { lock (ControlsAndDevicesList) { return ControlsAndDevicesList[index]; } }
        }
        public int Count
        {
            get { lock (ControlsAndDevicesList) { return ControlsAndDevicesList.Count; } }
        }
        public void Clear()
        {
            lock (ControlsAndDevicesList)
            {
                ControlsAndDevicesList.Clear();

            }
        }
        public void Add(string controlId, string deviceId)
        {
            lock (ControlsAndDevicesList)
            {
                // The same control may link to several devices, and a device to several controls.
                // Only an exact repeated pair is refused.
                if (ControlsAndDevicesList.Any(cadd => cadd.ControlID == controlId && cadd.DeviceID == deviceId))
                {
                    throw new Exception("Control already added to device.");
                }

                ControlsAndDevicesList.Add(new DControlsAndDevicesData(controlId, deviceId));
            }
        }
        public void Remove(string controlId, string deviceId)
        {
            lock (ControlsAndDevicesList)
            {
                if (ControlsAndDevicesList.Any(cadd => cadd.ControlID == controlId && cadd.DeviceID == deviceId))
                {
                    ControlsAndDevicesList.RemoveAll(cadd => cadd.ControlID == controlId && cadd.DeviceID == deviceId);
                    return;
                }
                throw new Exception("Control could not be removed from device.");
            }
        }

        public void RemoveControl(string controlId)
        {
            lock (ControlsAndDevicesList)
            {
                ControlsAndDevicesList.RemoveAll(cadd => cadd.ControlID == controlId);
            }
        }
        public void RemoveDevice(string deviceId)
        {
            lock (ControlsAndDevicesList)
            {
                ControlsAndDevicesList.RemoveAll(cadd => cadd.DeviceID == deviceId);
            }
        }
        /// <summary>
        /// Returns a new list, so callers can iterate it without holding this lock. The link
        /// objects themselves are shared.
        /// </summary>
        public List<DControlsAndDevicesData> SelectControls(string deviceId)
        {
            lock (ControlsAndDevicesList)
            {
                return ControlsAndDevicesList.Where(cadd => cadd.DeviceID == deviceId).ToList();
            }
        }

        /// <summary>
        /// Returns the first link for the control, or null when it has none.
        /// </summary>
        public DControlsAndDevicesData GetDeviceOfControl(string controlId)
        {
            lock (ControlsAndDevicesList)
            {
                return ControlsAndDevicesList.FirstOrDefault(s => s.ControlID == controlId);
            }
        }
    }
    
}
