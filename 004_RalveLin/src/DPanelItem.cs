/*
 * Holds a panel item's identity, its script, and its lists of device, device-variable and bus
 * references, and turns that data into an export record. The script name and text live in the
 * single row of a private DataTable, which the constructor seeds with a Python template. The
 * nested item classes resolve their stored names against a DSystem and read themselves back by
 * position from SerializationInfo. PanelItemExportData copies a panel item for XML export and
 * stores the script either as split CDATA sections or, when starter-compatible, as one Base64
 * section of AES-encrypted text.
 */
using IronPython.Runtime.Types;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
namespace RalveLin
{
	/// <summary>
	/// Panel item owned by a DPanel; its three reference lists start empty in the constructor and
	/// change only through the Clear and Add methods below.
	/// </summary>
	public class DPanelItem
	{
		private RalveLin.DPanel FPanel;

		public string ID;

		public string Name;

		/// <summary>
		/// Defaults to false; the matching flag on PanelItemExportData decides whether the script
		/// is written encrypted.
		/// </summary>
		public bool IsStarterCompatible = false;

		/// <summary>
		/// Always holds exactly one row with ScriptName and ScriptText columns; the constructor
		/// adds it, nothing here removes it, and both properties index Rows[0].
		/// </summary>
		private DataTable tblScripts;

		private List<DDeviceVariableItem> deviceVariableItems;

		private List<DDeviceItem> deviceItems;

		private List<DBusItem> busItems;

		public RalveLin.DPanel Panel
		{
			get
			{
				return this.FPanel;
			}
		}

		/// <summary>
		/// A live view of the list, not a copy: calling Add or Clear while a caller is enumerating
		/// it makes that enumeration throw InvalidOperationException, as List does.
		/// </summary>
		public IEnumerable<DDeviceVariableItem> DeviceVariableItems => deviceVariableItems;

		public void ClearDeviceVariableItem()
		{
			deviceVariableItems.Clear();
		}

		public void AddDeviceVariableItem(DDeviceVariableItem item)
		{
			deviceVariableItems.Add(item);
		}

		public IEnumerable<DDeviceItem> DeviceItems => deviceItems;

		public void ClearDeviceItem()
		{
			deviceItems.Clear();
		}

		public void AddDeviceItem(DDeviceItem item)
		{
			deviceItems.Add(item);
		}

		public IEnumerable<DBusItem> BusItems => busItems;

		public void ClearBusItem()
		{
			busItems.Clear();
		}

		public void AddBusItem(DBusItem item)
		{
			busItems.Add(item);
		}
		/// <summary>
		/// The setter turns every tab into four spaces before storing, so "\tx" is stored as "
		/// x", which matches the space indentation of the template; a null value throws at Replace.
		/// AcceptChanges keeps the row Unchanged after each write.
		/// </summary>
		public string ScriptText
		{
			get
			{
				return (string)this.tblScripts.Rows[0]["ScriptText"];
			}
			set
			{
				this.tblScripts.Rows[0]["ScriptText"] = value.Replace("\t", "    ");
				this.tblScripts.AcceptChanges();
			}
		}

		/// <summary>
		/// Unlike ScriptText, stored exactly as given; the constructor starts it as an empty
		/// string.
		/// </summary>
		public string ScriptName
		{
			get
			{
				return (string)this.tblScripts.Rows[0]["ScriptName"];
			}
			set
			{
				this.tblScripts.Rows[0]["ScriptName"] = value;
				this.tblScripts.AcceptChanges();
			}
		}

		/// <summary>
		/// Default script text for new items; the constructor copies this static value, so
		/// reassigning it affects only items created afterwards.
		/// </summary>
		public static string ScriptTemplate = @"# Panel item script for execution inside the MOBILE Engineer software.

from SDTPanel import *

__version__=""0""  # The version of this script (can be any string)

#######################
# script-wide globals #
#######################

# Global data objects:

# Global functions, event handlers:

def myButtonClick(sender, event):
    # Note: Event handlers are called by one single GUI thread, which
    #       runs in parallel to the main panel item thread here.

