/*
 * Stores the links between drive units and devices as DriveUnitID/DeviceID pairs in a list that is
 * also the lock object. Adding a link attaches the drive unit's object-dictionary and
 * property-change handlers to the device. Each removal path (Remove, RemoveDriveUnit, RemoveDevice
 * and Clear) detaches them before dropping the link. Each change is then reported through the base
 * class's OnItemAdded or OnItemRemoved, one link per call and while the lock is held. Device and
 * drive unit are both resolved by ID through System when linking and unlinking, so both must still
 * be registered there.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveLin
{
    public class DDriveUnitsAndDevices : CollectionNotifier
    {
        private readonly List<DDriveUnitsAndDevicesData> DriveUnitsAndDevicesList = new List<DDriveUnitsAndDevicesData>();

        public DSystem System { get; }

        public DDriveUnitsAndDevices(DSystem system)
        {
            System = system;
        }

        public DDriveUnitsAndDevicesData this[int index]
        {
            get
            {
                lock (DriveUnitsAndDevicesList)
                {
                    return DriveUnitsAndDevicesList[index];
                }
            }
        }

        public int Count
        {
            get
            {
                lock (DriveUnitsAndDevicesList)
                {
                    return DriveUnitsAndDevicesList.Count;
                }
            }
        }

        public void Clear()
        {
            lock (DriveUnitsAndDevicesList)
            {
                // Takes links off the front one at a time, so listeners get a separate removal for
                // each link.
                while (DriveUnitsAndDevicesList.Count != 0)
                {
                    DDriveUnitsAndDevicesData driveUnitsAndDevicesData = DriveUnitsAndDevicesList[0];

                    System.Devices[driveUnitsAndDevicesData.DeviceID].ObjectDictionary.CollectionChanged -= 
                        System.DriveUnits[driveUnitsAndDevicesData.DriveUnitID].onDevice_ObjectDictionary_CollectionChanged;

                    System.Devices[driveUnitsAndDevicesData.DeviceID].PropertyChanged -=
                        System.DriveUnits[driveUnitsAndDevicesData.DriveUnitID].onDevice_PropertyChanged;

                    DriveUnitsAndDevicesList.RemoveAt(0);

                    OnItemRemoved(driveUnitsAndDevicesData);
                }
            }
        }

        /// <summary>
        /// A device may be linked to several drive units; only the same pair twice is refused.
        /// </summary>
        public void Add(string driveUnitId, string deviceId)
        {
            lock (DriveUnitsAndDevicesList)
            {
                if (DriveUnitsAndDevicesList.Any(dadd => dadd.DriveUnitID == driveUnitId && dadd.DeviceID == deviceId))
                {
                    throw new Exception("Device already added to drive unit.");
                }

                DDriveUnitsAndDevicesData driveUnitsAndDevicesData = new DDriveUnitsAndDevicesData(driveUnitId, deviceId);
                DriveUnitsAndDevicesList.Add(driveUnitsAndDevicesData);

                // The handlers are methods of the drive unit, so the later -= calls find them as
                // long as System.DriveUnits returns the same unit instance.
                System.Devices[driveUnitsAndDevicesData.DeviceID].ObjectDictionary.CollectionChanged += 
                    System.DriveUnits[driveUnitsAndDevicesData.DriveUnitID].onDevice_ObjectDictionary_CollectionChanged;

                System.Devices[driveUnitsAndDevicesData.DeviceID].PropertyChanged +=
                    System.DriveUnits[driveUnitsAndDevicesData.DriveUnitID].onDevice_PropertyChanged;

                OnItemAdded(driveUnitsAndDevicesData);
            }
        }

        /// <summary>
        /// Throws when the pair is not linked.
        /// </summary>
        public void Remove(string driveUnitId, string deviceId)
        {
            lock (DriveUnitsAndDevicesList)
            {
                DDriveUnitsAndDevicesData driveUnitsAndDevicesData = DriveUnitsAndDevicesList
                    .FirstOrDefault(d => d.DriveUnitID == driveUnitId && d.DeviceID == deviceId);
                if (driveUnitsAndDevicesData == null)
                {
                    throw new Exception("Device could not be removed from drive unit.");
                }

                System.Devices[driveUnitsAndDevicesData.DeviceID].ObjectDictionary.CollectionChanged -= 
                    System.DriveUnits[driveUnitsAndDevicesData.DriveUnitID].onDevice_ObjectDictionary_CollectionChanged;

                System.Devices[driveUnitsAndDevicesData.DeviceID].PropertyChanged -=
                    System.DriveUnits[driveUnitsAndDevicesData.DriveUnitID].onDevice_PropertyChanged;

                DriveUnitsAndDevicesList.Remove(driveUnitsAndDevicesData);

                OnItemRemoved(driveUnitsAndDevicesData);
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt leaves the indexes still to visit unchanged, raising one
        /// removal per link of the unit.
        /// </summary>
        public void RemoveDriveUnit(string driveUnitId)
        {
            lock(DriveUnitsAndDevicesList)
            {
                for(int i = DriveUnitsAndDevicesList.Count - 1; i >= 0; i--)
                {
                    DDriveUnitsAndDevicesData driveUnitsAndDevicesData = DriveUnitsAndDevicesList[i];
                    if(driveUnitsAndDevicesData.DriveUnitID == driveUnitId)
                    {
                        System.Devices[driveUnitsAndDevicesData.DeviceID].ObjectDictionary.CollectionChanged -=
                            System.DriveUnits[driveUnitsAndDevicesData.DriveUnitID].onDevice_ObjectDictionary_CollectionChanged;

                        System.Devices[driveUnitsAndDevicesData.DeviceID].PropertyChanged -=
                            System.DriveUnits[driveUnitsAndDevicesData.DriveUnitID].onDevice_PropertyChanged;

                        DriveUnitsAndDevicesList.RemoveAt(i);

                        OnItemRemoved(driveUnitsAndDevicesData);
                    }
                }
            }
        }

        /// <summary>
        /// Like RemoveDriveUnit but matches the device, unlinking it from every drive unit.
        /// </summary>
        public void RemoveDevice(string deviceId)
        {
            lock(DriveUnitsAndDevicesList)
            {
                for(int i = DriveUnitsAndDevicesList.Count - 1; i >= 0; i--)
                {
                    DDriveUnitsAndDevicesData driveUnitsAndDevicesData = DriveUnitsAndDevicesList[i];
                    if(driveUnitsAndDevicesData.DeviceID == deviceId)
                    {
                        System.Devices[driveUnitsAndDevicesData.DeviceID].ObjectDictionary.CollectionChanged -=
                            System.DriveUnits[driveUnitsAndDevicesData.DriveUnitID].onDevice_ObjectDictionary_CollectionChanged;

                        System.Devices[driveUnitsAndDevicesData.DeviceID].PropertyChanged -=
                            System.DriveUnits[driveUnitsAndDevicesData.DriveUnitID].onDevice_PropertyChanged;

                        DriveUnitsAndDevicesList.RemoveAt(i);

                        OnItemRemoved(driveUnitsAndDevicesData);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list, so callers can iterate it without holding the lock.
        /// </summary>
        public List<DDriveUnitsAndDevicesData> SelectDevices(string driveUnitId)
        {
            lock (DriveUnitsAndDevicesList)
            {
                return DriveUnitsAndDevicesList.Where(dadd => dadd.DriveUnitID == driveUnitId).ToList();
            }
        }

        /// <summary>
        /// Returns the first link found for the device, or null when it is not linked; if several
        /// units link it, only the first is returned.
        /// </summary>
        public DDriveUnitsAndDevicesData GetDriveUnitOfDevice(string deviceId)
        {
            lock (DriveUnitsAndDevicesList)
            {
                return DriveUnitsAndDevicesList.FirstOrDefault(d => d.DeviceID == deviceId);
            }
        }
    }
}
