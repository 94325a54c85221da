using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveLin;

namespace CSharpForIP
{
	public class DeviceWrap : IDisposable
	{
		readonly bool isLocallyCreatedInScript;
		bool disposed = false;
		DDevice _device;
		CanMonitorWrap _CanMonitor;

		public DeviceWrap(DDevice d, bool isLocallyCreatedInScript = false)
		{
			this.isLocallyCreatedInScript = isLocallyCreatedInScript;
			this._device = d;
			// Reading _Device runs the consistency check, so wrapping a device that is no longer
			// in its system throws InvalidOperationException here.
			this._CanMonitor = new CanMonitorWrap(_Device.CanMonitor);
		}

		/// <summary>Reads whether a device had been created using AddDevice or AddCloneDevice.</summary>
		public bool IsLocallyCreatedInScript { get { CheckDeviceConsistency(); return isLocallyCreatedInScript; } }

		/// <summary>
		/// Sets or returns the CAN node ID of the device.
		/// </summary>
		public int NodeID
		{
			get { CheckDeviceConsistency(); return _Device.NodeID; }
			set { CheckDeviceConsistency(); _Device.NodeID = value; }
		}

		/// <summary>
		/// Given a path to an XML device description that conforms to the CanOpen standard device DTD, this device will
		/// be initialized with this device source.
		/// </summary>
		public void LoadDeviceXML(string path)
		{
			CheckDeviceConsistency();
			using (var sr = new System.IO.StreamReader(path))
			{
				_Device.LoadFromXMLFile(sr.ReadToEnd(), true);
			}
			// The path is recorded only after the load returns, so a failed load leaves the
			// previous path.
			_Device.DeviceXmlPath = path;
			_Device.DeviceXmlModified = "";
		}

		/// <summary>
		/// Returns the xml source of the device.
		/// </summary>
		public string GetDeviceXML()
		{
			return _Device.GetDeviceXml();
		}

		/// <summary>
		/// Binds this device to a CANbus network
		/// </summary>
		public void ConnectToBus(BusWrap bus)
		{
			CheckDeviceConsistency();
			/* remove possible old connections (each device can only be connected to one bus) */
			{
				// Every existing link is removed first, so after Add the device sits on exactly
				// one bus, even when it was already on this one.
				DDevicesAndBusesData[] existingConnections = _Device.System.DevicesAndBuses.SelectBuses(_Device.ID);
				for (int i = 0; i < existingConnections.Length; i++)
				{
					// Remove takes the bus ID as a string, so BusID is converted first.
					_Device.System.DevicesAndBuses.Remove(_Device.ID, CTool.ToString(existingConnections[i].BusID));
				}
			}
			/* establish new connection */
			_Device.System.DevicesAndBuses.Add(_Device.ID, bus._Bus.ID);
		}

		/// <summary>
		/// Disconnect this device from its bus.
		/// </summary>
		public void RemoveFromBus()
		{
			CheckDeviceConsistency();
			/* remove possible old connections (each device can only be connected to one bus) */
			{
				DDevicesAndBusesData[] existingConnections = _Device.System.DevicesAndBuses.SelectBuses(_Device.ID);
				for (int i = 0; i < existingConnections.Length; i++)
				{
					_Device.System.DevicesAndBuses.Remove(_Device.ID, CTool.ToString(existingConnections[i].BusID));
				}
			}
		}

		/// <summary>
		/// Disconnect this device from the specified bus.
		/// </summary>
		public void RemoveFromBus(BusWrap bus)
		{
			CheckDeviceConsistency();
			_Device.System.DevicesAndBuses.Remove(_Device.ID, bus._Bus.ID);
		}

		/// <summary>
		/// The bus connected to this device.
		/// </summary>
		/// <returns>null if not connected</returns>
		public BusWrap Bus
		{
			get
			{
				DDevicesAndBusesData[] dbData = _Device.System.DevicesAndBuses.SelectBuses(_Device.ID);
				// When several links exist, only the first is reported.
				if (dbData.Length != 0)
					return new BusWrap(_Device.System.Buses[dbData[0].BusID]);
				return null;
			}
		}

		/* Backdoors for the things that are not exposed to WinScript */
		public DataTable _ODEntries { get { return _Device.ObjectDictionary.Table; } }
		public DataTable _SMAEntries { get { return _Device.SpecialMemoryAccessObjects.Table; } }

