using System;
using System.ComponentModel;

namespace RalveLin
{
    /// <summary>
    /// A CAN network with its protocol. It hands its devices' requests to the port of the board it
    /// is linked to, and responses and received frames to the devices on it.
    /// </summary>
    public class DBus : DComponent
    {
        /// <summary>
        /// Name of the notice a bus raises when one of its devices changed.
        /// </summary>
        public const string DevicePropertyStr = "Device";

        private DSystem FSystem;
        private ProtocolType FType;

        /// <summary>
        /// A bus has no settings besides its name and protocol, so the stored text is kept as it
        /// was loaded and written back unchanged.
        /// </summary>
        private string FBusXml = "";

        public DSystem System
        {
            get { return FSystem; }
        }

        public ProtocolType Type
        {
            get { return FType; }
        }

        public DBus(DSystem System, string ID, string Name, ProtocolType Type)
        {
            FSystem = System;
            FID = ID;
            FName = Name;
            FType = Type;
        }

        /// <summary>
        /// The order of the names must match the ProtocolType enum, because both lookups go by
        /// index.
        /// </summary>
        private static readonly string[] FProtocolTypeNames = new string[] { "None", "CANOpen" };

        public static string ProtocolTypeName(ProtocolType protocolType)
        {
            return FProtocolTypeNames[(int)protocolType];
        }

        public static ProtocolType ProtocolTypeValue(string protocolTypeName)
        {
            for (int i = 0; i < FProtocolTypeNames.Length; i++)
            {
                if (FProtocolTypeNames[i] == protocolTypeName)
                    return (ProtocolType)i;
            }
            // The name comparison is exact and case-sensitive.
            throw new Exception("Wrong Protocol Type Name.");
        }

        public string GetBusXml(bool forSnapshot)
        {
            return FBusXml;
        }

        public void SetBusXml(string busXml)
        {
            FBusXml = busXml;
        }

        /// <summary>
        /// A request goes to the port of the first board port linked to this bus. Without one it
        /// becomes a NoBoard response and false is returned, so the sending device handles it on
        /// its own thread. Anything else is handed to the devices on this bus.
        /// </summary>
        public bool AddCommPar(DCommPar dCommPar)
        {
            if (dCommPar.CommParMode != DCommParMode.Request)
            {
                return FSystem.Devices.SendCommPar(dCommPar, FID);
            }

            dCommPar.BusID = FID;
            dCommPar.ProtocolType = FType;

            DHardwarePort port = null;
            DBusesAndBoardsData[] links = FSystem.BusesAndBoards.SelectBoards(FID);
            if (links.Length > 0)
            {
                int boardIndex = FSystem.Boards.IndexOf(links[0].BoardID);
                if (boardIndex != -1)
                {
                    DHardwarePorts ports = FSystem.Boards[boardIndex].HardwarePorts;
                    int portIndex = ports.IndexOf(links[0].PortNo);
                    if (portIndex != -1)
                    {
                        port = ports[portIndex];
                    }
                }
            }

            if (port == null)
            {
                switch (dCommPar.CommParType)
                {
                    case DCommParType.OD:
                        dCommPar.OD.NoBoard();
                        break;
                    case DCommParType.SMA:
                        dCommPar.SMA.NoBoard();
                        break;
                    case DCommParType.PDO:
                        dCommPar.PDO.NoBoard();
                        break;
                    case DCommParType.RTR:
                        dCommPar.RTR.NoBoard();
                        break;
                }
                dCommPar.CommParMode = DCommParMode.Response;
                return false;
            }

            dCommPar.BoardID = port.Board.ID;
            dCommPar.PortNo = port.PortNo;
            port.DCommQueue.Add(dCommPar);
            return true;
        }

        /// <summary>
        /// A change of a device on this bus is passed on as this bus's Device notice. The devices'
        /// own Bus notices are not passed back, so the two never call each other in a loop.
        /// </summary>
        public void device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != DDevice.BusPropertyStr)
            {
                OnPropertyChanged(DevicePropertyStr);
            }
        }
    }
}
