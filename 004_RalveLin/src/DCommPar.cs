/*
 * Each DCommPar is one communication request and its result. It is addressed by control, device,
 * bus, board, port and node IDs, and carries four payloads: OD and SMA tables, and PDO and RTR
 * records. Callers queue work through the OD and SMA Add helpers, which start every row with
 * response None. When an exchange cannot run, the NoBus, NoBoard, BadBoard, NoProtocol and
 * PortOffline methods mark the pending work as Error and attach a message. GetCANOpenAbortCode
 * turns a numeric SDO abort code into readable text, and Copy duplicates the addressing and both
 * tables for a new exchange.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace RalveLin
{
    /// <summary>
    /// The string ID fields start empty rather than null, so comparisons such as ControlID lookups
    /// in DControls.SendCommPar work on a fresh instance.
    /// </summary>
    public class DCommPar
    {

        public string ControlID = "";
        public string DeviceID = "";
        public string BusID = "";
        public string BoardID = "";
        public string PortNo = "";
        public DCommParType CommParType;
        public DateTime TimeStamp;
        public bool IsTypeExtended;
        public CANMsg.CANMessageType CANMsgType;
        public int NodeID;
        public ProtocolType ProtocolType;
        public DCommParMode CommParMode;
        public OD OD;
        public SMA SMA;
        public PDO PDO;
        public RTR RTR;
        public DCommParAbort IsAborted;

        /// <summary>
        /// DControl.AddCommPar passes this record to a RalveLin.D.TraceStM when Tag holds one. Any
        /// other value, including null, is ignored there.
        /// </summary>
        public object Tag = null;

        /// <summary>
        /// New records get a standard, non-extended Data message type. OD and SMA each get a
        /// back-reference to this owner, and PDO and RTR start with response OK.
        /// </summary>
        public DCommPar(DCommParType CommParType)
        {
            this.CommParType = CommParType;
            this.IsTypeExtended = false;
            CANMsgType = CANMsg.CANMessageType.Data;
            OD = new OD(this);
            SMA = new SMA(this);
            PDO = new PDO();
            RTR = new RTR();
        }

        /// <summary>
        /// Copies the addressing fields, CommParMode and ProtocolType, and gives the copy its own
        /// OD and SMA tables. TimeStamp, IsTypeExtended, CANMsgType, IsAborted and Tag take the
        /// constructor or type defaults, and PDO and RTR are fresh instances rather than copies.
        /// </summary>
        public DCommPar Copy()
        {
            return new DCommPar(this.CommParType)
            {
                ControlID = this.ControlID,
                DeviceID = this.DeviceID,
                NodeID = this.NodeID,
                BusID = this.BusID,
                ProtocolType = this.ProtocolType,
                BoardID = this.BoardID,
                PortNo = this.PortNo,
                CommParMode = this.CommParMode,
                OD = this.OD.Copy(),
                SMA = this.SMA.Copy()
            };
        }
        
        /// <summary>
        /// Known abort codes map to fixed messages that show the code in two 16-bit halves. Any
        /// other value falls through to the default branch, so the method never throws for an
        /// unknown code.
        /// </summary>
        public string GetCANOpenAbortCode(uint AbortCode)
        {
            switch (AbortCode)
            {
                case 0x5030000:
                    return "0x0503 0000 - Toggle bit not alternated.";
                case 0x5040000:
                    return "0x0504 0000 - SDO protocol timed out.";
                case 0x5040001:
                    return "0x0504 0001 - Client/server command specifier not valid or unknown.";
                case 0x5040002:
                    return "0x0504 0002 - Invalid block size (block mode only).";
                case 0x5040003:
                    return "0x0504 0003 - Invalid sequence number (block mode only).";
                case 0x5040004:
                    return "0x0504 0004 - CRC error (block mode only).";
                case 0x5040005:
                    return "0x0504 0005 - Out of memory.";
                case 0x6010000:
                    return "0x0601 0000 - Unsupported access to an object.";
                case 0x6010001:
                    return "0x0601 0001 - Attempt to read a write only object.";
                case 0x6010002:
                    return "0x0601 0002 - Attempt to write a read only object.";
                case 0x6020000:
                    return "0x0602 0000 - Object does not exist in the object dictionary.";
                case 0x6040041:
                    return "0x0604 0041 - Object cannot be mapped to the PDO.";
                case 0x6040042:
                    return "0x0604 0042 - The number and length of the objects to be mapped would exceed PDO length.";
                case 0x6040043:
                    return "0x0604 0043 - General parameter incompatibility reason.";
                case 0x6040047:
                    return "0x0604 0047 - General internal incompatibility in the device.";
                case 0x6060000:
                    return "0x0606 0000 - Access failed due to an hardware error.";
                case 0x6070010:
                    return "0x0607 0010 - Data type does not match, length of service parameter does not match.";
                case 0x6070012:
                    return "0x0607 0012 - Data type does not match, length of service parameter too high.";
                case 0x6070013:
                    return "0x0607 0013 - Data type does not match, length of service parameter too low.";
                case 0x6090011:
                    return "0x0609 0011 - Sub-index does not exist.";
                case 0x6090030:
                    return "0x0609 0030 - Value range of parameter exceeded (only for write access).";
                case 0x6090031:
                    return "0x0609 0031 - Value of parameter written too high.";
                case 0x6090032:
                    return "0x0609 0032 - Value of parameter written too low.";
                case 0x6090036:
                    return "0x0609 0036 - Maximum value is less than minimum value.";
                case 0x8000000:
                    return "0x0800 0000 - General error.";
                case 0x8000020:
                    return "0x0800 0020 - Data cannot be transferred or stored to the application.";
                case 0x8000021:
                    return "0x0800 0021 - Data cannot be transferred or stored to the application because of local control.";
                case 0x8000022:
                    return "0x0800 0022 - Data cannot be transferred or stored to the application because of the present device state.";
                case 0x8000023:
                    return "0x0800 0023 - Object dictionary dynamic generation fails or no object dictionary is present (e.g. object dictionary is generated from file and generation fails because of an file error).";

                default:

                    // Pads the hex text to eight digits so it can be split into halves. For
                    // example, 0x5030001 gives "5030001" (7 digits), one zero of padding and then
                    // "0x05030001", which is printed as "0x0503 0001". A uint never has more than
                    // 8 hex digits, so the pad length is never negative.
                    string hexCode = AbortCode.ToString("X"); hexCode = "0x" + "00000000".Substring(0, 8 - hexCode.Length) + hexCode;
                    return string.Format("Unknown abort code: {0} {1}", hexCode.Substring(0, 6), hexCode.Substring(6, 4));
            }            
        }


    }

    /// <summary>
    /// Holds object dictionary requests as rows of a string-typed DataTable. Each row carries
    /// index, sub-index, value, data type, request kind, response kind, timeouts and a message.
    /// </summary>
    public class OD
    {
        public bool NeedComm = true;
        private DCommPar DCommPar;

        /// <summary>
        /// Every column is System.String. Enum values are stored by name and parsed back with
        /// Enum.Parse, as Error does.
        /// </summary>
        public DataTable tbl;


        public OD(DCommPar DCommPar)
        {
            this.DCommPar = DCommPar;

            tbl = new DataTable();
            string[] clms = new string[] { "RowID", "Index", "SubIndex", "Value", "ODDataType", "ODRequestType", "ODResponseType", "TimeOutMs", "Message", "ExtRowID","timeOutAtBegin","timeOutAtEnd"};

            for (int rr = 0; rr < clms.Length; rr++)
            {
                tbl.Columns.Add(clms[rr], System.Type.GetType("System.String"));
            }
        }

        /// <summary>
        /// Tells numeric OD data types from string types. The unsigned, signed and REAL32 members
        /// listed are numeric, and the two string members are not.
        /// </summary>
        public static bool isNumeric(ODDataType ODDataType)
        {
            switch (ODDataType)
            {
                case ODDataType.UNSIGNED8:
                case ODDataType.UNSIGNED16:
                case ODDataType.UNSIGNED32:
                case ODDataType.UNSIGNED64:
                case ODDataType.INT8:
                case ODDataType.INT16:
                case ODDataType.INT32:
                case ODDataType.REAL32:
                    return true;
                case ODDataType.UNICODE_STRING:
                case ODDataType.VISIBLE_STRING:                   
                    return false;
                default:
                    // Any other member counts as numeric only if it is non-negative and lies below
                    // both string members in enum order. Every other value throws.
                    if (ODDataType >= 0 && ODDataType < ODDataType.UNICODE_STRING && ODDataType < ODDataType.VISIBLE_STRING)
                    {
                        return true;
                    }
                    throw (new Exception("Wrong Data Type."));
            }
        }


        /// <summary>
        /// Shortcut for request kinds without timeout bounds; it stores "0" for both timeOutAtBegin
        /// and timeOutAtEnd.
        /// </summary>
        private void Add(string Index, string SubIndex, string Value, ODDataType ODDataType, ODRequestType ODRequestType, string TimeOutMs, string ExtRowID)
        {
            Add(Index, SubIndex, Value, ODDataType, ODRequestType, TimeOutMs, ExtRowID,"0","0");
        }

        /// <summary>
        /// Appends one request row with a new uppercase GUID as RowID, a response type of None, and
        /// Message left unset. AcceptChanges runs after each add, so every row sits in the
        /// Unchanged state.
        /// </summary>
        public void Add(string Index, string SubIndex, string Value, ODDataType ODDataType, ODRequestType ODRequestType, string TimeOutMs, string ExtRowID,string timeOutAtBegin, string timeOutAtEnd)
        {
            DataRow row = tbl.NewRow();
            row.BeginEdit();
            row["RowID"] = Guid.NewGuid().ToString().ToUpper();
            row["Index"] = Index;
            row["SubIndex"] = SubIndex;
            // DataTable column lookup is case-insensitive when the name is unambiguous, so "value"
            // writes the Value column.
            row["value"] = Value;
            row["ODDataType"] = ODDataType.ToString();
            row["ODRequestType"] = ODRequestType.ToString();
            row["ODResponseType"] = ODResponseType.None.ToString();
            row["TimeOutMs"] = TimeOutMs;
            row["ExtRowID"] = ExtRowID;
            row["timeOutAtBegin"] = timeOutAtBegin;
            row["timeOutAtEnd"] = timeOutAtEnd;
            row.EndEdit();
            tbl.Rows.Add(row);
            tbl.AcceptChanges();
        }

        /// <summary>
        /// Both read variants store an empty Value for the response to fill. They differ only in
        /// the request kind they record.
        /// </summary>
        public void AddReadFromBusToTable(string Index, string SubIndex, ODDataType defaultODDataType, string TimeOutMs, string timeOutAtBegin, string timeOutAtEnd,string ExtRowID)
        {
            Add(Index, SubIndex, "", defaultODDataType, ODRequestType.ReadFromBusToTable,TimeOutMs,ExtRowID,timeOutAtBegin,timeOutAtEnd);
        }
        public void AddReadFromBus(string Index, string SubIndex, ODDataType defaultODDataType, string TimeOutMs, string timeOutAtBegin, string timeOutAtEnd, string ExtRowID)
        {
            Add(Index, SubIndex, "", defaultODDataType, ODRequestType.ReadFromBus, TimeOutMs, ExtRowID,timeOutAtBegin,timeOutAtEnd);
        }

        /// <summary>
        /// Records a write with an empty Value and zero timeout bounds. The write variant below
        /// takes its Value from the caller.
        /// </summary>
        public void AddWriteTableToBus(string Index, string SubIndex, ODDataType defaultODDataType, string TimeOutMs, string ExtRowID)
        {
            Add(Index, SubIndex, "", defaultODDataType, ODRequestType.WriteTableToBus,TimeOutMs,ExtRowID);
        }

        public void AddWriteToBus(string Index, string SubIndex, string Value, ODDataType defaultODDataType, string TimeOutMs, string ExtRowID)
        {
            Add(Index, SubIndex, Value, defaultODDataType, ODRequestType.WriteToBus,TimeOutMs,ExtRowID);
        }

        /// <summary>
        /// Stores a status entry as a UNICODE_STRING WriteToBus row, with empty timeout and
        /// ExtRowID and the private overload's "0" bounds.
        /// </summary>
        public void AddStatus(string Index, string SubIndex, string value)
        {
            Add(Index, SubIndex, value, ODDataType.UNICODE_STRING, ODRequestType.WriteToBus, "", "");
        }

        /// <summary>
        /// Marks every row whose request kind is one of the four read or write kinds as Error and
        /// stores the text in Message. Rows with any other kind keep their response. The helpers
        /// below only choose the message text.
        /// </summary>
        public void Error(string Error)
        {
            for (int rr = 0; rr < tbl.Rows.Count; rr++)
            {
                // The request kind is read back from its stored name. Enum.Parse throws if the
                // column holds a name that ODRequestType does not define.
                ODRequestType odRequestType = (ODRequestType)Enum.Parse(typeof(ODRequestType), CTool.ToString(tbl.Rows[rr]["ODRequestType"]));
                switch (odRequestType)
                {
                    case ODRequestType.ReadFromBusToTable:
                    case ODRequestType.ReadFromBus:
                    case ODRequestType.WriteTableToBus:
                    case ODRequestType.WriteToBus:
                        tbl.Rows[rr].BeginEdit();
                        tbl.Rows[rr]["ODResponseType"] = ODResponseType.Error.ToString();
                        tbl.Rows[rr]["Message"] = Error;
                        tbl.Rows[rr].EndEdit();
                        break;
                }
            }
            tbl.AcceptChanges();
        }

        public void NoBus()
        {
            Error("No Bus!");
        }

        public void NoBoard()
        {
            Error("No Board!");
        }

        public void BadBoard()
        {
            Error("Bus protocol is incompatible with Board Type!");
        }

        public void NotInit()
        {
            Error("Bus is not initialized! Possible cause: driver is not installed.");
        }

        public void NoProtocol()
        {
            Error("Protocol: None!");
        }

        /// <summary>
        /// The new OD first builds an empty table, which the copied table (schema and rows) then
        /// replaces. It keeps the same owner reference as this instance.
        /// </summary>
        public OD Copy()
        {
            return new OD(this.DCommPar)
            {
                tbl = this.tbl.Copy()
            };
        }

        public void PortOffline()
        {
            Error("Port is in offline mode!");
        }
    }



    /// <summary>
    /// Holds memory-address requests as string rows, in the same way as OD, but with Address
    /// instead of index, sub-index and timeouts.
    /// </summary>
    public class SMA
    {
        public bool NeedComm = true;
        private DCommPar DCommPar;

        public DataTable tbl;


        public SMA(DCommPar DCommPar)
        {

            this.DCommPar = DCommPar;

            tbl = new DataTable();
            string[] clms = new string[] { "RowID", "Address", "Value", "SMADataType", "SMARequestType", "SMAResponseType", "Message" };

            for (int rr = 0; rr < clms.Length; rr++)
            {
                tbl.Columns.Add(clms[rr], System.Type.GetType("System.String"));
            }
        }

        /// <summary>
        /// Each row gets an uppercase GUID RowID and response None, and changes are accepted at
        /// once. Message stays unset until Error fills it.
        /// </summary>
        public void Add(string Address, string Value, SMADataType SMADataType, SMARequestType SMARequestType)
        {
            DataRow row = tbl.NewRow();
            row.BeginEdit();
            row["RowID"] = Guid.NewGuid().ToString().ToUpper();
            row["Address"] = Address;
            row["value"] = Value;
            row["SMADataType"] = SMADataType.ToString();
            row["SMARequestType"] = SMARequestType.ToString();
            row["SMAResponseType"] = SMAResponseType.None.ToString();
            row.EndEdit();
            tbl.Rows.Add(row);
            tbl.AcceptChanges();
        }

        public void AddReadFromBusToTable(string Address, SMADataType defaultSMADataType)
        {
            Add(Address, "", defaultSMADataType, SMARequestType.ReadFromBusToTable);
        }
        public void AddReadFromBus(string Address, SMADataType defaultSMADataType)
        {
            Add(Address, "", defaultSMADataType, SMARequestType.ReadFromBus);
        }

        public void AddWriteTableToBus(string Address, SMADataType defaultSMADataType)
        {
            Add(Address, "", defaultSMADataType, SMARequestType.WriteTableToBus);
        }

        public void AddWriteToBus(string address, string Value, SMADataType SMADataType)
        {
            Add(address, Value, SMADataType, SMARequestType.WriteToBus);
        }

        /// <summary>
        /// Works like OD.Error. Rows of the four read or write kinds get response Error and the
        /// given message, and an unknown stored kind makes Enum.Parse throw.
        /// </summary>
        public void Error(string Error)
        {
            for (int rr = 0; rr < tbl.Rows.Count; rr++)
            {
                SMARequestType sMARequestType = (SMARequestType)Enum.Parse(typeof(SMARequestType), CTool.ToString(tbl.Rows[rr]["SMARequestType"]));
                switch (sMARequestType)
                {
                    case SMARequestType.ReadFromBusToTable:
                    case SMARequestType.ReadFromBus:
                    case SMARequestType.WriteTableToBus:
                    case SMARequestType.WriteToBus:
                        tbl.Rows[rr].BeginEdit();
                        tbl.Rows[rr]["SMAResponseType"] = SMAResponseType.Error.ToString();
                        tbl.Rows[rr]["Message"] = Error;
                        tbl.Rows[rr].EndEdit();
                        break;
                }
            }
            tbl.AcceptChanges();
        }

        public void NoRegisterAddressesValues()
        {
            Error("No RegisterAddressesValues!");
        }

        public void NoBus()
        {
            Error("No Bus!");
        }

        public void NoBoard()
        {
            Error("No Board!");
        }

        public void BadBoard()
        {
            Error("Bus protocol is incompatible with Board Type!");
        }

        public void NoProtocol()
        {
            Error("No protocol!");
        }

        /// <summary>
        /// The copy gets its own table copy but keeps the same owner reference.
        /// </summary>
        public SMA Copy()
        {
            return new SMA(this.DCommPar)
            {
                tbl = this.tbl.Copy()
            };
        }

        /// <summary>
        /// Unlike the other error helpers, this one is internal, so it can only be called from this
        /// assembly.
        /// </summary>
        internal void PortOffline()
        {
            Error("Port is in offline mode!");
        }
    }

    /// <summary>
    /// Describes a PDO exchange by COB-ID and payload, with its own OK or Error state and message
    /// instead of a table.
    /// </summary>
    public class PDO
    {
        public List<DCommPar> SentPDOsListOfThis;
        private uint cobID;
        private byte[] data;
        private List<byte[]> listOfPDOData;
        public bool ReceivedData;

        public int Count;
        public int CycleTime = 0;
        public PDOResponseType ResponseType;
        public string ErrorMessage;

        public PDO()
        {
            ResponseType = PDOResponseType.OK;
            ReceivedData = false;            
        }

        public uint CobID
        {
            get
            {
                return cobID;
            }
            set
            {
                cobID = value;
            }
        }

        /// <summary>
        /// The getter returns the stored array itself. Only the setter copies, so a later change to
        /// the caller's array does not reach this instance; a null value makes the setter throw.
        /// </summary>
        public byte[] Data
        {
            get
            {
                return data;
            }

            set
            {
                data = new byte[value.Length];
                value.CopyTo(data, 0);
            }
        }

        /// <summary>
        /// Both accessors copy each byte array deeply, so neither side can change the other's
        /// buffers. The backing list has no value until the setter runs, so set it before reading.
        /// </summary>
        public List<byte[]> ListOfPDOData
        {
            get
            {
                List<byte[]> newListOfData = new List<byte[]>();
                for (int rr = 0; rr < listOfPDOData.Count; rr++)
                {
                    byte[] newData = new byte[listOfPDOData[rr].Length];
                    listOfPDOData[rr].CopyTo(newData, 0);
                    newListOfData.Add(newData);
                }
                return newListOfData;
            }

            set
            {
                List<byte[]> newListOfData = new List<byte[]>();
                for (int rr = 0; rr < value.Count; rr++)
                {
                    byte[] newData = new byte[value[rr].Length];
                    value[rr].CopyTo(newData, 0);
                    newListOfData.Add(newData);
                }
                listOfPDOData = newListOfData;
            }
        }

        /// <summary>
        /// Each error helper sets ResponseType to Error and overwrites ErrorMessage with its own
        /// text.
        /// </summary>
        public void NoBus()
        {
            ResponseType = PDOResponseType.Error;
            ErrorMessage = "No Bus!";
        }

        public void NoBoard()
        {
            ResponseType = PDOResponseType.Error;
            ErrorMessage = "No Board!";
        }

        public void BadBoard()
        {
            ResponseType = PDOResponseType.Error;
            ErrorMessage = "Bad Board!";
        }

        public void NoProtocol()
        {
            ResponseType = PDOResponseType.Error;
            ErrorMessage = "No protocol!";
        }

        public void PortOffline()
        {
            ResponseType = PDOResponseType.Error;
            ErrorMessage = "Port is in offline mode!";
        }
    }

    /// <summary>
    /// Describes a remote transmission request by COB-ID and length. It reports its outcome through
    /// ResponseType and ErrorMessage, which start as OK and empty.
    /// </summary>
    public class RTR
    {
        public RTRResponseType ResponseType;
        public uint CobID;
        public byte Length;
        public string ErrorMessage;
        public RTR()
        {
            ResponseType = RTRResponseType.OK;
            ErrorMessage = "";
        }

        public void NoBus()
        {
            ResponseType = RTRResponseType.Error;
            ErrorMessage = "No Bus!";
        }

        public void NoBoard()
        {
            ResponseType = RTRResponseType.Error;
            ErrorMessage = "No Board!";
        }

        public void BadBoard()
        {
            ResponseType = RTRResponseType.Error;
            ErrorMessage = "Bad Board!";
        }

        public void NoProtocol()
        {
            ResponseType = RTRResponseType.Error;
            ErrorMessage = "No protocol!";
        }

        public void PortOffline()
        {
            ResponseType = RTRResponseType.Error;
            ErrorMessage = "Port is in offline mode!";
        }
    }
}
