/*
 * A drive unit groups devices of a DSystem and keeps its own DriveUnitData, which SetData and
 * GetData round-trip as SOAP text; before reading, SetData compares the CLR type namespaces in the
 * incoming XML with those a default DriveUnitData produces and refuses any others. The nested
 * DriveUnitGroupModel maps group names to device object-dictionary entries (device name, index,
 * subindex). The on… handlers keep that model in step: DDriveUnitsAndDevices attaches them to each
 * linked device's object dictionary and property changes, and DDriveUnits to the link collection,
 * and each handler updates the model before re-raising the event to its own listeners.
 * GetDriveUnitXml exports the unit and its linked devices as one XML document.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;
using System.Windows.Forms;

using System.Xml.Linq;

using System.Collections.Specialized;

using Timer = System.Windows.Forms.Timer;

namespace RalveLin
{
    public class DDriveUnit : DComponent
    {
        private DSystem FSystem;

        public DSystem System
        {
            get
            {
                return FSystem;
            }
        }

        // Data stored in the system file.
        public DriveUnitData Data;

        /// <summary>
        /// ID and Name go straight into the base fields, so this path skips the uniqueness check in
        /// the Name setter; DDriveUnits.Add checks names itself.
        /// </summary>
        public DDriveUnit(DSystem System, string ID, string Name)
        {
            FSystem = System;
            FID = ID;
            FName = Name;
            Data = new DriveUnitData();
        }

        public override string Name
        {
            get => base.Name;
            set
            {
                // Check if name is unique.
                for (int i = 0; i < FSystem.DriveUnits.Count; ++i)
                {
                    // Compares ignoring case, so "Drive Unit 1" clashes with "drive unit 1"; the
                    // unit itself is skipped by ID, so reassigning its own name passes.
                    if (FSystem.DriveUnits[i].Name.ToUpper() == value.ToUpper() && FSystem.DriveUnits[i].ID != FID)
                    {
                        throw new Exception("Drive unit name is already used.");
                    }
                }
                base.Name = value;
            }
        }

        /// <summary>
        /// An empty string yields a fresh default DriveUnitData; any other text must pass the
        /// namespace check before the SoapFormatter reads it, and a parse failure or a disallowed
        /// namespace throws before Data is assigned, leaving the old Data in place.
        /// </summary>
        public void SetData(string dataStream)
        {
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(dataStream));
            if (ms.Length != 0)
            {
                EnsureDriveUnitDataTypes(dataStream);
                SoapFormatter sf = new SoapFormatter();
                Data = (DriveUnitData)sf.Deserialize(ms);
            }
            else
            {
                Data = new DriveUnitData();
            }
        }

        // Only the CLR type namespaces that DriveUnitData itself serializes to may appear in the data.
        private static void EnsureDriveUnitDataTypes(string dataStream)
        {
            // The allowed set is rebuilt on each call by serializing a default object, so it
            // follows whatever DriveUnitData and its DriveUnitGroupModel write.
            MemoryStream reference = new MemoryStream();
            new SoapFormatter().Serialize(reference, new DriveUnitData());
            HashSet<string> allowed = new HashSet<string>(
                ClrNamespaces(XDocument.Parse(Encoding.ASCII.GetString(reference.ToArray()).TrimEnd('\0'))));

            // TrimEnd('\0') removes zero padding, such as the unused buffer tail that GetData's
            // GetBuffer call can leave on the text.
            foreach (string ns in ClrNamespaces(XDocument.Parse(dataStream.TrimEnd('\0'))))
            {
                if (!allowed.Contains(ns))
                {
                    throw new SerializationException("Drive unit data contains an unexpected type.");
                }
            }
        }

        /// <summary>
        /// Collects the value of every xmlns declaration that points into the CLR schema space, cut
        /// at the first "%2C" (an encoded comma), so only the part before it is compared; for
        /// example "…/nsassem/NS/Asm%2C…" becomes "…/nsassem/NS/Asm".
        /// </summary>
        private static IEnumerable<string> ClrNamespaces(XDocument document)
        {
            return document.Descendants().Attributes()
                .Where(a => a.IsNamespaceDeclaration &&
                            a.Value.StartsWith("http://schemas.microsoft.com/clr/", StringComparison.OrdinalIgnoreCase))
                .Select(a =>
                {
                    int i = a.Value.IndexOf("%2C", StringComparison.OrdinalIgnoreCase);
                    return i < 0 ? a.Value : a.Value.Substring(0, i);
                });
        }

        /// <summary>
        /// A snapshot serializes a copy with fixed position and layout values, so the live Data
        /// keeps its own values, although the copy shares its group model. GetBuffer returns the
        /// stream's whole internal buffer, which can be longer than the bytes written, so the text
        /// may end in NUL characters.
        /// </summary>
        public string GetData(bool forSnapShot)
        {
            DriveUnitData data;
            if (forSnapShot)
            {
                data = (DriveUnitData)Data.Clone();
                data.LocationX = 0;
                data.LocationY = 0;
                data.ZOrder = -1;
                data.Height = 500; // Software limit
                data.Width = 400; // Software limit
                data.WindowState = FormWindowState.Maximized;
            }
            else
            {
                data = Data;
            }

            MemoryStream ms = new MemoryStream();
            SoapFormatter sf = new SoapFormatter();
            sf.Serialize(ms, data);

            return Encoding.UTF8.GetString(ms.GetBuffer());
        }

        /// <summary>
        /// The stored ZOrder; a new DriveUnitData starts at -1.
        /// </summary>
        public override int GetZDeep()
        {
            return Data.ZOrder;
        }

        public event EventHandler<NotifyCollectionChangedEventArgs> Device_ObjectDictionary_CollectionChanged;
        /// <summary>
        /// Attached by DDriveUnitsAndDevices to a linked device's object dictionary; sender must be
        /// that ObjectDictionary, whose Device.Name identifies the entries. Removed items are
        /// dropped from every group, a Replace renames only the first old/new pair in the event, an
        /// Add changes nothing, and the event is forwarded after the switch in every case.
        /// </summary>
        public void onDevice_ObjectDictionary_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        Data.DriveUnitGroupModel.Remove(
                            ((ObjectDictionary)sender).Device.Name,
                            ((ObjectDictionary.CollectionChangedItem)e.OldItems[i]).Index,
                            ((ObjectDictionary.CollectionChangedItem)e.OldItems[i]).SubIndex);
                    }
                    break;
                case NotifyCollectionChangedAction.Replace:
                    Data.DriveUnitGroupModel.RenameIndexSubIndex(
                            ((ObjectDictionary)sender).Device.Name,
                            ((ObjectDictionary.CollectionChangedItem)e.OldItems[0]).Index,
                            ((ObjectDictionary.CollectionChangedItem)e.OldItems[0]).SubIndex,
                            ((ObjectDictionary.CollectionChangedItem)e.NewItems[0]).Index,
                            ((ObjectDictionary.CollectionChangedItem)e.NewItems[0]).SubIndex);
                    break;
                case NotifyCollectionChangedAction.Add:  // Do nothing 
                default:
                    break;
            }
            Device_ObjectDictionary_CollectionChanged?.Invoke(sender, e);
        }

        public event EventHandler<PropertyChangedEventArgs> Device_PropertyChanged;
        /// <summary>
        /// Attached per linked device: when the name property changes, every group entry for the
        /// old name is renamed, which requires the args to be
        /// Notifier.OldNewPropertyChangedEventArgs carrying the old and new names, or the cast
        /// throws. Every property change is then forwarded.
        /// </summary>
        public void onDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == NamePropertyStr)
            {
                Notifier.OldNewPropertyChangedEventArgs arg = (Notifier.OldNewPropertyChangedEventArgs)e;

                Data.DriveUnitGroupModel.RenameDevice((string)arg.OldProperty, (string)arg.NewProperty);
            }
            Device_PropertyChanged?.Invoke(sender, e);
        }

        public event EventHandler<NotifyCollectionChangedEventArgs> DriveUnitsAndDevices_CollectionChanged;
        /// <summary>
        /// DDriveUnits.Add subscribes this for every drive unit, so each unit sees every link
        /// change in the system and forwards only those whose link names this unit. Each event must
        /// carry exactly one link, since Single throws on zero or several; list stays null for
        /// actions other than Add, Replace and Remove.
        /// </summary>
        public void onDriveUnitsAndDevices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            IList list = null;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Replace:
                    list = e.NewItems;
                    break;
                case NotifyCollectionChangedAction.Remove:
                    list = e.OldItems;
                    break;
                default:
                    break;
            }
            // Remove devices from group if removed from drive unit.

            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                // Runs on this unit's group model before the ownership test, so every subscribed
                // unit drops that device's entries; the device must still be in System.Devices for
                // its name to be found.
                Data.DriveUnitGroupModel.RemoveDevice(System.Devices[e.OldItems.Cast<DDriveUnitsAndDevicesData>().Single().DeviceID].Name);
            }

            if (list.Cast<DDriveUnitsAndDevicesData>().Single().DriveUnitID == ID)
            {
                DriveUnitsAndDevices_CollectionChanged?.Invoke(sender, e);
            }
        }

        /// <summary>
        /// Builds a DriveUnit element named after this unit and appends, for each linked device,
        /// the device's raw XML with its name attribute set to the device's current name; the
        /// declaration is prepended by hand because XElement.ToString leaves it out.
        /// </summary>
        public string GetDriveUnitXml()
        {
            XElement driveUnitXElement = new XElement("DriveUnit");
            driveUnitXElement.SetAttributeValue("name", this.Name);

            List<DDriveUnitsAndDevicesData> deviceLinks = System.DriveUnitsAndDevices.SelectDevices(this.ID);

            for (int i = 0; i < deviceLinks.Count; i++)
            {
                XElement deviceXElement = System.Devices[deviceLinks[i].DeviceID].GetRawDeviceXml();
                deviceXElement.SetAttributeValue("name", System.Devices[deviceLinks[i].DeviceID].Name);
                driveUnitXElement.Add(deviceXElement);
            }

            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" + driveUnitXElement.ToString();
        }

        // DriveUnitGroup is part of drive unit data.
        [Serializable()]
        public class DriveUnitGroupModel : ISerializable
        {
            /// <summary>
            /// Written first on serialization; the reading constructor moves past its value without
            /// using it.
            /// </summary>
            private static int version = 1;

            /// <summary>
            /// Group name to entries. Add creates a group only together with its first entry, and
            /// the removal methods delete any group they leave empty.
            /// </summary>
            private Dictionary<string, List<DriveUnitGroupEntry>> model;

            /// <summary>
            /// Reads by position, not by name, in the exact order GetObjectData writes: version
            /// (ignored), the entry count, then five strings per entry. After the MoveNext before
            /// the loop the enumerator sits on the first entry's group name, and each pass reads
            /// five values and ends on the next entry's group; two entries give 2 + 2×5 = 12
            /// values.
            /// </summary>
            public DriveUnitGroupModel(SerializationInfo info, StreamingContext context)
            {
                model = new Dictionary<string, List<DriveUnitGroupEntry>>();

                SerializationInfoEnumerator enumerator = info.GetEnumerator();
                enumerator.MoveNext();
                Convert.ToInt32(enumerator.Value);

                enumerator.MoveNext();
                var length = Convert.ToInt32(enumerator.Value);
                enumerator.MoveNext();
                for (int i = 0; i < length; i++)
                {
                    string groupName     = Convert.ToString(enumerator.Value);
                    enumerator.MoveNext();
                    string deviceName    = Convert.ToString(enumerator.Value);
                    enumerator.MoveNext();
                    string index         = Convert.ToString(enumerator.Value);
                    enumerator.MoveNext();
                    string subIndex      = Convert.ToString(enumerator.Value);
                    enumerator.MoveNext();
                    string name          = Convert.ToString(enumerator.Value);
                    enumerator.MoveNext();

                    Add(groupName, deviceName, index, subIndex, name);
                }
            }

            /// <summary>
            /// Flattens all groups into one sequence: the count is the sum of the group sizes, and
            /// each value's key is made distinct by group name and item position, for example
            /// "driveUnitGroup_A_Item_0_Group" for group "A", item 0; the reader ignores the keys
            /// and uses only the order.
            /// </summary>
            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("version", version);
                int length = 0;
                foreach (List<DriveUnitGroupEntry> el in model.Values)
                {
                    length += el.Count;
                }
                info.AddValue("deviceItemsLength", length);
                foreach (string groupName in model.Keys)
                {
                    for (int j = 0; j < model[groupName].Count; ++j)
                    {
                        info.AddValue("driveUnitGroup_" + groupName + "_Item_" + j.ToString() + "_Group", groupName);
                        info.AddValue("driveUnitGroup_" + groupName + "_Item_" + j.ToString() + "_Device", model[groupName][j].DeviceName);
                        info.AddValue("driveUnitGroup_" + groupName + "_Item_" + j.ToString() + "_Index", model[groupName][j].Index);
                        info.AddValue("driveUnitGroup_" + groupName + "_Item_" + j.ToString() + "_SubIndex", model[groupName][j].SubIndex);
                        info.AddValue("driveUnitGroup_" + groupName + "_Item_" + j.ToString() + "_Name", model[groupName][j].Name);
                    }
                }
            }

            /// <summary>
            /// One object-dictionary reference inside a group; Name is a cached display name that
            /// UpdateNameProperty fills from the device's object dictionary.
            /// </summary>
            public class DriveUnitGroupEntry
            {
                public DriveUnitGroupEntry(string deviceName, string index, string subIndex)
                {
                    DeviceName  = deviceName;
                    Index       = index;
                    SubIndex    = subIndex;
                    Name = null;        // Made a separate function for updating Name property from objdic to avoid file reading/parsing in the future.
                }

                public DriveUnitGroupEntry()
                {
                }

                public string DeviceName { get; set; }
                public string Index { get; set; }
                public string SubIndex { get; set; }
                public string Name { get; set; }
            }

            public DriveUnitGroupModel()
            {
                model = new Dictionary<string, List<DriveUnitGroupEntry>>();
            }

            public IEnumerable<string> GetGroupNames()
            {
                return model.Keys;
            }

            public IEnumerable<DriveUnitGroupEntry> GetEntries(string groupName)
            {
                // Returns the live list and throws KeyNotFoundException for an unknown group name.
                return model[groupName];
            }

            /// <summary>
            /// Creates the group on first use; an identical entry already present is not rejected,
            /// and IsExists can tell whether one is there.
            /// </summary>
            public void Add(string groupName, string deviceName, string index, string subIndex, string name = null)
            {
                if (!model.ContainsKey(groupName))
                {
                    model.Add(groupName, new List<DriveUnitGroupEntry>());
                }
                model[groupName].Add(new DriveUnitGroupEntry()
                {
                    DeviceName = deviceName,
                    Index = index,
                    SubIndex = subIndex,
                    Name = name
                });
            }

            public void RemoveGroup(string groupName)
            {
                model.Remove(groupName);
            }

            public void Remove(string deviceName, string index, string subIndex)
            {
                // The key list is copied first because the inner Remove can delete a group key,
                // and changing the dictionary while enumerating model.Keys would throw.
                foreach (string groupName in model.Keys.ToList())
                {
                    Remove(groupName, deviceName, index, subIndex);
                }
            }

            public void RemoveDevice(string deviceName)
            {
                // Emptied groups are collected and deleted after the loop, since removing keys
                // while enumerating model.Keys would throw.
                List<string> groupsToRemove = new List<string>();
                foreach (string groupName in model.Keys)
                {
                    for (int i = model[groupName].Count - 1; i >= 0; i--)
                    {
                        if (model[groupName][i].DeviceName == deviceName)
                        {
                            model[groupName].RemoveAt(i);
                        }
                    }

                    if (model[groupName].Count == 0)
                    {
                        groupsToRemove.Add(groupName);
                    }
                }

                foreach (string groupName in groupsToRemove)
                {
                    model.Remove(groupName);
                }
            }

            /// <summary>
            /// Throws KeyNotFoundException for an unknown group; removes all matching entries and
            /// deletes the group when its last entry goes.
            /// </summary>
            public void Remove(string groupName, string deviceName, string index, string subIndex)
            {
                for (int i = model[groupName].Count - 1; i >= 0; i--)
                {
                    if (model[groupName][i].DeviceName == deviceName &&
                        model[groupName][i].Index == index &&
                        model[groupName][i].SubIndex == subIndex)
                    {
                        model[groupName].RemoveAt(i);
                    }
                }
                if (model[groupName].Count == 0)
                {
                    model.Remove(groupName);
                }
            }

            public bool IsExists(string groupName, string deviceName, string index, string subIndex)
            {
                // The key test comes first, so the indexer is reached only for an existing group.
                return model.Keys
                    .FirstOrDefault(g => g == groupName) != null &&
                    model[groupName]
                    .Any(e => e.DeviceName == deviceName &&
                         e.Index == index &&
                         e.SubIndex == subIndex);
            }

            /// <summary>
            /// Changes at most one entry per group, the first match found.
            /// </summary>
            public void RenameEntry(string deviceName, string oldIndex, string oldSubIndex, string newIndex, string newSubIndex)
            {
                foreach (string groupName in model.Keys)
                {
                    DriveUnitGroupEntry entry = model[groupName]
                        .FirstOrDefault(e => e.DeviceName == deviceName && e.Index == oldIndex && e.SubIndex == oldSubIndex);
                    if (entry != null)
                    {
                        entry.Index = newIndex;
                        entry.SubIndex = newSubIndex;
                    }
                }
            }

            public void RenameDevice(string oldDeviceName, string newDeviceName)
            {
                foreach (string groupName in model.Keys)
                {
                    for (int i = 0; i < model[groupName].Count; i++)
                    {
                        if (model[groupName][i].DeviceName == oldDeviceName)
                        {
                            model[groupName][i].DeviceName = newDeviceName;
                        }
                    }
                }
            }

            /// <summary>
            /// Same effect as RenameEntry: the first matching entry in each group gets the new
            /// index and subindex.
            /// </summary>
            public void RenameIndexSubIndex(string deviceName, string oldIndex, string oldSubIndex, string newIndex, string newSubIndex)
            {
                foreach (string groupName in model.Keys)
                {
                    for (int i = 0; i < model[groupName].Count; i++)
                    {
                        if (model[groupName][i].DeviceName == deviceName &&
                            model[groupName][i].Index == oldIndex &&
                            model[groupName][i].SubIndex == oldSubIndex)
                        {
                            model[groupName][i].Index = newIndex;
                            model[groupName][i].SubIndex = newSubIndex;
                            break;  // Should only be one of these in a group.
                        }
                    }
                }
            }

            /// <summary>
            /// Fills each entry's Name from its device's object-dictionary row; the device must
            /// exist under that name and the query must return at least one row, since Rows[0] is
            /// read.
            /// </summary>
            public void UpdateNameProperty(DDevices devices)
            {
                foreach (string groupName in model.Keys)
                {
                    for (int i = 0; i < model[groupName].Count; i++)
                    {
                        global::System.Data.DataTable objDic = devices.DeviceByName(model[groupName][i].DeviceName).ObjectDictionary.Select(
                            model[groupName][i].Index,
                            model[groupName][i].SubIndex);
                        model[groupName][i].Name = objDic.Rows[0]["name"].ToString();
                    }
                }
            }
        }

        // Data stored in the system file
        [Serializable()]
        public class DriveUnitData : ISerializable, ICloneable
        {
            /// <summary>
            /// Written first; the reading constructor ignores the stored value, so a loaded object
            /// keeps 1.
            /// </summary>
            private int version = 1;
            public int Version
            {
                get
                {
                    return version;
                }
            }

            public int LocationX { get; set; }

            public int LocationY { get; set; }

            public int ZOrder { get; set; }

            public int Height { get; set; }

            public int Width { get; set; }

            public FormWindowState WindowState { get; set; }

            // Which tab page is visible.
            public int SelectedTabPage { get; set; }

            public DriveUnitGroupModel DriveUnitGroupModel { get; set; }
            
            public short TimerOD { get; set; }

            /// <summary>
            /// Defaults for a new drive unit; EnsureDriveUnitDataTypes also serializes this state
            /// as its reference.
            /// </summary>
            public DriveUnitData()
            {
                Height = 800;
                Width = 1000;
                ZOrder = -1;
                WindowState = FormWindowState.Maximized;
                SelectedTabPage = 0;
                DriveUnitGroupModel = new DriveUnitGroupModel();
                TimerOD = 5;
            }

            /// <summary>
            /// The first eight values (version, which is skipped, then the layout values and
            /// SelectedTabPage) are read by position in GetObjectData's order, so adding or
            /// reordering a plain value needs the same change in both methods; WindowState comes
            /// back from the enum name written as text.
            /// </summary>
            public DriveUnitData(SerializationInfo info, StreamingContext context)
            {
                SerializationInfoEnumerator enumerator = info.GetEnumerator();

                enumerator.MoveNext();
                Convert.ToInt32(enumerator.Value);

                enumerator.MoveNext();
                LocationX = Convert.ToInt32(enumerator.Value);
                enumerator.MoveNext();
                LocationY = Convert.ToInt32(enumerator.Value);
                enumerator.MoveNext();
                ZOrder = Convert.ToInt32(enumerator.Value);
                enumerator.MoveNext();
                Height = Convert.ToInt32(enumerator.Value);
                enumerator.MoveNext();
                Width = Convert.ToInt32(enumerator.Value);

                enumerator.MoveNext();
                WindowState = (FormWindowState)Enum.Parse(typeof(FormWindowState), Convert.ToString(enumerator.Value));
                enumerator.MoveNext();
                SelectedTabPage = Convert.ToInt32(enumerator.Value);

                // These two are read by name: Mono's SoapFormatter lists a member that refers to
                // another object after the plain values, so its position differs there.
                enumerator.MoveNext();
                DriveUnitGroupModel = (DriveUnitGroupModel)info.GetValue("driveUnitGroupModel", typeof(DriveUnitGroupModel));

                enumerator.MoveNext();
                TimerOD = info.GetInt16("timerOD");

                enumerator.MoveNext();
            }

            /// <summary>
            /// windowState is written as its name, such as "Maximized", and timerOD as a short so
            /// that GetInt16 reads it back.
            /// </summary>
            void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("version", version);

                info.AddValue("locationX", LocationX);
                info.AddValue("locationY", LocationY);
                info.AddValue("zOrder", ZOrder);
                info.AddValue("height", Height);
                info.AddValue("width", Width);
                info.AddValue("windowState", WindowState.ToString());
                info.AddValue("selectedTabPage", SelectedTabPage);

                info.AddValue("driveUnitGroupModel", DriveUnitGroupModel);

                info.AddValue("timerOD", TimerOD);
            }

            /// <summary>
            /// Copies every value, but DriveUnitGroupModel is assigned by reference, so the clone
            /// and the original share one group model.
            /// </summary>
            public object Clone()
            {
                DriveUnitData data = new DriveUnitData()
                {
                    LocationX = LocationX,
                    LocationY = LocationY,
                    ZOrder = ZOrder,
                    Height = Height,
                    Width = Width,
                    WindowState = WindowState,
                    SelectedTabPage = SelectedTabPage,
                    DriveUnitGroupModel = DriveUnitGroupModel,
                    TimerOD = TimerOD
                };
                return data;
            }
        }
    }
}