    # Say to which global variables you will assign values in this method:    
    global myCounter
    myCounter = myCounter + 1
    
    try:
        Logger.info(""My Button was clicked"")  # replace this by your action
        tbMyTextbox.Text = str(int(tbMyTextbox.Text) + 1)  # replace this by your action        
        Logger.info(""Content of My Textbox = '%s'"" % tbMyTextbox.Text)  # replace this by your action
        Logger.info(""Int value of My Textbox = %i"" % int(tbMyTextbox.Text))  # replace this by your action        
    except Exception, e:
        # MsgBox(GetTraceBack()) # This shows a dialog box (user must click OK)
        PrintTraceBack()       # This prints the error into the Output Window
        
    # Continue here after error message

def button2Click(sender, event):
    pass  # replace this by your own action

####################
# panel item class #
####################
class PanelItem(PanelItemScriptBase):

    # The first method of this class will be called by Run(PanelItem)
    def panelItemMain(self):
        # Say to which global variables you will assign values in this method:
        global myCounter
        global selectedVariable, selectedDevice
        global myDevice
        global tbMyTextbox, btnMyButton

        myCounter = 0
        # Make a ref to the object in ""Variable Selection"" (omit if unneeded):
        #selectedVariable = SelectedDeviceVars[""selectedVariable1""]

        # Make a ref to the device in ""Variable Selection"" (omit if unneeded):
        #selectedDevice = SelectedDevices[""selectedDevice1""]

        # Make a ref to a ""hard coded"" device (omit if unneeded):
        # myDevice = GetDevice(""Drive Unit 1"", ""Device 1"")

