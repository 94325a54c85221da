using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace RalveLin
{
    /// <summary>
    /// One CAN adapter with its hardware ports. Starting a port may change Type, HardwareID,
    /// HardwareName and PortNumbers to the adapter actually found.
    /// </summary>
    public class DBoard : DComponent
    {
        private DSystem FSystem;
        private string[] portNumbers = new string[0];
        private string numberOfPorts;

        /// <summary>
        /// Filter options read from the board's saved settings, one per port in port order, until
        /// ApplyLoadedFilterSettingsToPorts hands them to the ports.
        /// </summary>
        private List<DHardwarePort.FilterOptionBase> loadedFilterOptions = new List<DHardwarePort.FilterOptionBase>();

        private static readonly XmlSerializer FilterOptionsSerializer = new XmlSerializer(
            typeof(DHardwarePort.FilterOptionBase[]),
            new Type[] { typeof(DHardwarePort.FromToFilterOption), typeof(DHardwarePort.CodeMaskFilterOption) });

        public DSystem System
        {
            get { return FSystem; }
        }

        public BoardType Type { get; set; }

        public string HardwareID { get; set; }

        public string HardwareName { get; set; }

        public DHardwarePorts HardwarePorts { get; }

        /// <summary>
        /// The port numbers the adapter offers. Setting them also sets NumberOfPorts to their
        /// count.
        /// </summary>
        public string[] PortNumbers
        {
            get { return portNumbers; }
            set
            {
                portNumbers = value;
                numberOfPorts = value.Length.ToString();
            }
        }

        /// <summary>
        /// The number of ports as the system file stores it; it follows PortNumbers once they are
        /// set.
        /// </summary>
        public string NumberOfPorts
        {
            get { return numberOfPorts; }
        }

        /// <summary>
        /// Baud rates in kbit/s that a port accepts.
        /// </summary>
        public static string[] CANBaudrates = new string[] { "1000", "800", "500", "250", "125", "100", "20", "10" };

        public DBoard(DSystem System, string ID, string Name, BoardType Type, string HardwareID, string NumberOfPorts, string BoardXml)
        {
            FSystem = System;
            FID = ID;
            FName = Name;
            this.Type = Type;
            this.HardwareID = HardwareID;
            numberOfPorts = NumberOfPorts;
            HardwarePorts = new DHardwarePorts(this);

            if (!String.IsNullOrEmpty(BoardXml))
            {
                loadedFilterOptions.AddRange((DHardwarePort.FilterOptionBase[])FilterOptionsSerializer.Deserialize(new StringReader(BoardXml)));
            }
        }

        /// <summary>
        /// The order of the names must match the BoardType enum, because both lookups go by index.
        /// </summary>
        private static readonly string[] FBoardTypeNames = new string[] { "VectorCAN", "PCAN", "CANopen", "FieldbusEvaPCIe", "FieldbusEvaUsb" };

        public static string BoardTypeName(BoardType boardType)
        {
            return FBoardTypeNames[(int)boardType];
        }

        public static BoardType BoardTypeValue(string boardTypeName)
        {
            for (int i = 0; i < FBoardTypeNames.Length; i++)
            {
                if (FBoardTypeNames[i] == boardTypeName)
                    return (BoardType)i;
            }
            // The name comparison is exact and case-sensitive.
            throw new Exception("Wrong Board Type Name.");
        }

        /// <summary>
        /// PCAN filters by identifier ranges and Vector by code and mask, as
        /// DHardwarePort.SetMessageFilters expects; the other boards have no filter.
        /// </summary>
        public static DHardwarePort.FilterOptionType GetFilterTypeOfBoardType(BoardType boardType)
        {
            switch (boardType)
            {
                case BoardType.PCAN:
                    return DHardwarePort.FilterOptionType.FromTo;
                case BoardType.VectorCAN:
                    return DHardwarePort.FilterOptionType.CodeMask;
                default:
                    return DHardwarePort.FilterOptionType.None;
            }
        }

        private static DHardwarePort.FilterOptionType GetFilterTypeOfFilterOption(DHardwarePort.FilterOptionBase filterOption)
        {
            if (filterOption is DHardwarePort.FromToFilterOption)
                return DHardwarePort.FilterOptionType.FromTo;
            if (filterOption is DHardwarePort.CodeMaskFilterOption)
                return DHardwarePort.FilterOptionType.CodeMask;
            return DHardwarePort.FilterOptionType.None;
        }

        /// <summary>
        /// A new option of a filter type lets every identifier pass; None has no option.
        /// </summary>
        private static DHardwarePort.FilterOptionBase CreateDefaultFilterOption(DHardwarePort.FilterOptionType filterType)
        {
            switch (filterType)
            {
                case DHardwarePort.FilterOptionType.FromTo:
                    return new DHardwarePort.FromToFilterOption();
                case DHardwarePort.FilterOptionType.CodeMask:
                    return new DHardwarePort.CodeMaskFilterOption();
                default:
                    return null;
            }
        }

        /// <summary>
        /// True when every loaded option is missing or equal to a new option of its own type, so
        /// resetting them loses nothing.
        /// </summary>
        public bool AreFilterSettingsDefault()
        {
            foreach (DHardwarePort.FilterOptionBase filterOption in loadedFilterOptions)
            {
                if (filterOption != null && !filterOption.Equals(CreateDefaultFilterOption(GetFilterTypeOfFilterOption(filterOption))))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces the loaded options by default options of this board's filter type, one per
        /// port.
        /// </summary>
        public void ResetBoardFilterSettings()
        {
            loadedFilterOptions.Clear();
            for (int i = 0; i < HardwarePorts.Count; i++)
            {
                loadedFilterOptions.Add(CreateDefaultFilterOption(GetFilterTypeOfBoardType(Type)));
            }
        }

        /// <summary>
        /// Gives each port its loaded option, or a default one when none was loaded for it or it
        /// does not fit the board's filter type. A running port with a filter switched on is
        /// restarted, because filters are applied only when a port starts.
        /// </summary>
        public void ApplyLoadedFilterSettingsToPorts()
        {
            DHardwarePort.FilterOptionType filterType = GetFilterTypeOfBoardType(Type);
            for (int i = 0; i < HardwarePorts.Count; i++)
            {
                DHardwarePort.FilterOptionBase filterOption = i < loadedFilterOptions.Count ? loadedFilterOptions[i] : null;
                if (GetFilterTypeOfFilterOption(filterOption) != filterType)
                {
                    filterOption = CreateDefaultFilterOption(filterType);
                }

                DHardwarePort port = HardwarePorts[i];
                port.FilterOption = filterOption;
                if (port.IsInitialized && filterOption != null && (filterOption.IsStdFilterOn || filterOption.IsExtFilterOn))
                {
                    port.ApplyMessageFilterSettings();
                }
            }
        }

        /// <summary>
        /// The board's settings that no other table holds: the filter options of its ports, in
        /// port order.
        /// </summary>
        public string GetBoardXml(bool forSnapshot)
        {
            DHardwarePort.FilterOptionBase[] filterOptions = new DHardwarePort.FilterOptionBase[HardwarePorts.Count];
            for (int i = 0; i < filterOptions.Length; i++)
            {
                filterOptions[i] = HardwarePorts[i].FilterOption;
            }

            StringWriter writer = new StringWriter();
            FilterOptionsSerializer.Serialize(writer, filterOptions);
            return writer.ToString();
        }

        /// <summary>
        /// A change of one of the ports is passed on as this board's HardwarePort notice.
        /// </summary>
        public void hardwarePort_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(DHardwarePort.HardwarePortStr);
        }
    }
}
