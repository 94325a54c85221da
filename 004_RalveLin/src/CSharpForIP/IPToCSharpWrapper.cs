/*
 * Wraps board, port, CAN monitor, receive buffer and PDO objects in thin classes that IronPython
 * scripts call, and adds helpers for dialogs, number conversion and logging. Most wrappers keep a
 * reference to the underlying object and forward each call to it. PDOReceiveItemWrap is the
 * exception: it keeps its own clone of the item. CanMonitorWrap records the cyclic PDO jobs it
 * starts in a locked list, so that AbortSendingPDO can flag them all. ClassLogger formats lines
 * and pushes them through caller-supplied delegates, and the two stream adapters route
 * Python-style write calls into it.
 */
using IronPython;
using IronPython.Compiler;
using IronPython.Hosting;
using IronPython.Modules;
using IronPython.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using RalveLin;
using System.Linq;
using System.Runtime.Serialization.Formatters.Soap;
using System.Xml.Schema;
using System.Xml.Serialization;


namespace CSharpForIP
{
    // We put all necessary scripting interface in this class, IP can access our program by this interface.

    public class BoardWrap
    {
        private RalveLin.DBoard _board;

        public BoardWrap(RalveLin.DBoard board)
        {
            _board = board;
        }

        public String Name
        {
            get
            {
                return _board.Name;
            }
        }
    }

    public class PortWrap
    {
        private RalveLin.DHardwarePort _hwPort;

        public PortWrap(RalveLin.DHardwarePort hwPort)
        {
            _hwPort = hwPort;
        }

        public String PortNumber
        {
            get
            {
                return _hwPort.PortNo;
            }
        }

        // CANOpen
        public String BaudRate
        {
            get
            {
                return _hwPort.BaudRate;
            }
            // Only CANopen boards accept a new rate, and the value must be one of
            // DBoard.CANBaudrates. The port is stopped before the rate is written and started
            // again after it. Any other board type throws InvalidOperationException, and an
            // invalid rate throws before the port is touched.
            set
            {
                if (_hwPort.Board.Type == RalveLin.BoardType.CANopen)
                {
                    if (!DBoard.CANBaudrates.Contains(value))
                        throw new ArgumentException("Invalid baudrate");
                    /*stop port*/
                    _hwPort.Stop();
                    /*change baudrate*/
                    _hwPort.BaudRate = value;
                    /*start port*/
                    _hwPort.Start();
                }
                else
                {
                    throw new InvalidOperationException("Invalid action");
                }
            }
        }
    }

    public class CanMonitorWrap
    {
        public DCanMonitor _canMonitor;
        /// <summary>
        /// Wrapper over the monitor's PDO receive table, created once in the constructor and shared
        /// by every caller of this wrapper.
        /// </summary>
        public PDOReceiveTableWrap PDOReceiveTable;


        /// <summary>
        /// Holds every DCommPar that SendCyclicPDO has returned through this wrapper. Access is
        /// guarded by locking the list itself, and each PDO is given a reference to this same list
        /// through SentPDOsListOfThis.
        /// </summary>
        private List<DCommPar> sentPDOs;

        public CanMonitorWrap(DCanMonitor c)
        {
            _canMonitor = c;
            PDOReceiveTable = new PDOReceiveTableWrap
                (c.PDOReceiveConfigurationTable);

            sentPDOs = new List<DCommPar>();
        }

        /// <summary>
        /// Turns a Python list of messages, each itself a Python list of byte values, into byte
        /// arrays, then has the device send them cyclically. Example: [[1,2],[3]] with cycleTimeInS
        /// 0.5 becomes the arrays {1,2} and {3} with a 500 ms cycle.
        /// </summary>
        public void SendCyclicPDO(UInt32 cobID, IronPython.Runtime.PythonList listOfPDOData,
            float cycleTimeInS, int count, bool idTypeExtended = false)
        {
            List<byte[]> pdoMessages = new List<byte[]>();

            try
            {
                for (int i = 0; i < listOfPDOData.__len__(); i++) //iterate through SingleMessage
                {
                    byte[] msg = Tool.ByteIPListToCSharpArray((IronPython.Runtime.PythonList)listOfPDOData[i]); //listOfPDOData[i] is single message
                    pdoMessages.Add(msg);
                }
            }
            catch
            {
                // Any failure during conversion surfaces as this FormatException, and the original
                // exception is dropped. Failures include an element that is not a PythonList and a
                // value that Convert.ToByte rejects, such as 256.
                throw new FormatException("List of PDO data has a bad format.");
            }

            // Seconds are scaled to milliseconds and then truncated toward zero by the int cast:
            // 1.25 s becomes 1250 ms, and 0.0005 s becomes 0 ms.
            int cycleTimeInMS = (int)(cycleTimeInS * 1000);
            DCommPar dCommPar = _canMonitor.GetDevice().SendCyclicPDO(cobID, pdoMessages, cycleTimeInMS, count, idTypeExtended);
            // Registration takes the same lock as AbortSendingPDO, so an abort never runs while
            // the list is being changed.
            lock (sentPDOs)
            {
                sentPDOs.Add(dCommPar);
                dCommPar.PDO.SentPDOsListOfThis = sentPDOs;
            }
        }