        # Create the GUI:
        # Example for an ""intelligent"" label (name of the selected variable):
        #CreateLabel(2, 4, 80, 20, ""Variable: "" + selectedVariable.Name)
        # Examples for textbox, button and label aligned:
        tbMyTextbox = CreateTextBox(2, 23, 50, 20, ""0"")
        #                         (left, top, width, height, ...)
        btnMyButton = CreateButton(55, 22, 70, 22, ""My Button"", myButtonClick)
        CreateLabel(125, 26, 70, 14, ""Some Text"")
        tbTextbox2  = CreateTextBox(2, 45, 50, 20, """")
        btnButton2  = CreateButton(55, 44, 70, 22, ""Button 2"", button2Click)
        CreateLabel(125, 48, 70, 14, ""More Text"")
        # Replace these examples just above by your real GUI elements!


        # Define the lower right corner of the panel item
        # (any other GUI element that's reaching further, overrides this):
        CreateLabel(95, 78, 0, 13, """")
        AutoSizePanel(True)
        # End of creating the GUI

        while True: # Stay in this loop forever (until panel item is stopped)
            # Place here code that has to be repeated.
            # Note: Event handlers are called by one single GUI thread, which
            #       runs in parallel to this main panel item thread here.
            #       Typical parallel-processing problems may occur if you
            #       access the same data by events/timers and from here!

            # A sleep is needed, otherwise the loop eats much processing time!
            Sleep(1.0)  # seconds  (recommended: 0.01...10.0)

    # Here, more methods of your PanelItem class may follow:

Run(PanelItem)";

		/// <summary>
		/// Builds the Scripts table with one row holding an empty name and the template text, then
		/// accepts changes so the row starts Unchanged.
		/// </summary>
		public DPanelItem(DPanel Panel, string id, string name)
		{
			this.FPanel = Panel;
			this.ID = id;
			this.Name = name;
			this.tblScripts = new DataTable("Scripts");
			this.tblScripts.Columns.Add("ScriptName", Type.GetType("System.String"));
			this.tblScripts.Columns.Add("ScriptText", Type.GetType("System.String"));
			DataRow dataRow = this.tblScripts.NewRow();
			dataRow.BeginEdit();
			dataRow["ScriptName"] = "";
			dataRow["ScriptText"] = DPanelItem.ScriptTemplate;
			dataRow.EndEdit();
			this.tblScripts.Rows.Add(dataRow);
			this.tblScripts.AcceptChanges();
			this.deviceVariableItems = new List<DDeviceVariableItem>();
			this.deviceItems = new List<DDeviceItem>();
			this.busItems = new List<DBusItem>(); 
		}


		/// <summary>
		/// Maps true to "True", false to "False" and null to "", the strings ConvertBoolBack reads
		/// back.
		/// </summary>
		public static string ConvertBool(Nullable<bool> v)
		{
			if (v != null && (bool)v)
			{
				return true.ToString();
			}
			if (v != null && !(bool)v)
			{
				return false.ToString();
			}
			return "";
		}

		/// <summary>
		/// Boolean.TryParse accepts "True" or "false" in any letter case and ignores surrounding
		/// spaces; any other input, including "" and null, gives null, so output from ConvertBool
		/// round-trips. The starting value of res is always overwritten by TryParse.
		/// </summary>
		public static Nullable<bool> ConvertBoolBack(string v)
		{
			bool res = true;

			if (Boolean.TryParse(v, out res))
			{
				return res;
			}

			return null;
		}
		

		/// <summary>
		/// Refers to a device by drive unit name and device name; Name is the item's own label and
		/// plays no part in GetDevice.
		/// </summary>
		[Serializable]
		public class DDeviceItem : ISerializable
		{
			public DDeviceItem(){}

			public string Name { get; set; }
			public string DeviceName { get; set; }
			public string DriveUnitName { get; set; }

			/// <summary>
			/// Takes the first drive unit whose Name equals DriveUnitName (ordinal,
			/// case-sensitive). It then walks the links SelectDevices returns for that unit's ID,
			/// looks each DeviceID up in system.Devices and returns the first device named
			/// DeviceName. A missing unit or device throws a plain Exception, for example: Device
			/// "Unit1\Dev2" does not exist!
			/// </summary>
			public DDevice GetDevice(DSystem system)
			{
				DDevice result = null;

				DDriveUnit driveUnit = null;

				for (int driveUnitIdx = 0; driveUnitIdx < system.DriveUnits.Count; driveUnitIdx++)
				{
					if (system.DriveUnits[driveUnitIdx].Name == this.DriveUnitName)
					{
						driveUnit = system.DriveUnits[driveUnitIdx];
						break;
					}
				}

				if (driveUnit == null)
				{
					throw new Exception(string.Format("DriveUnit \"{0}\" does not exist!", DriveUnitName));
				}

				var driveUnitsAndDevices = system.DriveUnitsAndDevices.SelectDevices(driveUnit.ID);

				for (int driveUnitsAndDevicesIdx = 0; driveUnitsAndDevicesIdx < driveUnitsAndDevices.Count; driveUnitsAndDevicesIdx++)
				{
					var testDevice = system.Devices[driveUnitsAndDevices[driveUnitsAndDevicesIdx].DeviceID];

					if (testDevice.Name == this.DeviceName)
					{
						result = testDevice;
						break;
					}
				}

				if (result == null)
				{
					throw new Exception(string.Format("Device \"{0}\\{1}\" does not exist!", DriveUnitName, DeviceName));
				}

				return result;
			}

			/// <summary>
			/// Reads values by position, not by key, so the order must match GetObjectData: name,
			/// deviceName, driveUnitName. Convert.ToString turns a null value into "".
			/// </summary>
			public DDeviceItem(SerializationInfo info, StreamingContext context)
			{
				SerializationInfoEnumerator enumerator = info.GetEnumerator();
				enumerator.MoveNext();
				Name = Convert.ToString(enumerator.Value);
				enumerator.MoveNext();
				DeviceName = Convert.ToString(enumerator.Value);
				enumerator.MoveNext();
				DriveUnitName = Convert.ToString(enumerator.Value);
				enumerator.MoveNext();
			}
			/// <summary>
			/// The order of these three calls is what the positional constructor above depends on.
			/// </summary>
			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("name", Name);
				info.AddValue("deviceName", DeviceName);
				info.AddValue("driveUnitName", DriveUnitName);
			}
		}

