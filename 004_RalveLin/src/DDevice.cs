using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace RalveLin
{
    /// <summary>
    /// One CANopen node with its object dictionary, special memory access objects and CAN monitor.
    /// A worker thread takes the DCommPars given to AddCommPar: requests go through the table
    /// processors to the device's bus, responses through them to the controls.
    /// </summary>
    public class DDevice : DComponent
    {
        /// <summary>
        /// Name of the unit column of the trace channel and channel group tables.
        /// </summary>
        public const string NewCCUnitPropertyStr = "Unit";

        /// <summary>
        /// Name of the notice a device raises when its bus changed.
        /// </summary>
        public const string BusPropertyStr = "Bus";

        /// <summary>
        /// Name of the notice a device raises when its object dictionary was loaded from XML.
        /// </summary>
        public const string ObjectDictionaryPropertyStr = "ObjectDictionary";

        public const string TraceVersionNotSupported = "Trace version {0} is not supported.";

        private DSystem FSystem;

        /// <summary>
        /// The device description the object dictionary was last loaded from.
        /// </summary>
        private string deviceXml = "";

        private DCommQueue DCommQueue;
        private bool IsRunning;
        private bool DoStop;
        private Thread WorkThread;

        public DSystem System
        {
            get { return FSystem; }
        }

        public int NodeID { get; set; }

        public int TimerOD { get; set; }

        public int TimerSMA { get; set; }

        public string DeviceXmlPath { get; set; }

        public string DeviceXmlModified { get; set; }

        public List<string> HelpFiles { get; set; }

        public ObjectDictionary ObjectDictionary { get; }

        public SpecialMemoryAccessObjects SpecialMemoryAccessObjects { get; }

        public DCanMonitor CanMonitor { get; }

        public DDevice(DSystem System, string ID, string Name)
        {
            // The system is set first, because the object dictionary reaches it in its constructor.
            FSystem = System;
            FID = ID;
            FName = Name;
            HelpFiles = new List<string>();
            ObjectDictionary = new ObjectDictionary(this);
            SpecialMemoryAccessObjects = new SpecialMemoryAccessObjects(this);
            CanMonitor = new DCanMonitor(this);
            DCommQueue = new DCommQueue();
        }

        #region Device description

        /// <summary>
        /// Loads the object dictionary from a device description. The description is kept only
        /// when the load succeeds; on failure the dictionary keeps its old entries.
        /// </summary>
        public void LoadFromXMLFile(string xml, bool isLoadDefaultValues)
        {
            ObjectDictionary.LoadFromXMLFile(xml, isLoadDefaultValues);
            deviceXml = xml;
        }

        /// <summary>
        /// Called by the object dictionary after every load from XML.
        /// </summary>
        public void DeviceXMLLoaded()
        {
            OnPropertyChanged(ObjectDictionaryPropertyStr);
        }

        public string GetDeviceXml()
        {
            return deviceXml;
        }

        /// <summary>
        /// A new Device element each call, empty when no description was loaded.
        /// </summary>
        public XElement GetRawDeviceXml()
        {
            return String.IsNullOrEmpty(deviceXml) ? new XElement("Device") : XElement.Parse(deviceXml);
        }

        /// <summary>
        /// The device's settings that no other table holds: its description and help files. A
        /// device has no window state, so the snapshot form is the same.
        /// </summary>
        public string GetDeviceDataXmlString(bool forSnapshot)
        {
            XElement data = new XElement("DeviceData", new XElement("DeviceXml", deviceXml));
            foreach (string helpFile in HelpFiles)
            {
                data.Add(new XElement("HelpFile", helpFile));
            }
            return data.ToString();
        }

        /// <summary>
        /// An empty text gives no description and no help files.
        /// </summary>
        public void SetDeviceDataXmlString(string deviceDataXml)
        {
            if (String.IsNullOrEmpty(deviceDataXml))
            {
                deviceXml = "";
                HelpFiles = new List<string>();
                return;
            }
            XElement data = XElement.Parse(deviceDataXml);
            deviceXml = (string)data.Element("DeviceXml") ?? "";
            HelpFiles = data.Elements("HelpFile").Select(e => e.Value).ToList();
        }

        public void ResetConsistency()
        {
            ObjectDictionary.SetAllConsistency(ObjectDictionary.DefaultConsistency);
            SpecialMemoryAccessObjects.SetAllConsistency(ConsistencyState.Inconsistent.ToString());
        }

        public void ResetErrorMessages()
        {
            ObjectDictionary.ClearAllErrorMessages();
            SpecialMemoryAccessObjects.ClearAllErrorMessages();
        }

        #endregion

        #region Communication

        /// <summary>
        /// Queues a request from a control or a response from the device's bus for the worker.
        /// </summary>
        public bool AddCommPar(DCommPar dCommPar)
        {
            DCommQueue.Add(dCommPar);
            return true;
        }

        /// <summary>
        /// Sends PDO data in turn, every cycleTimeMs, count times (-1 until aborted).
        /// </summary>
        public DCommPar SendCyclicPDO(uint cobID, List<byte[]> listOfPDOData, int cycleTimeMs, int count, bool isTypeExtended)
        {
            DCommPar dCommPar = new DCommPar(DCommParType.PDO);
            dCommPar.CommParMode = DCommParMode.Request;
            dCommPar.IsTypeExtended = isTypeExtended;
            dCommPar.PDO.CobID = cobID;
            dCommPar.PDO.ListOfPDOData = listOfPDOData;
            dCommPar.PDO.CycleTime = cycleTimeMs;
            dCommPar.PDO.Count = count;
            AddCommPar(dCommPar);
            return dCommPar;
        }

        public void SendRTR(uint cobID, byte length, bool isTypeExtended)
        {
            DCommPar dCommPar = new DCommPar(DCommParType.RTR);
            dCommPar.CommParMode = DCommParMode.Request;
            dCommPar.IsTypeExtended = isTypeExtended;
            dCommPar.RTR.CobID = cobID;
            dCommPar.RTR.Length = length;
            AddCommPar(dCommPar);
        }

        /// <summary>
        /// A PDO received on the device's bus goes to the CAN monitor's table and buffers.
        /// </summary>
        public void SetPDO(uint cobId, byte[] data, DateTime timeStamp, bool isTypeExtended)
        {
            CanMonitor.PDOReceiveConfigurationTable.ReceivePDO(cobId, data, timeStamp, isTypeExtended);
            CanMonitor.AddToBuffers(cobId, data, timeStamp, isTypeExtended);
        }

        /// <summary>
        /// A remote request carries no data, so it reaches the buffers as a frame without data.
        /// </summary>
        public void SetRTR(uint cobId, byte length, DateTime timeStamp, bool isTypeExtended)
        {
            CanMonitor.AddToBuffers(cobId, new byte[0], timeStamp, isTypeExtended);
        }

        public void Start()
        {
            // Set here, not only by the worker, so a Stop right after Start waits for the worker.
            IsRunning = true;
            DoStop = false;
            WorkThread = new Thread(Work);
            WorkThread.Start();
        }

        /// <summary>
        /// Waits until the worker has left its loop; queued DCommPars stay in the queue.
        /// </summary>
        public void Stop()
        {
            DoStop = true;
            while (IsRunning)
            {
                Thread.Sleep(10);
            }
        }

        private void Work()
        {
            IsRunning = true;
            while (!DoStop)
            {
                DCommPar dCommPar = DCommQueue.Read();
                if (dCommPar == null)
                {
                    Thread.Sleep(new TimeSpan(CTool.TIMESPAN_VALUE_FOR_WORKTHREAD_SLEEP));
                    continue;
                }
                lock (dCommPar)
                {
                    if (dCommPar.CommParMode == DCommParMode.Request)
                    {
                        ProcessRequest(dCommPar);
                    }
                    else
                    {
                        ProcessResponse(dCommPar);
                    }
                }
            }
            IsRunning = false;
        }

        /// <summary>
        /// Requests the tables answer alone go straight back. The others are prepared by the
        /// table processors, announced to the control as accepted and handed to the device's
        /// bus; without a bus or a board port on it they come back with NoBus or NoBoard.
        /// </summary>
        private void ProcessRequest(DCommPar dCommPar)
        {
            dCommPar.DeviceID = FID;
            dCommPar.NodeID = NodeID;
            switch (dCommPar.CommParType)
            {
                case DCommParType.OD:
                    ObjectDictionary.RequestPreProcessor(dCommPar);
                    if (!dCommPar.OD.NeedComm)
                    {
                        Answer(dCommPar);
                        return;
                    }
                    ObjectDictionary.RequestProcessor(dCommPar);
                    break;
                case DCommParType.SMA:
                    SpecialMemoryAccessObjects.RequestPreProcessor(dCommPar);
                    if (!dCommPar.SMA.NeedComm)
                    {
                        Answer(dCommPar);
                        return;
                    }
                    if (!SpecialMemoryAccessObjects.ReadRegisterAddressesValues())
                    {
                        dCommPar.SMA.NoRegisterAddressesValues();
                        Answer(dCommPar);
                        return;
                    }
                    SpecialMemoryAccessObjects.RequestProcessor(dCommPar);
                    break;
            }

            DDevicesAndBusesData[] buses = FSystem.DevicesAndBuses.SelectBuses(FID);
            if (buses.Length == 0)
            {
                switch (dCommPar.CommParType)
                {
                    case DCommParType.OD:
                        dCommPar.OD.NoBus();
                        break;
                    case DCommParType.SMA:
                        dCommPar.SMA.NoBus();
                        break;
                    case DCommParType.PDO:
                        dCommPar.PDO.NoBus();
                        break;
                    case DCommParType.RTR:
                        dCommPar.RTR.NoBus();
                        break;
                }
                dCommPar.CommParMode = DCommParMode.Response;
                ProcessResponse(dCommPar);
                return;
            }

            if (dCommPar.CommParType == DCommParType.OD || dCommPar.CommParType == DCommParType.SMA)
            {
                // The copy tells the control that the entries are now pending; the request itself
                // comes back as the response.
                DCommPar accepted = dCommPar.Copy();
                accepted.CommParMode = DCommParMode.Accept;
                FSystem.Controls.SendCommPar(accepted);
            }
            if (!FSystem.Buses[buses[0].BusID].AddCommPar(dCommPar))
            {
                ProcessResponse(dCommPar);
            }
        }

        /// <summary>
        /// Responses update the tables; every DCommPar then goes on to the control that sent it.
        /// </summary>
        private void ProcessResponse(DCommPar dCommPar)
        {
            if (dCommPar.CommParMode == DCommParMode.Response)
            {
                switch (dCommPar.CommParType)
                {
                    case DCommParType.OD:
                        ObjectDictionary.ResponseProcessor(dCommPar);
                        break;
                    case DCommParType.SMA:
                        SpecialMemoryAccessObjects.ResponseProcessor(dCommPar);
                        break;
                }
            }
            FSystem.Controls.SendCommPar(dCommPar);
        }

        private void Answer(DCommPar dCommPar)
        {
            dCommPar.CommParMode = DCommParMode.Response;
            FSystem.Controls.SendCommPar(dCommPar);
        }

        /// <summary>
        /// A change of the device's bus is passed on as this device's Bus notice. The bus's own
        /// Device notices are not passed back, so the two never call each other in a loop.
        /// </summary>
        public void bus_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != DBus.DevicePropertyStr)
            {
                OnPropertyChanged(BusPropertyStr);
            }
        }

        #endregion

        #region Trace

        /// <summary>
        /// Throws when the device cannot run the trace: the pair names no trace, or the object
        /// dictionary lacks that trace's objects ("TraceBuffer" for version 2, "TraceConfiguration
        /// : BufferSizeByte" for version 3, "Trace{modul} : version" for version 4).
        /// </summary>
        public void CheckTrace(int modul, int version)
        {
            try
            {
                GetStringTraceName(modul, version);
                ObjectDictionary.GetObjectByName(version == 2 ? DTrace.Trace23TraceBuffer
                    : version == 3 ? DTrace.Trace3TraceBufferLength
                    : DTrace.GetTrace4EntryName(modul, DTrace.Trace4Version));
            }
            catch (Exception)
            {
                throw new NotSupportedException(string.Format(TraceVersionNotSupported, GetStringTraceVersion(version)));
            }
        }

        public static string GetStringTraceModul(int modul)
        {
            return string.Format("Trace{0}", modul);
        }

        public static string GetStringTraceVersion(int version)
        {
            return string.Format("V{0}", version);
        }

        /// <summary>
        /// Versions 2 and 3 have the one trace of module 0, version 4 numbers its modules from 1.
        /// For example module 0 version 3 gives "Trace0 V3" and module 2 version 4 "Trace2 V4".
        /// </summary>
        public static string GetStringTraceName(int modul, int version)
        {
            if (((version == 2 || version == 3) && modul == 0) || (version == 4 && modul > 0))
            {
                return GetStringTraceModul(modul) + " " + GetStringTraceVersion(version);
            }
            throw new ArgumentException(string.Format("Not supported trace: {0} {1}", GetStringTraceModul(modul), GetStringTraceVersion(version)));
        }

        /// <summary>
        /// The reverse of GetStringTraceName; a text it does not give throws and sets nothing.
        /// </summary>
        public static void ParseTraceName(string traceName, out int modul, out int version)
        {
            Match match = Regex.Match(traceName, @"^Trace(\d+) V(\d+)$");
            if (!match.Success)
            {
                throw new FormatException(string.Format("Unrecognized Trace Name!\"{0}\"", traceName));
            }
            int parsedModul = int.Parse(match.Groups[1].Value);
            int parsedVersion = int.Parse(match.Groups[2].Value);
            GetStringTraceName(parsedModul, parsedVersion);
            modul = parsedModul;
            version = parsedVersion;
        }

        #endregion
    }
}