        /// <summary>
        /// Flags every job in the list as aborted and returns how many it flagged. This method
        /// removes no entries.
        /// </summary>
        public int AbortSendingPDO()
        {
            int ret;
            lock (sentPDOs)
            {
                ret = sentPDOs.Count;
                for (int i = 0; i < sentPDOs.Count; i++)
                {
                    sentPDOs[i].IsAborted = DCommParAbort.Yes;
                }
            }
            return ret;
        }

        /// <summary>
        /// Forwards a remote transmission request for the COB-ID and data length to the monitor's
        /// device.
        /// </summary>
        public void SendRTR(UInt32 cobID, byte dataLength, bool idTypeExtended = false)
        {
            _canMonitor.GetDevice().SendRTR(cobID, dataLength, idTypeExtended);
        }


        // CAN buffer
        public CanReceiveBufferWrap CreateCanReceiveBuffer(UInt32? msgID, bool idTypeExtended = false)
        {
            // msgID may be null and is passed on unchanged. The buffer is registered with the
            // monitor before the wrapper is returned, and DeleteBuffer takes that same wrapper to
            // unregister it.
            var cb = new CanReceiveBuffer(msgID, idTypeExtended);
            _canMonitor.AddBuffer(cb);
            return new CanReceiveBufferWrap(cb);
        }

        public void DeleteBuffer(CanReceiveBufferWrap item)
        {
            _canMonitor.DeleteBuffer(item._Buffer);
        }
    }

    // PDOReceiveConfigurationTable => PDOReceiveTableWrap
    public class PDOReceiveTableWrap
    {
        public PDOReceiveConfigurationTable _PDOReceiveConfigurationTable;

        public PDOReceiveTableWrap(PDOReceiveConfigurationTable t)
        {
            _PDOReceiveConfigurationTable = t;
        }

        /// <summary>
        /// Stop and start both go through ReceivingPDOs, with false to stop and true to start.
        /// </summary>
        public void StopReceivingPDOs()
        {
            _PDOReceiveConfigurationTable.ReceivingPDOs(false);
        }

        public void StartReceivingPDOs()
        {
            _PDOReceiveConfigurationTable.ReceivingPDOs(true);
        }

        /// <summary>
        /// Returns null to the script when no item matches both the COB-ID and the ID type.
        /// Otherwise it returns a wrapper around a clone of the found item.
        /// </summary>
        public PDOReceiveItemWrap GetItemHasCobID(UInt32 cobID, bool idTypeExtended = false)
        {
            var i = _PDOReceiveConfigurationTable.GetItemHasCobID(cobID, idTypeExtended);
            if (i == null)
            {
                return null;
            }
            return new PDOReceiveItemWrap(i);
        }

        public void DeleteItemHasCobID(UInt32 cobID, bool idTypeExtended = false)
        {
            _PDOReceiveConfigurationTable.DeleteItemHasCobID(cobID, idTypeExtended);
        }

        public void DeleteAllItems()
        {
            _PDOReceiveConfigurationTable.DeleteAllItems();
        }
    }

    // CanReceiveBuffer => CanReceiveBufferWrap
    public class CanReceiveBufferWrap
    {
        public CanReceiveBuffer _Buffer;

        public CanReceiveBufferWrap(CanReceiveBuffer buffer)
        {
            _Buffer = buffer;
        }

        /// <summary>
        /// Takes one message from the buffer through GetCanMessage and returns it wrapped, or null
        /// when none comes back.
        /// </summary>
        public PDOReceiveItemWrap GetCanMessage()
        {
            PDOReceiveConfigurationItem message = _Buffer.GetCanMessage();

            if (message != null)
            {
                return new PDOReceiveItemWrap(message);
            }
            else
            {
                return null;
            }
        }

