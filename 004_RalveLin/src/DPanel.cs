using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace RalveLin
{
    /// <summary>
    /// A panel holding panel items. Its saved form lists each item's ID and the item in its export
    /// shape (DPanelItem.PanelItemExportData).
    /// </summary>
    public class DPanel : DComponent
    {
        private readonly List<DPanelItem> PanelItemList = new List<DPanelItem>();

        private static readonly XmlSerializer PanelItemSerializer = new XmlSerializer(typeof(DPanelItem.PanelItemExportData));

        public DPanel(DSystem System, string ID, string Name)
        {
            FID = ID;
            FName = Name;
        }

        public int PanelItemCount
        {
            get { lock (PanelItemList) { return PanelItemList.Count; } }
        }

        /// <summary>
        /// A panel has no window state of its own, so the snapshot form is the same as the saved
        /// one.
        /// </summary>
        public string GetPanelXmlString(bool forSnapshot)
        {
            XElement panel = new XElement("Panel");
            lock (PanelItemList)
            {
                foreach (DPanelItem item in PanelItemList)
                {
                    DPanelItem.PanelItemExportData data = new DPanelItem.PanelItemExportData(item.Name, item.ScriptText,
                        item.IsStarterCompatible, item.ScriptName, item.DeviceItems, item.DeviceVariableItems, item.BusItems);
                    StringWriter writer = new StringWriter();
                    PanelItemSerializer.Serialize(writer, data);
                    panel.Add(new XElement("PanelItem", new XAttribute("ID", item.ID), XElement.Parse(writer.ToString())));
                }
            }
            return panel.ToString();
        }

        /// <summary>
        /// Replaces the items by those of the saved form; an empty text gives no items. Items name
        /// their drive units, devices and buses, which are looked up when the item uses them.
        /// </summary>
        public void SetPanelXmlString(string panelXml, DDriveUnits driveUnits, DDevices devices)
        {
            lock (PanelItemList)
            {
                PanelItemList.Clear();
                if (String.IsNullOrEmpty(panelXml))
                {
                    return;
                }

                foreach (XElement element in XElement.Parse(panelXml).Elements("PanelItem"))
                {
                    DPanelItem.PanelItemExportData data = (DPanelItem.PanelItemExportData)PanelItemSerializer.Deserialize(
                        element.Element("PanelItemExportData").CreateReader());
                    DPanelItem item = new DPanelItem(this, (string)element.Attribute("ID"), data.Name);
                    item.IsStarterCompatible = data.IsStarterCompatible;
                    item.ScriptText = data.ScriptText;
                    item.ScriptName = data.ScriptName;
                    // An item list without entries is not written, so it reads back as null.
                    foreach (DPanelItem.DDeviceItem deviceItem in data.DeviceItems ?? new DPanelItem.DDeviceItem[0])
                        item.AddDeviceItem(deviceItem);
                    foreach (DPanelItem.DDeviceVariableItem deviceVariableItem in data.DeviceVariableItems ?? new DPanelItem.DDeviceVariableItem[0])
                        item.AddDeviceVariableItem(deviceVariableItem);
                    foreach (DPanelItem.DBusItem busItem in data.BusItems ?? new DPanelItem.DBusItem[0])
                        item.AddBusItem(busItem);
                    PanelItemList.Add(item);
                }
            }
        }
    }
}