	#region DDeviceVariableItem

		/// <summary>
		/// Refers to a device variable by Address, Index and SubIndex plus the owning device's
		/// name, all kept as strings and not validated here.
		/// </summary>
		[Serializable]
		public class DDeviceVariableItem : ISerializable
		{
			public DDeviceVariableItem(){}
			public string Name { get; set; }
			public string Address { get; set; }
			public string Index { get; set; }
			public string SubIndex { get; set; }
			public string DeviceName { get; set; }
			/// <summary>
			/// Positional read in the order GetObjectData writes: name, address, index, subIndex,
			/// deviceName.
			/// </summary>
			public DDeviceVariableItem(SerializationInfo info, StreamingContext context)
			{
				SerializationInfoEnumerator enumerator = info.GetEnumerator();
				enumerator.MoveNext();
				Name = Convert.ToString(enumerator.Value);
				enumerator.MoveNext();
				Address = Convert.ToString(enumerator.Value);
				enumerator.MoveNext();
				Index = Convert.ToString(enumerator.Value);
				enumerator.MoveNext();
				SubIndex = Convert.ToString(enumerator.Value);
				enumerator.MoveNext();
				DeviceName = Convert.ToString(enumerator.Value);
				enumerator.MoveNext();
			}
			/// <summary>
			/// Implemented explicitly, so it can only be called through the ISerializable
			/// interface.
			/// </summary>
			void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("name", Name);
				info.AddValue("address", Address);
				info.AddValue("index", Index);
				info.AddValue("subIndex", SubIndex);
				info.AddValue("deviceName", DeviceName);
			}
		}

		/// <summary>
		/// Refers to a bus by BusName; Name is the item's own label.
		/// </summary>
		[Serializable]
		public class DBusItem : ISerializable
		{
			public DBusItem() {}

			public string Name { get; set; }
			public string BusName { get; set; }

			/// <summary>
			/// Linear search for the first bus whose Name equals BusName; if none matches, it
			/// throws an Exception naming the bus.
			/// </summary>
			public DBus GetBus(DSystem system)
			{
				DBus toOpen = null;

				for (int busIdx = 0; busIdx < system.Buses.Count; busIdx++)
				{
					var testbus = system.Buses[busIdx];

					if (testbus.Name == this.BusName)
					{
						toOpen = testbus;
						break;
					}
				}

				if (toOpen == null)
				{
					throw new Exception(string.Format("Bus \"{0}\" does not exist!", BusName));
				}

				return toOpen;
			}

