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
        public DSystem System
        {
            get { return FSystem; }
        }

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
        /// The ID indexer throws when the ID is not found. Use IndexOf if a missing board is a
        /// normal case.
        /// </summary>
        public DBoard this[string id]
        {
            get
            {
                lock (BoardList)
                {
                    DBoard dBoard = BoardList.FirstOrDefault(s => s.ID == id);
                    if (dBoard != null)
                    {
                        return dBoard;
                    }
                    else
                    {
                        throw new Exception("Board was not found.");
                    }
                }
            }
        }
        /// <summary>
        /// The board starts without ports; DHardwarePorts.Add creates and starts them. With
        /// checkName a name already used by another board throws.
        /// </summary>
        public DBoard Add(string id, string name, BoardType type, string hardwareID, string numberOfPorts, string boardXml, bool checkName)
        {
            lock (BoardList)
            {
                if (BoardList.Where(s => s.ID == id).Any())
                {
                    throw new Exception(string.Format("Board ID \"{0}\" already exists.", id));
                }
                if (checkName && BoardList.Where(s => s.Name == name).Any())
                {
                    throw new Exception(string.Format("Board Name \"{0}\" already exists.", name));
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