		/// <summary>
		/// Two DeviceWraps referring to the same device are equal.
		/// </summary>
		public static bool operator ==(DeviceWrap a, DeviceWrap b)
		{
			if (ReferenceEquals(a, b))
			{
				return true;
			}
			if (a is null || b is null)
			{
				return false;
			}
			// Equality is identity of the wrapped DDevice, so separate wrappers of one device
			// compare equal.
			return ReferenceEquals(a._Device, b._Device);
		}
		public static bool operator !=(DeviceWrap a, DeviceWrap b)
		{
			return !(a == b);
		}
		public override bool Equals(Object obj)
		{
			if (obj == null) { return false; }
			if (ReferenceEquals(this, obj)) { return true; }
			// This is an exact type match, so an instance of a derived class never equals a
			// DeviceWrap here.
			if (obj.GetType() != typeof(DeviceWrap)) { return false; }
			return (this == (DeviceWrap)obj);
		}
		public override int GetHashCode()
		{
			// This hashes the same DDevice that equality compares, keeping the two consistent. It
			// reads _device directly, so it works without the existence check.
			return _device.GetHashCode();
		}

		/// <summary>
		/// Dispose all states that are specific for this class before destroying the object.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				// The CAN monitor wrapper is only touched on explicit disposal, never from the
				// finalizer.
				if (disposing)
				{
					_CanMonitor.AbortSendingPDO();
				}
				// remove Script creations
				if (isLocallyCreatedInScript)
				{
					_device.System.Devices.Remove(_device);
				}
				// Setting this flag makes a second Dispose or Destroy a no-op, so the device is
				// removed at most once.
				this.disposed = true;
			}
		}

		/// <summary> Destroy the device immediately. </summary>
		public void Destroy()
		{
			Dispose();
		}
		~DeviceWrap()
		{
			Dispose(false);
		}

		// Backdoors left from WinScript
		public DDevice _Device
		{
			get
			{
				CheckDeviceConsistency();
				return _device;
			}
		}

		public CanMonitorWrap CanMonitor
		{
			get
			{
				CheckDeviceConsistency();
				return _CanMonitor;
			}
		}

		public DriveUnitWrap GetDriveUnit()
		{
			return new DriveUnitWrap(
				_Device.System.DriveUnits[
					_Device.System.DriveUnitsAndDevices
						.GetDriveUnitOfDevice(_Device.ID)
					.DriveUnitID
				]
			);
		}
		public TraceWrap GetTrace(String name)
		{
			DSystem system = _device.System;
			var controls = system.ControlsAndDevices.SelectControls(_device.ID);
			for (int i = 0; i < controls.Count; i++) {
				string cID = controls[i].ControlID;
				// Names match case-insensitively and the first match wins. A matching control that
				// is not a DTrace fails the cast.
				if (String.Compare(system.Controls[cID].Name, name, true) == 0) {
					return new TraceWrap((DTrace) system.Controls[cID] /* Explicitly cast to keep compiler from complaining here. */);
				}
			}
			throw new Exception("No trace found");
		}
		public string Name
		{
			get { CheckDeviceConsistency(); return _Device.Name; }
		}
		public void AddToSMA(string name, uint address, ScriptODSMADataType dataType, ScriptAccessRight accessRight,
			object value, ScriptRepresentation rep, string unit)
		{
			CheckDeviceConsistency();
			// UPDATE IN SMA
			DataTable dataTable = _Device.SpecialMemoryAccessObjects.GetNewRow();
			dataTable.Rows[0].SetAdded();
			dataTable.Rows[0]["Name"] = name;
			// The data type is checked before the value, because the range check depends on it.
			if (!Tool.IsSMADataType(dataType))
			{ throw new ArgumentException(); }
			dataTable.Rows[0]["DataType"] = dataType.ToString();
			dataTable.Rows[0]["accesstype"] = accessRight.ToString();
			dataTable.Rows[0]["unit"] = unit;
			dataTable.Rows[0]["Representation"] = rep.ToString();
			dataTable.Rows[0]["address"] = CTool.FormatSMAAddress(address);
			if (!Tool.IsInDataTypeRange(value, dataType))
			{ throw new ArgumentException(); }
			dataTable.Rows[0]["value"] = CTool.ToString(value);
			dataTable.AcceptChanges();
			_Device.SpecialMemoryAccessObjects.AddNewRowFromScript(dataTable);
		}

		// Makes sure that the device still exists before any modification (get or set)
		public void CheckDeviceConsistency()
		{
			try
			{
				// The looked-up value is unused. Only whether the indexer throws matters, and any
				// exception from it becomes an InvalidOperationException.
				DDevice d = _device.System.Devices[_device.ID];
			}
			catch (System.Exception)
			{
				throw new System.InvalidOperationException("The selected device does no longer exist. Please specify a valid device!");
			}
		}
	}
}
