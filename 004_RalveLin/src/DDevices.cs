/*
 * Keeps a lock-guarded list of DDevice objects owned by one DSystem and routes communication
 * parameters to them. Every public member except the System getter takes DeviceList.SyncRoot, so
 * lookups, adds, removes and bulk calls such as Stop or ResetConsistency work on a consistent
 * list. Devices are started as they are added. Removal first drops the device's links from the
 * system's DevicesAndBuses and DriveUnitsAndDevices tables, then stops it. SendCommPar finds the
 * devices on a bus through the DevicesAndBuses links and either hands the parameter to one device
 * or broadcasts PDO and RTR frames to every device on that bus.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace RalveLin;

public class DDevices
{
	private DSystem FSystem;

	/// <summary>
	/// Untyped list of DDevice; its SyncRoot is the lock that serialises access to the collection.
	/// </summary>
	private ArrayList DeviceList;

	public DSystem System => FSystem;

	public DDevices(DSystem System)
	{
		FSystem = System;
		DeviceList = new ArrayList();
	}

	public int Count
	{
		get
		{
			lock (DeviceList.SyncRoot)
			{
				return DeviceList.Count;
			}
		}
	}

	public DDevice this[int index]
	{
		get
		{
			lock (DeviceList.SyncRoot)
			{
				// Null comes back only for an empty list; on a non-empty list an out-of-range
				// index still throws from the ArrayList.
				if (DeviceList.Count > 0)
				{
					return (DDevice)DeviceList[index];
				}
				return null;
			}
		}
	}

	public DDevice this[string ID]
	{
		get
		{
			lock (DeviceList.SyncRoot)
			{
				for (int i = 0; i < DeviceList.Count; i++)
				{
					DDevice DDevice = (DDevice)DeviceList[i];
					if (DDevice.ID == ID)
					{
						return DDevice;
					}
				}
			}
			// Unlike DeviceByID, a missing ID throws here instead of returning null, so
			// Add(DDriveUnit, …) fails if a link names an absent device.
			throw new Exception("Device was not found.");
		}
	}

	public DDevice Add(string ID, string Name)
	{
		lock (DeviceList.SyncRoot)
		{
			// The duplicate check and the insert share one lock, so two concurrent Adds with the
			// same ID cannot both succeed.
			for (int i = 0; i < DeviceList.Count; i++)
			{
				DDevice DDevice = (DDevice)DeviceList[i];
				if (DDevice.ID == ID)
				{
					throw new Exception(string.Format("Device ID \"{0}\" already exists.", ID));
				}
			}
			DDevice device = new DDevice(FSystem, ID, Name);
			device.Start();
			DeviceList.Add(device);
			return device;
		}
	}

	/// <summary>
	/// Picks the lowest "Device N" name not used by devices linked to this drive unit. For example,
	/// if the linked devices are "Device 1" and "Device 2", the loop tries 1, then 2, and settles
	/// on 3. Names of devices not linked to dUnit are not checked.
	/// </summary>
	public DDevice Add(DDriveUnit dUnit, DDriveUnitsAndDevices unitAndDevices)
	{
		string name;
		lock (DeviceList.SyncRoot)
		{
			List<DDriveUnitsAndDevicesData> deviceLinks = unitAndDevices.SelectDevices(dUnit.ID);
			int number = 0;
			bool unique;
			do
			{
				name = "Device " + ++number;
				unique = true;
				for (int i = 0; i < deviceLinks.Count; i++)
				{
					DDriveUnitsAndDevicesData dDriveUnitsAndDevicesData = deviceLinks[i];
					if (this[dDriveUnitsAndDevicesData.DeviceID].Name == name)
					{
						unique = false;
					}
				}
			}
			while (!unique);
		}
		// The new ID is a fresh uppercase GUID; Add takes the lock again for the insert.
		return Add(Guid.NewGuid().ToString().ToUpper(), name);
	}

	public void Stop()
	{
		lock (DeviceList.SyncRoot)
		{
			for (int i = 0; i < DeviceList.Count; i++)
			{
				((DDevice)DeviceList[i]).Stop();
			}
		}
	}

	public void Clear()
	{
		lock (DeviceList.SyncRoot)
		{
			for (int i = 0; i < DeviceList.Count; i++)
			{
				DDevice DDevice = (DDevice)DeviceList[i];
				// Links are removed before the device is stopped and before the list is emptied;
				// RemoveCore follows the same order.
				FSystem.DevicesAndBuses.RemoveDevice(DDevice.ID);
				FSystem.DriveUnitsAndDevices.RemoveDevice(DDevice.ID);
				DDevice.Stop();
			}
			DeviceList.Clear();
		}
	}

	public void ResetConsistency()
	{
		lock (DeviceList.SyncRoot)
		{
			for (int i = 0; i < DeviceList.Count; i++)
			{
				((DDevice)DeviceList[i]).ResetConsistency();
			}
		}
	}

	public void ResetErrorMessages()
	{
		lock (DeviceList.SyncRoot)
		{
			for (int i = 0; i < DeviceList.Count; i++)
			{
				((DDevice)DeviceList[i]).ResetErrorMessages();
			}
		}
	}

	public int IndexOf(DDevice item)
	{
		lock (DeviceList.SyncRoot)
		{
			return DeviceList.IndexOf(item);
		}
	}

	public int IndexOf(string ID)
	{
		lock (DeviceList.SyncRoot)
		{
			for (int i = 0; i < DeviceList.Count; i++)
			{
				if (((DDevice)DeviceList[i]).ID == ID)
				{
					return i;
				}
			}
		}
		return -1;
	}

	public DDevice DeviceByID(string ID)
	{
		lock (DeviceList.SyncRoot)
		{
			for (int i = 0; i < DeviceList.Count; i++)
			{
				if (((DDevice)DeviceList[i]).ID == ID)
				{
					return (DDevice)DeviceList[i];
				}
			}
		}
		return null;
	}

	public DDevice DeviceByName(string Name)
	{
		lock (DeviceList.SyncRoot)
		{
			for (int i = 0; i < DeviceList.Count; i++)
			{
				if (((DDevice)DeviceList[i]).Name == Name)
				{
					return (DDevice)DeviceList[i];
				}
			}
		}
		return null;
	}

	public void RemoveAt(int index)
	{
		lock (DeviceList.SyncRoot)
		{
			// An out-of-range index throws from the ArrayList before anything is removed.
			RemoveCore((DDevice)DeviceList[index]);
		}
	}

	/// <summary>
	/// Callers must already hold DeviceList.SyncRoot.
	/// </summary>
	private void RemoveCore(DDevice Device)
	{
		FSystem.DevicesAndBuses.RemoveDevice(Device.ID);
		FSystem.DriveUnitsAndDevices.RemoveDevice(Device.ID);
		Device.Stop();
		DeviceList.Remove(Device);
	}

	public void Remove(DDevice device)
	{
		lock (DeviceList.SyncRoot)
		{
			RemoveCore(device);
		}
	}

	public bool SendCommPar(DCommPar DCommPar, string busID)
	{
		// Bus membership is read from the link table before the device lock is taken.
		DDevicesAndBusesData[] busLinks = FSystem.DevicesAndBuses.SelectDevices(busID);
		List<string> deviceIDsOnBus = new List<string>();
		for (int i = 0; i < busLinks.Length; i++)
		{
			deviceIDsOnBus.Add(busLinks[i].DeviceID);
		}
		lock (DeviceList.SyncRoot)
		{
			DCommParType commParType = DCommPar.CommParType;
			// OD and SMA always target one device. The result is false if that device is absent or
			// not linked to busID.
			if (commParType == DCommParType.OD || commParType == DCommParType.SMA)
			{
				for (int i = 0; i < DeviceList.Count; i++)
				{
					if (((DDevice)DeviceList[i]).ID == DCommPar.DeviceID && deviceIDsOnBus.IndexOf(DCommPar.DeviceID) != -1)
					{
						return ((DDevice)DeviceList[i]).AddCommPar(DCommPar);
					}
				}
				return false;
			}
			if (commParType == DCommParType.PDO)
			{
				// A non-empty DeviceID targets that device through AddCommPar. An empty one
				// broadcasts through SetPDO to every device on the bus and returns true even if
				// none is there.
				if (DCommPar.DeviceID != "")
				{
					for (int j = 0; j < DeviceList.Count; j++)
					{
						if (((DDevice)DeviceList[j]).ID == DCommPar.DeviceID && deviceIDsOnBus.IndexOf(DCommPar.DeviceID) != -1)
						{
							return ((DDevice)DeviceList[j]).AddCommPar(DCommPar);
						}
					}
					return false;
				}
				for (int k = 0; k < DeviceList.Count; k++)
				{
					DDevice DDevice = (DDevice)DeviceList[k];
					if (deviceIDsOnBus.IndexOf(DDevice.ID) != -1)
					{
						DDevice.SetPDO(DCommPar.PDO.CobID, DCommPar.PDO.Data, DCommPar.TimeStamp, DCommPar.IsTypeExtended);
					}
				}
				return true;
			}
			// RTR follows the same single-device or broadcast split as PDO.
			if (commParType == DCommParType.RTR)
			{
				if (DCommPar.DeviceID != "")
				{
					for (int l = 0; l < DeviceList.Count; l++)
					{
						if (((DDevice)DeviceList[l]).ID == DCommPar.DeviceID && deviceIDsOnBus.IndexOf(DCommPar.DeviceID) != -1)
						{
							return ((DDevice)DeviceList[l]).AddCommPar(DCommPar);
						}
					}
					return false;
				}
				for (int m = 0; m < DeviceList.Count; m++)
				{
					DDevice device = (DDevice)DeviceList[m];
					if (deviceIDsOnBus.IndexOf(device.ID) != -1)
					{
						device.SetRTR(DCommPar.RTR.CobID, DCommPar.RTR.Length, DCommPar.TimeStamp, DCommPar.IsTypeExtended);
					}
				}
				return true;
			}
			// Parameters of any other type are not delivered.
			return false;
		}
	}
}