        public void Clear()
        {
            _Buffer.Clear();
        }

        public void Start()
        {
            _Buffer.Start();
        }

        public void Stop()
        {
            _Buffer.Stop();
        }
    }

    // PDOReceiveConfigurationItem => PDOReceiveItemWrap
    public class PDOReceiveItemWrap
    {
        /// <summary>
        /// Private copy made by Clone in the constructor; all the getters below read from this copy
        /// rather than from the source item.
        /// </summary>
        public PDOReceiveConfigurationItem _PDOReceiveConfigurationItem;

        public PDOReceiveItemWrap(PDOReceiveConfigurationItem p)
        {
            _PDOReceiveConfigurationItem =
                (PDOReceiveConfigurationItem)p.Clone();
        }

        public UInt32 CobID
        {
            get
            {
                return _PDOReceiveConfigurationItem.CobID;
            }
        }

        /// <summary>
        /// Builds a new PythonList on every read, appending Data's elements in order. A script that
        /// changes the returned list therefore leaves the stored message unchanged.
        /// </summary>
        public PythonList Data
        {
            get
            {
                var l = new PythonList();
                for (int i = 0; i < _PDOReceiveConfigurationItem.Data.Length; i++)
                {
                    l.append(_PDOReceiveConfigurationItem.Data[i]);
                }
                return l;
            }
        }

        public Int32 NodeID
        {
            get
            {
                return _PDOReceiveConfigurationItem.NodeID;
            }
        }

        public UInt32 FuncCode
        {
            get
            {
                return _PDOReceiveConfigurationItem.FunctionCode;
            }
        }

        public string TimeStamp
        {
            get
            {
                // The current culture's decimal separator is inserted between seconds and
                // milliseconds, so they are joined by '.' under en-US and by ',' under de-DE.
                return _PDOReceiveConfigurationItem.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss" + System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + "fff");
            }
        }

        public bool IDTypeExtended
        {
            get
            {
                return _PDOReceiveConfigurationItem.IDTypeExtended;
            }
        }


    }

    public class Tool
    {
        #region Dialog

        /// <summary>
        /// Signature shared by the save and open dialog cores so that either one can be passed to
        /// Control.Invoke.
        /// </summary>
        private delegate string _InvokeFileDialogDelegate(string initialDict, string filter, String fileName);


        /// <summary>
        /// Shows the save dialog on the thread that owns ctrl. Control.Invoke blocks until the
        /// dialog closes, then this returns the chosen path, or null when the user cancels.
        /// </summary>
        public static string _SaveFileDialog(System.Windows.Forms.Control ctrl, string initialDict, string filter, String fileName)
        {
            _InvokeFileDialogDelegate d = new _InvokeFileDialogDelegate(_SaveFileDialogCore);
            return ctrl.Invoke(d, new object[] { initialDict, filter, fileName }) as string;
        }

        private static string _SaveFileDialogCore(string initialDict, string filter, String fileName)
        {
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.InitialDirectory = initialDict;
            // Only the save dialog cleans the suggested name through
            // CTool.ReplaceInvalidFileNameChars; the open dialog uses fileName exactly as given.
            saveFileDialog.FileName = RalveLin.CTool.ReplaceInvalidFileNameChars(fileName);
            saveFileDialog.Filter = filter;
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                return saveFileDialog.FileName;
            else
                return null;
        }


        public static string _OpenFileDialog(System.Windows.Forms.Control ctrl, string initialDict, string filter, String fileName)
        {
            _InvokeFileDialogDelegate d = new _InvokeFileDialogDelegate(_OpenFileDialogCore);
            return ctrl.Invoke(d, new object[] { initialDict, filter, fileName }) as string;
        }
        private static string _OpenFileDialogCore(string initialDict, string filter, String fileName)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.InitialDirectory = initialDict;
            openFileDialog.FileName = fileName;
            openFileDialog.Filter = filter;
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                return openFileDialog.FileName;
            else
                return null;
        }


        private delegate string _InvokeFolderBrowserDelegate();

        /// <summary>
        /// Uses the same marshalling as the file dialogs: the folder browser runs on ctrl's UI
        /// thread, and the selected path or null comes back.
        /// </summary>
        public static string _FolderBrowserDialog(System.Windows.Forms.Control ctrl)
        {
            _InvokeFolderBrowserDelegate d = new _InvokeFolderBrowserDelegate(_FolderBrowserDialogCore);
            return ctrl.Invoke(d) as string;
        }