			/// <summary>
			/// Positional read: name first, then busName.
			/// </summary>
			public DBusItem(SerializationInfo info, StreamingContext context)
			{
				SerializationInfoEnumerator enumerator = info.GetEnumerator();
				enumerator.MoveNext();
				Name = Convert.ToString(enumerator.Value);
				enumerator.MoveNext();
				BusName = Convert.ToString(enumerator.Value);
				enumerator.MoveNext();
			}

			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("name", Name);
				info.AddValue("busName", BusName);
			}
		}

		/// <summary>
		/// Export record for a panel item, used with XmlSerializer under the root
		/// PanelItemExportData and readable through ISerializable; writing through ISerializable
		/// throws.
		/// </summary>
		[Serializable]
		[XmlRoot("PanelItemExportData")]
		public class PanelItemExportData : ISerializable
		{
			/// <summary>
			/// Parameterless constructor for XmlSerializer; it starts in plain, unencrypted script
			/// mode.
			/// </summary>
			public PanelItemExportData() => IsStarterCompatible = false;

			/// <summary>
			/// ToArray copies each sequence, so later changes to the panel item's lists do not
			/// alter the export; a null sequence throws.
			/// </summary>
			public PanelItemExportData(string name, string scriptText, bool isStarterCompatible, string scriptName, IEnumerable<DDeviceItem> pDeviceItems, IEnumerable<DDeviceVariableItem> pDeviceVariableItems, IEnumerable<DBusItem> pBusItems)
			{
				Name = name;
				ScriptText = scriptText;
				IsStarterCompatible = isStarterCompatible;
				ScriptName = scriptName;
				DeviceVariableItems = pDeviceVariableItems.ToArray();
				DeviceItems = pDeviceItems.ToArray();
				BusItems = pBusItems.ToArray();
			}

			/// <summary>
			/// Not written as its own element; it is written and read through ScriptCData.
			/// </summary>
			[XmlIgnore]
			public string ScriptText { get; set; }

			/// <summary>
			/// The ScriptCData setter reads this flag, so it must already hold the stored value
			/// when scriptText is assigned.
			/// </summary>
			[XmlElement("isStarterCompatible")]
			public bool IsStarterCompatible { get; set; }

			/// <summary>
			/// CDATA cannot contain "]]&gt;", so plain text is split at each occurrence and wrapped
			/// so that joining the section values restores it: "a]]&gt;b" becomes sections "a]]"
			/// and "&gt;b". Encrypted text is Base64, which never contains "]]&gt;", so it goes out
			/// as one section.
			/// </summary>
			[XmlElement("scriptText")]
			public XmlCDataSection[] ScriptCData
			{
				get
				{
					if (IsStarterCompatible)
					{
						var xmlDoc = new XmlDocument(); // Create an XML document object
						XmlCDataSection scriptTextCDataSection = xmlDoc.CreateCDataSection(Encrypt(ScriptText));

						return new[] { scriptTextCDataSection };
					}
					else
					{
						// Text without "]]>" gives one part, and so one section with no added
						// characters.
						string[] parts = ScriptText.Split(new string[] { "]]>" }, StringSplitOptions.None);
						XmlCDataSection[] result = new XmlCDataSection[parts.Length];
						for (int i = 0; i < parts.Length; ++i)
						{
							// A new XmlDocument serves only as a factory for the section.
							var xmlDoc = new XmlDocument(); // Create an XML document object
							result[i] = xmlDoc.CreateCDataSection
							(
								string.Format("{0}{1}{2}",
								(i == 0) ? "" : ">",
								parts[i],
								(i == (parts.Length - 1)) ? "" : "]]")
							);
						}
						return result;
					}
				}
				set
				{
					// In encrypted mode only the first section is decrypted; otherwise the values
					// are joined in order, which undoes the split above. An empty array gives ""
					// in plain mode and throws InvalidOperationException from First in encrypted
					// mode.
					if (IsStarterCompatible)
					{
						ScriptText = Decrypt(value.First().Value);
					}
					else
					{
						string result = "";
						foreach (XmlCDataSection node in value)
						{
							result += node.Value;
						}
						ScriptText = result;
					}
				}
			}

			[XmlElement("scriptName")]
			public string ScriptName { get; set; }

			[XmlElement("name")]
			public string Name { get; set; }

			[XmlElement("deviceVariableItems")]
			public DDeviceVariableItem[] DeviceVariableItems { get; set; }

			[XmlElement("deviceItems")]
			public DDeviceItem[] DeviceItems { get; set; }

			[XmlElement("busItems")]
			public DBusItem[] BusItems { get; set; }

			[XmlElement("version")]
			int version = 2; 

			/// <summary>
			/// Reads entries by position: version, name, script text, script name, a count and that
			/// many DDeviceItem values, a count and that many DDeviceVariableItem values, and for
			/// version 1 or later a count and that many DBusItem values. For example, version 0
			/// with counts 2 and 1 reads nine entries and leaves BusItems empty.
			/// </summary>
			public PanelItemExportData(SerializationInfo info, StreamingContext context)
			{
				SerializationInfoEnumerator enumerator = info.GetEnumerator();
				enumerator.MoveNext();

				int xmlVersion = Convert.ToInt32(enumerator.Value);
				enumerator.MoveNext();

				Name = Convert.ToString(enumerator.Value);
				enumerator.MoveNext();

				// The script text is taken as plain text on this path; nothing is decrypted.
				ScriptText = Convert.ToString(enumerator.Value);
				enumerator.MoveNext();

				ScriptName = Convert.ToString(enumerator.Value);
				enumerator.MoveNext();

				int DeviceItemslength = Convert.ToInt32(enumerator.Value);
				enumerator.MoveNext();

				DeviceItems = new DDeviceItem[DeviceItemslength];
				for (int DeviceItemsIndex = 0; DeviceItemsIndex < DeviceItemslength; DeviceItemsIndex++)
				{
					DeviceItems[DeviceItemsIndex] = (DDeviceItem)enumerator.Value;

					enumerator.MoveNext();
				}

				int DeviceVariableItemslength = Convert.ToInt32(enumerator.Value);
				enumerator.MoveNext();

				DeviceVariableItems = new DDeviceVariableItem[DeviceVariableItemslength];
				for (int DeviceVariableItemsIndex = 0; DeviceVariableItemsIndex < DeviceVariableItemslength; DeviceVariableItemsIndex++)
				{
					DeviceVariableItems[DeviceVariableItemsIndex] = (DDeviceVariableItem)enumerator.Value;

					enumerator.MoveNext();
				}

				// An empty default keeps BusItems non-null for version 0 data, which has no bus
				// section.
				BusItems = new DBusItem[0];

				if (xmlVersion >= 1)
				{
					int BusItemslength = Convert.ToInt32(enumerator.Value);
					enumerator.MoveNext();

					BusItems = new DBusItem[BusItemslength];
					for (int BusItemsIndex = 0; BusItemsIndex < BusItemslength; BusItemsIndex++)
					{
						BusItems[BusItemsIndex] = (DBusItem)enumerator.Value;

						enumerator.MoveNext();
					}
				}
				

				// Data read through this constructor is always treated as not starter-compatible.
				IsStarterCompatible = false;

			}

			/// <summary>
			/// Only reading through ISerializable is supported; serializing this class that way
			/// throws NotSupportedException.
			/// </summary>
			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Shared by Encrypt and Decrypt. The 32 bytes give an AES-256 key and the IV matches
			/// the 16-byte AES block, and using the same pair on both sides is what lets Decrypt
			/// reverse Encrypt.
			/// </summary>
			static byte[] Key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
			static byte[] IV = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
			/// <summary>
			/// Writes the text as UTF-8 (StreamWriter's default) through AES in the provider's
			/// default CBC mode with PKCS7 padding, and returns the cipher bytes as Base64. ToArray
			/// comes after the writer is disposed, because disposing it closes the CryptoStream,
			/// which writes the final padded block.
			/// </summary>
			public static string Encrypt(string plainText)
			{
				byte[] encrypted;

				using (AesCryptoServiceProvider csp = new AesCryptoServiceProvider())
				{
					csp.Key = Key;
					csp.IV = IV;

					ICryptoTransform encryptor = csp.CreateEncryptor(csp.Key, csp.IV);

					using (MemoryStream msEncrypt = new MemoryStream())
					{
						using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
						{
							using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
							{
								swEncrypt.Write(plainText);
							}

							encrypted = msEncrypt.ToArray();
						}
					}
				}

				return System.Convert.ToBase64String(encrypted);
			}

			/// <summary>
			/// Reverses Encrypt: decodes the Base64, decrypts with the same Key and IV, then reads
			/// the whole stream as text. Input that is not valid Base64 throws FormatException, and
			/// cipher data without valid padding throws CryptographicException.
			/// </summary>
			public static string Decrypt(string base64Text)
			{
				byte[] cipherText = System.Convert.FromBase64String(base64Text);
				string plaintext = "";

				using (AesCryptoServiceProvider csp = new AesCryptoServiceProvider())
				{
					csp.Key = Key;
					csp.IV = IV;

					ICryptoTransform decryptor = csp.CreateDecryptor(csp.Key, csp.IV);

					using (MemoryStream msDecrypt = new MemoryStream(cipherText))
					{
						using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
						{
							using (StreamReader srDecrypt = new StreamReader(csDecrypt))
							{
								plaintext = srDecrypt.ReadToEnd();
							}
						}
					}
				}

				return plaintext;
			}
		}

		#endregion
	}
}
