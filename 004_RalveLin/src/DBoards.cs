using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveLin
{
    /// <summary>
    /// Thread-safe list of boards with unique IDs. Every access locks the list itself.
    /// </summary>
    public class DBoards
    {
        private DSystem FSystem;

        readonly List<DBoard> BoardList = new List<DBoard>();

        public DBoards(DSystem system)
        {
            FSystem = system;
        }
        public int Count
        {
            get { lock (BoardList) { return BoardList.Count; } }
        }
        public DBoard this[int index]
        {
            get { lock (BoardList) { return BoardList[index]; } }
        }
        /// <summary>
        /// The board starts without ports; DHardwarePorts.Add creates and starts them. Every caller
        /// passes false for checkName, so names are not checked.
        /// </summary>
        public DBoard Add(string id, string name, BoardType type, string hardwareID, string numberOfPorts, string boardXml, bool checkName)
        {
            lock (BoardList)
            {
                if (BoardList.Where(s => s.ID == id).Any())
                {
                    throw new Exception(string.Format("Board ID \"{0}\" already exists.", id));
                }

                DBoard board = new DBoard(FSystem, id, name, type, hardwareID, numberOfPorts, boardXml);
                BoardList.Add(board);
                return board;
            }
        }

        /// <summary>
        /// Stops the communication on every port of every board; the ports stay in place.
        /// </summary>
        public void Stop()
        {
            lock (BoardList)
            {
                foreach (DBoard board in BoardList)
                {
                    board.HardwarePorts.Stop();
                }
            }
        }

        /// <summary>
        /// Each board's ports are stopped and removed before the list is emptied.
        /// </summary>
        public void Clear()
        {
            lock (BoardList)
            {
                foreach (DBoard board in BoardList)
                {
                    board.HardwarePorts.Clear();
                }
                BoardList.Clear();
            }
        }

        public int IndexOf(string id)
        {
            lock (BoardList)
            {
                for (int rr = 0; rr < BoardList.Count; rr++)
                {
                    if (BoardList[rr].ID == id)
                    {
                        return rr;
                    }
                }
            }
            return -1;
        }
    }
}