        private static string _FolderBrowserDialogCore()
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
            folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();

            // Browsing starts at the computer root, and the user may create a new folder from the
            // dialog.
            folderBrowserDialog.RootFolder = System.Environment.SpecialFolder.MyComputer;
            folderBrowserDialog.ShowNewFolderButton = true;

            if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                return folderBrowserDialog.SelectedPath;
            else
                return null;
        }


        #endregion

        /// <summary>
        /// Builds a UInt32SingleUnion from the value and formats its AsSingle view through CTool
        /// into Python's float notation. Only 0 through UInt32.MaxValue is accepted, so -1 or
        /// 4294967296 throw.
        /// </summary>
        public static string FromUInt32ToFloat(long number)
        {
            if (number > Convert.ToInt64(UInt32.MaxValue) || number < Convert.ToInt64(UInt32.MinValue)) throw new Exception("Value is out of range!");

            UInt32SingleUnion temp = new UInt32SingleUnion((UInt32)number);
            return RalveLin.CTool.StringFloatTOIPStringFloat(RalveLin.CTool.ToString(temp.AsSingle));
        }

        public static string FromUInt64ToDouble(ulong number)
        {
            if (number > UInt64.MaxValue || number < UInt64.MinValue) throw new Exception("Value is out of range!");

            // Same path as FromUInt32ToFloat, with UInt64DoubleUnion and its AsDouble view.
            UInt64DoubleUnion temp = new UInt64DoubleUnion(number);
            return RalveLin.CTool.StringFloatTOIPStringFloat(RalveLin.CTool.ToString(temp.AsDouble));
        }

        public static uint FromSingleToUInt32(float number)
        {
            // Goes the other way: returns the AsUInt32 view of a union built from the float.
            UInt32SingleUnion temp = new UInt32SingleUnion(number);
            return temp.AsUInt32;
        }

        /// <summary>
        /// Parses the text to a float with CTool.ToSingle and formats it back, so the result shows
        /// the value as stored at single precision. RoundToDouble does the same at double
        /// precision.
        /// </summary>
        public static string RoundToSingle(string f)
        {
            return RalveLin.CTool.StringFloatTOIPStringFloat(RalveLin.CTool.ToString(RalveLin.CTool.ToSingle(f)));
        }

        public static string RoundToDouble(string f)
        {
            return RalveLin.CTool.StringFloatTOIPStringFloat(RalveLin.CTool.ToString(RalveLin.CTool.ToDouble(f)));
        }

        /// <summary>
        /// Each element is converted through its string form, so Python ints and numeric strings
        /// both work. Example: [0, 255, '16'] gives {0, 255, 16}. Values outside 0 to 255, or
        /// non-numeric text, make Convert.ToByte throw.
        /// </summary>
        public static byte[] ByteIPListToCSharpArray(PythonList l)
        {
            byte[] buffer = new byte[l.__len__()];
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = Convert.ToByte(l[i].ToString());
            }
            return buffer;
        }

        /// <summary>
        /// The eight integer types return true, the two real types and two string types return
        /// false, and any other enum value throws ArgumentException.
        /// </summary>
        public static bool IsSMADataType(ScriptODSMADataType t)
        {
            switch (t)
            {
                case ScriptODSMADataType.INT8:
                case ScriptODSMADataType.INT16:
                case ScriptODSMADataType.INT32:
                case ScriptODSMADataType.INT64:
                case ScriptODSMADataType.UNSIGNED8:
                case ScriptODSMADataType.UNSIGNED16:
                case ScriptODSMADataType.UNSIGNED32:
                case ScriptODSMADataType.UNSIGNED64:
                    return true;
                case ScriptODSMADataType.REAL32:
                case ScriptODSMADataType.REAL64:
                case ScriptODSMADataType.VISIBLE_STRING:
                case ScriptODSMADataType.UNICODE_STRING:
                    return false;
                default: throw new ArgumentException();
            }
        }

        // check given value is in the range of type 
        public static bool IsInDataTypeRange(Object value, ScriptODSMADataType type)
        {
            // Tests the value by attempting the conversion for its type and returning false on any
            // exception. INT8, INT16, UNSIGNED8 and UNSIGNED16 first unbox to int and then use
            // checked narrowing, so a boxed int 300 fails INT8 but passes INT16. INT32 needs a
            // boxed int and INT64 a boxed long. The larger unsigned and real types parse the
            // value's string form. The string types accept anything castable to string, null
            // included. An unknown type's ArgumentException is caught as well and yields false.
            try
            {
                switch (type)
                {
                    case ScriptODSMADataType.INT8:
                        SByte small;
                        small = checked((SByte)(int)value);
                        break;
                    case ScriptODSMADataType.INT16:
                        Int16 shortint;
                        shortint = checked((Int16)(int)value);
                        break;
                    case ScriptODSMADataType.INT32:
                        Int32 normalint;
                        normalint = (int)value;
                        break;
                    case ScriptODSMADataType.INT64:
                        Int64 longint;
                        longint = (long)value;
                        break;
                    case ScriptODSMADataType.UNSIGNED8:
                        Byte ubyte;
                        ubyte = checked((Byte)(int)value);
                        break;
                    case ScriptODSMADataType.UNSIGNED16:
                        UInt16 ushort2;
                        ushort2 = checked((UInt16)(int)value);
                        break;
                    case ScriptODSMADataType.UNSIGNED32:
                        UInt32.Parse(value.ToString());
                        break;
                    case ScriptODSMADataType.UNSIGNED64:
                        UInt64.Parse(value.ToString());
                        break;
                    case ScriptODSMADataType.REAL32:
                        Single.Parse(value.ToString());
                        break;
                    case ScriptODSMADataType.REAL64:
                        Double.Parse(value.ToString());
                        break;
                    case ScriptODSMADataType.VISIBLE_STRING:
                    case ScriptODSMADataType.UNICODE_STRING:
                        string str = (string)value;
                        break;
                    default: throw new ArgumentException();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A single call may produce several output lines: multi-line text is split, and every line
    /// gets its own prefix.
    /// </summary>
    public class ClassLogger
    {
        public enum LogType
        {
            Error,      //!< Error message
            Warn,       //!< Warning message
            Info,       //!< Informational message
            Debug,      //!< Debugging message
            AText,      //!< Text printed directly
        };

        public delegate void WriteMessageDelegate
            (string messageString);
        public delegate void RefreshDelegate();

        private WriteMessageDelegate writeMethod;
        private RefreshDelegate refreshMethod;

        private string panelName;

        /// <summary>
        /// Tag written before each line, keyed by severity. AText has no entry because WriteLines
        /// never looks it up.
        /// </summary>
        private Dictionary<LogType, string> logTypeSign;
        private const string STRMAINTESTHEADER = "=================================================================";
        private const string STRSTEPHEADER = "-----------------------------------------------------------------";

        /// <summary>
        /// pName may be null, in which case lines carry no panel prefix.
        /// </summary>
        public ClassLogger(string pName, WriteMessageDelegate write, RefreshDelegate refresh)
        {
            writeMethod = write;
            refreshMethod = refresh;
            panelName = pName;
            logTypeSign = new Dictionary<LogType, string>();
            logTypeSign.Add(LogType.Debug, "[DBUG]");
            logTypeSign.Add(LogType.Error, "[FAIL]");
            logTypeSign.Add(LogType.Info, "[ OK ]");
            logTypeSign.Add(LogType.Warn, "[WARN]");
        }

        public void error(string s)
        {
            WriteLines(s, LogType.Error);
        }
        public void warn(string s)
        {
            WriteLines(s, LogType.Warn);
        }
        public void info(string s)
        {
            WriteLines(s, LogType.Info);
        }
        public void debug(string s)
        {
            WriteLines(s, LogType.Debug);
        }
        /// <summary>
        /// Frames the text between two '=' rule lines, all written at Info with the [ OK ] tag.
        /// newStep does the same with '-' rules.
        /// </summary>
        public void newMainStep(string s)
        {
            WriteLines(STRMAINTESTHEADER, LogType.Info);
            WriteLines(s, LogType.Info);
            WriteLines(STRMAINTESTHEADER, LogType.Info);
        }
        public void newStep(string s)
        {
            WriteLines(STRSTEPHEADER, LogType.Info);
            WriteLines(s, LogType.Info);
            WriteLines(STRSTEPHEADER, LogType.Info);
        }
        public void STDOutput(string s)
        {
            WriteLines(s, LogType.Info);
        }
        public void STDError(string s)
        {
            WriteLines(s, LogType.Error);
        }

        /// <summary>
        /// All lines from one call share one timestamp, read before splitting. Example: panel P,
        /// Info, text "a\r\nb" writes " 12:00:01: P: [ OK ] a" and then the same line for b, each
        /// ending in CRLF. AText text is passed through untouched.
        /// </summary>
        private void WriteLines(string s, LogType lType)
        {
            DateTime currentT = DateTime.Now;

            switch (lType)
            {
                case LogType.Debug:
                case LogType.Error:
                case LogType.Info:
                case LogType.Warn:
                    {
                        var texts = Split(s);
                        for (int i = 0; i < texts.Length; i++)
                            _WriteText(
                                string.Format(
                                    " {0}: {1}{2} {3}\r\n", //spec of date time string char
                                    currentT.ToString("HH:mm:ss"),
                                    (panelName == null) ? string.Empty : (string.Format("{0}: ", panelName)),   // reduce programming complexity
                                    logTypeSign[lType],
                                    texts[i]));
                        break;
                    }
                case LogType.AText:
                    {
                        _WriteText(s);
                        break;
                    }
                default:
                    break;
            }
        }
        private static string[] Split(string s)
        {
            // CRLF is normalised to LF before splitting. A trailing newline therefore yields a
            // final empty element, which is still written as an empty tagged line.
            return s.Replace("\r\n", "\n").Split('\n');
        }


        /// <summary>
        /// Public so that callers can write raw text; every write is followed by the refresh
        /// callback.
        /// </summary>
        public void _WriteText(string txt)
        {
            writeMethod(txt);
            refreshMethod();
        }
    }

    /// <summary>
    /// Offers write, flush and close in the shape of a Python output stream; flush and close do
    /// nothing.
    /// </summary>
    public class LoggingFromSTDOutput
    {
        private ClassLogger _Logger;

        public LoggingFromSTDOutput(ClassLogger pClassLogger)
        {
            _Logger = pClassLogger;
        }

        public void close()
        {

        }

        public void flush()
        {

        }

        public void write(string s)
        {
            // Trailing CR and LF are trimmed, and a write that held only line breaks is dropped,
            // so a lone newline adds no blank log line.
            s = s.TrimEnd('\n', '\r');
            if (s != "") _Logger.STDOutput(s);
        }
    }

    public class LoggingFromSTDError
    {
        private ClassLogger _Logger;
        /// <summary>
        /// -1 outside a traceback; inside one it counts lines from 1 to 4.
        /// </summary>
        private int traceBackRowNumber;
        public LoggingFromSTDError(ClassLogger pClassLogger)
        {
            _Logger = pClassLogger;
            traceBackRowNumber = -1;
        }

        public void close()
        {

        }

        public void flush()
        {

        }

        /// <summary>
        /// Only a write ending in '\n' goes through traceback handling; any other write is logged
        /// directly as an error.
        /// </summary>
        public void write(string str)
        {
            if (string.IsNullOrEmpty(str)) return;

            if (str[str.Length - 1] == '\n')
            {
                string temp;
                // CR is removed and LF becomes CRLF before the header comparison, so the header
                // matches whichever line ending Python used.
                temp = str.Replace("\r", "").Replace("\n", "\r\n");
                if (temp == "Traceback (most recent call last):\r\n")
                {
                    traceBackRowNumber = 1;
                }

                // The header and the two lines after it are swallowed. The third line after the
                // header is logged without the '  File "<string>", ' prefix, and the state then
                // returns to -1. Outside a traceback the same prefix is stripped from every
                // complete line.
                if (traceBackRowNumber == -1)
                {
                    temp = temp.Replace("  File \"<string>\", ", "");
                }
                else
                {
                    if (traceBackRowNumber == 1) //First row
                    {
                        traceBackRowNumber++;
                        return;
                    }
                    else if (traceBackRowNumber == 2) //path
                    {
                        traceBackRowNumber++;
                        return;
                    }
                    else if (traceBackRowNumber == 3) //Trace to which cs file
                    {
                        traceBackRowNumber++;
                        return;
                    }
                    else if (traceBackRowNumber == 4) //Error info
                    {
                        traceBackRowNumber = -1;
                        temp = temp.Replace("  File \"<string>\", ", "");
                    }
                }
                _Logger.STDError(temp);
            }
            else
            {
                _Logger.error(str);
            }
        }
    }
}
