using System;
using System.Collections;
using System.ComponentModel;

namespace RalveLin
{
    /// <summary>
    /// Defines all hardware ports for boards.
    /// </summary>
    public class DHardwarePorts
    {
        /// <summary>
        /// Set once by the constructor; every added port subscribes to this board's
        /// property-changed handler.
        /// </summary>
        DBoard FBoard;
        /// <summary>
        /// All access goes through SyncRoot, so the port list can be read and changed from several
        /// threads.
        /// </summary>
        ArrayList HardwarePortList;

        /// <summary>
        /// create a DHardwarePorts object.
        /// </summary>
        /// <param name="Board">the parent DBoard for this DHardwarePorts object. </param>
        public DHardwarePorts(DBoard Board)
        {
            FBoard = Board;
            HardwarePortList = new ArrayList();
        }
        /// <summary>
        /// property Count
        /// </summary>
        public int Count
        {
            get
            {
                lock (HardwarePortList.SyncRoot)
                    return HardwarePortList.Count;
            }
        }
        /// <summary>
        /// Indexer, which access the DHardwarePort objects by an index
        /// </summary>
        public DHardwarePort this[int index]
        {
            get
            {
                lock (HardwarePortList.SyncRoot)
                    return (DHardwarePort)HardwarePortList[index];
            }
        }
        /// <summary>
        /// Indexer, which access the DHardwarePort objects by a port number
        /// </summary>
        public DHardwarePort this[string PortNo]
        {
            get
            {
                // Linear search with string equality on PortNo; an unknown number throws rather
                // than returning null.
                lock (HardwarePortList.SyncRoot)
                {
                    for (int i = 0; i < HardwarePortList.Count; i++)
                    {
                        DHardwarePort tmp = (DHardwarePort)HardwarePortList[i];
                        if (tmp.PortNo == PortNo)
                            return tmp;
                    }
                    // A null PortNo matches only a port whose PortNo is also null.
                    throw new ArgumentException("Bad PortNumber.");
                }
            }
        }
        /// <summary>
        /// Adds a DHardwarePort to this component. A DHardwarePort
        /// is when something is connected to the devices, E.g. a DB9.
        /// PortNo is the name of the port, e.g. COM1. BaudRate is the baudrate to login to system.
        /// </summary>
        /// 
        public DHardwarePort Add(string PortNo, string BaudRate)
        {
            string errorMessage;
            // The start error is dropped here, so callers of this overload cannot tell whether the
            // port started.
            return Add(PortNo, BaudRate, SemiAutomaticConnection.None, out errorMessage);
        }
        public DHardwarePort Add(string PortNo, string BaudRate, SemiAutomaticConnection con, out string errorMessage)
        {
            lock (HardwarePortList.SyncRoot)
            {
                // Port numbers must be unique per board; a duplicate throws before any port object
                // is created or started.
                for (int i = 0; i < HardwarePortList.Count; i++)
                {
                    DHardwarePort tmp = (DHardwarePort)HardwarePortList[i];
                    if (tmp.PortNo == PortNo)
                        throw new Exception(String.Format("Hardware Port ID \"{0}\" already exists.", PortNo));
                }

                DHardwarePort hp = new DHardwarePort(FBoard, PortNo, BaudRate);
                errorMessage = "";
                
                // A failing Start does not stop the add: the port is still stored and returned,
                // and only errorMessage, empty on success, reports the failure.
                try
                {
                    hp.Start(con);
                }
                catch (Exception e)
                {
                    errorMessage = e.Message;
                }
                // The port is added and subscribed while the lock is still held, so a concurrent
                // Add of the same PortNo cannot slip between the duplicate check and the insert.
                HardwarePortList.Add(hp);
                // Clear and RemoveAt remove this same handler, so any other removal path must
                // unsubscribe too or the board keeps receiving events.
                hp.PropertyChanged += new PropertyChangedEventHandler(FBoard.hardwarePort_PropertyChanged);
                return hp;
            }
        }
        /// <summary>
        /// Stops the communication on all hardware ports
        /// </summary>
        public void Stop()
        {
            lock (HardwarePortList.SyncRoot)
            {
                for (int i = 0; i < HardwarePortList.Count; i++)
                {
                    DHardwarePort tmp = (DHardwarePort)HardwarePortList[i];
                    tmp.Stop();
                }
            }
        }
        /// <summary>
        /// Clears all hardware ports and stops the communication.
        /// </summary>
        public void Clear()
        {
            lock (HardwarePortList.SyncRoot)
            {
                // Every port is stopped and unsubscribed before the list is emptied, so no cleared
                // port still holds a handler on the board.
                for (int i = 0; i < HardwarePortList.Count; i++)
                {
                    DHardwarePort hp = (DHardwarePort)HardwarePortList[i];
                    hp.Stop();
                    hp.PropertyChanged -= new PropertyChangedEventHandler(FBoard.hardwarePort_PropertyChanged);
                }
                HardwarePortList.Clear();
            }
        }
        /// <summary>
        /// Gets the index of the hardware port defined by PortNo, -1 if not found.
        /// </summary>
        /// <param name="PortNo"></param>
        /// <returns></returns>
        public int IndexOf(string PortNo)
        {
            lock (HardwarePortList.SyncRoot)
            {
                // Returns the first match; the duplicate check in Add makes it the only one.
                for (int i = 0; i < HardwarePortList.Count; i++)
                {
                    DHardwarePort tmp = (DHardwarePort)HardwarePortList[i];
                    if (tmp.PortNo == PortNo)
                        return i;
                }
            }
            // Returns -1 instead of throwing, unlike the string indexer.
            return -1;
        }
        /// <summary>
        /// Removes a DHardwarePort at index, The communication is closed.
        /// </summary>
        public void RemoveAt(int index)
        {
            lock (HardwarePortList.SyncRoot)
            {
                // An out-of-range index throws from ArrayList before anything is stopped or
                // removed.
                DHardwarePort hp = (DHardwarePort)HardwarePortList[index];
                hp.Stop();
                hp.PropertyChanged -= new PropertyChangedEventHandler(FBoard.hardwarePort_PropertyChanged);

                HardwarePortList.RemoveAt(index);
            }
        }
        /// <summary>
        /// Stops the runnning transfers. Should be called after a cancel as 
        /// the transfers might hang by wanting to be acknowledged by 
        /// the serial port
        /// </summary>
        /// <param name="DeviceID"></param>
        public void CancelCommunication(string DeviceID)
        {
            lock (HardwarePortList.SyncRoot)
            {
                // Every port gets the DeviceID, whether or not that device is connected to it.
                for (int i = 0; i < HardwarePortList.Count; i++)
                    ((DHardwarePort)HardwarePortList[i]).CancelCommunication(DeviceID);
            }
        }
    }

}
