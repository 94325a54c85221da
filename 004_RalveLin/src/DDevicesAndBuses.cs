/*
 * Stores device-to-bus links and notifies listeners through CollectionNotifier when links are
 * added or removed. Each link also subscribes the bus to the device's PropertyChanged and the
 * device to the bus's, and every removal path detaches both handlers. Detaching looks up the
 * device and bus by ID, so both must still be in their collections when a link is removed.
 * Notifications are raised while the link list is locked.
 */
using System;
using System.Collections.Generic;

namespace RalveLin
{
    public class DDevicesAndBuses : CollectionNotifier
    {
        private DSystem FSystem;
        public DSystem System
        {
            get { return FSystem; }
        }
        List<DDevicesAndBusesData> DevicesAndBusesList;

        public DDevicesAndBuses(DSystem System)
        {
            FSystem = System;
            DevicesAndBusesList = new List<DDevicesAndBusesData>();

        }
        public DDevicesAndBusesData this[int index]
        {
            get { lock (DevicesAndBusesList) { return DevicesAndBusesList[index]; } }
        }
        public int Count
        {
            get { lock (DevicesAndBusesList) { return DevicesAndBusesList.Count; } }
        }
        public void Clear()
        {
            lock (DevicesAndBusesList)
            {

                // Removes from the front one link at a time, so each removal detaches its handlers
                // and raises its own notification.
                while (DevicesAndBusesList.Count > 0)
                {
                    DDevicesAndBusesData dd = DevicesAndBusesList[0];
                    this.FSystem.Devices[dd.DeviceID].PropertyChanged -= this.FSystem.Buses[dd.BusID].device_PropertyChanged;
                    this.FSystem.Buses[dd.BusID].PropertyChanged -= this.FSystem.Devices[dd.DeviceID].bus_PropertyChanged;
                    DevicesAndBusesList.RemoveAt(0);
                    OnItemRemoved(dd);
                }
            }
        }
        public void Add(string DeviceID, string BusID)
        {
            // Both IDs must already exist in Devices and Buses. They are looked up before the link
            // list is locked, so a failed lookup stores no link, and the device list is not locked
            // inside the link list (Devices.Clear and Devices.Remove lock it before the link list).
            DDevice linkedDevice = this.FSystem.Devices[DeviceID];
            DBus linkedBus = this.FSystem.Buses[BusID];
            lock (DevicesAndBusesList)
            {
                for (int rr = 0; rr < DevicesAndBusesList.Count; rr++)
                {
                    DDevicesAndBusesData link = DevicesAndBusesList[rr];
                    // A repeated device and bus pair throws before anything is stored or
                    // subscribed.
                    if ((link.DeviceID == DeviceID) & (link.BusID == BusID))
                    {
                        throw new Exception("Bus already added to the device.");
                    }
                }

                DDevicesAndBusesData dd = new DDevicesAndBusesData(DeviceID, BusID);
                DevicesAndBusesList.Add(dd);


                // Each link subscribes a handler in both directions, so each side hears the
                // other's property changes.
                linkedDevice.PropertyChanged += linkedBus.device_PropertyChanged;
                linkedBus.PropertyChanged += linkedDevice.bus_PropertyChanged;

                OnItemAdded(dd);
            }

        }
        public void Remove(string DeviceID, string BusID)
        {
            // Looked up before the link list is locked, as in Add.
            DDevice linkedDevice = this.FSystem.Devices[DeviceID];
            DBus linkedBus = this.FSystem.Buses[BusID];
            lock (DevicesAndBusesList)
            {
                // Stops at the first match. If the pair is not linked, nothing changes and no
                // error is raised.
                for (int rr = DevicesAndBusesList.Count - 1; rr >= 0; rr--)
                {
                    DDevicesAndBusesData link = DevicesAndBusesList[rr];
                    if ((link.DeviceID == DeviceID) && (link.BusID == BusID))
                    {
                        DDevicesAndBusesData dd = DevicesAndBusesList[rr];
                        linkedDevice.PropertyChanged -= linkedBus.device_PropertyChanged;
                        linkedBus.PropertyChanged -= linkedDevice.bus_PropertyChanged;
                        DevicesAndBusesList.RemoveAt(rr);
                        OnItemRemoved(dd);
                        return;
                    }
                }
            }
        }
        public void RemoveDevice(string DeviceID)
        {
            lock (DevicesAndBusesList)
            {
                // Iterating backwards keeps the indexes not yet visited valid after RemoveAt, so
                // every link of the device is removed.
                for (int rr = DevicesAndBusesList.Count - 1; rr >= 0; rr--)
                {
                    if (DevicesAndBusesList[rr].DeviceID == DeviceID)
                    {
                        DDevicesAndBusesData dd = DevicesAndBusesList[rr];
                        this.FSystem.Devices[dd.DeviceID].PropertyChanged -= this.FSystem.Buses[dd.BusID].device_PropertyChanged;
                        this.FSystem.Buses[dd.BusID].PropertyChanged -= this.FSystem.Devices[dd.DeviceID].bus_PropertyChanged;
                        DevicesAndBusesList.RemoveAt(rr);
                        OnItemRemoved(dd);

                    }
                }
            }
        }
        public void RemoveBus(string BusID)
        {
            lock (DevicesAndBusesList)
            {
                for (int rr = DevicesAndBusesList.Count - 1; rr >= 0; rr--)
                {
                    if (DevicesAndBusesList[rr].BusID == BusID)
                    {
                        DDevicesAndBusesData dd = DevicesAndBusesList[rr];
                        this.FSystem.Devices[dd.DeviceID].PropertyChanged -= this.FSystem.Buses[dd.BusID].device_PropertyChanged;
                        this.FSystem.Buses[dd.BusID].PropertyChanged -= this.FSystem.Devices[dd.DeviceID].bus_PropertyChanged;
                        DevicesAndBusesList.RemoveAt(rr);
                        OnItemRemoved(dd);

                    }
                }
            }
        }

        /// <summary>
        /// Returns new DDevicesAndBusesData copies, so callers cannot change the stored links.
        /// </summary>
        public DDevicesAndBusesData[] SelectBuses(string DeviceID)
        {
            List<DDevicesAndBusesData> result = new List<DDevicesAndBusesData>();
            lock (DevicesAndBusesList)
            {
                for (int rr = 0; rr < DevicesAndBusesList.Count; rr++)
                {
                    DDevicesAndBusesData dd = DevicesAndBusesList[rr];
                    if (dd.DeviceID == DeviceID) { result.Add(new DDevicesAndBusesData(dd.DeviceID, dd.BusID)); }
                }
            }

            return result.ToArray();
        }

        public DDevicesAndBusesData[] SelectDevices(string BusID)
        {
            List<DDevicesAndBusesData> result = new List<DDevicesAndBusesData>();
            lock (DevicesAndBusesList)
            {
                for (int rr = 0; rr < DevicesAndBusesList.Count; rr++)
                {
                    DDevicesAndBusesData dd = DevicesAndBusesList[rr];
                    if (dd.BusID == BusID) { result.Add(new DDevicesAndBusesData(dd.DeviceID, dd.BusID)); }
                }
            }
            return result.ToArray();
        }


    }
    
}
