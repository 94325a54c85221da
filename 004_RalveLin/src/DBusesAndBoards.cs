using System;
using System.Collections.Generic;

namespace RalveLin
{
    /// <summary>
    /// Thread-safe list of bus–board-port links. A bus hands its devices' requests to the port it
    /// is linked to, and a port hands what it receives to the bus linked to it.
    /// </summary>
    public class DBusesAndBoards
    {
        List<DBusesAndBoardsData> BusesAndBoardsList;

        public DBusesAndBoards(DSystem System)
        {
            BusesAndBoardsList = new List<DBusesAndBoardsData>();
        }
        public DBusesAndBoardsData this[int index]
        {
            get { lock (BusesAndBoardsList) { return BusesAndBoardsList[index]; } }
        }
        public int Count
        {
            get { lock (BusesAndBoardsList) { return BusesAndBoardsList.Count; } }
        }
        public void Clear()
        {
            lock (BusesAndBoardsList)
            {
                BusesAndBoardsList.Clear();
            }
        }
        public void Add(string BusID, string BoardID, string PortNo)
        {
            lock (BusesAndBoardsList)
            {
                for (int rr = 0; rr < BusesAndBoardsList.Count; rr++)
                {
                    DBusesAndBoardsData bb = BusesAndBoardsList[rr];
                    // Throws when the bus and the board port are already linked.
                    if ((bb.BusID == BusID) && (bb.BoardID == BoardID) && (bb.PortNo == PortNo))
                    {
                        throw new Exception("Bus already added to the board port.");
                    }
                }

                DBusesAndBoardsData dd = new DBusesAndBoardsData(BusID, BoardID, PortNo);
                BusesAndBoardsList.Add(dd);
            }
        }

        /// <summary>
        /// Returns copies of the links of one board port, so callers cannot change the stored list.
        /// </summary>
        public DBusesAndBoardsData[] SelectBuses(string BoardID, string PortNo)
        {
            List<DBusesAndBoardsData> result = new List<DBusesAndBoardsData>();
            lock (BusesAndBoardsList)
            {
                for (int rr = 0; rr < BusesAndBoardsList.Count; rr++)
                {
                    DBusesAndBoardsData bb = BusesAndBoardsList[rr];
                    if ((bb.BoardID == BoardID) && (bb.PortNo == PortNo)) { result.Add(new DBusesAndBoardsData(bb.BusID, bb.BoardID, bb.PortNo)); }
                }
            }
            return result.ToArray();
        }

        public DBusesAndBoardsData[] SelectBoards(string BusID)
        {
            List<DBusesAndBoardsData> result = new List<DBusesAndBoardsData>();
            lock (BusesAndBoardsList)
            {
                for (int rr = 0; rr < BusesAndBoardsList.Count; rr++)
                {
                    DBusesAndBoardsData bb = BusesAndBoardsList[rr];
                    if (bb.BusID == BusID) { result.Add(new DBusesAndBoardsData(bb.BusID, bb.BoardID, bb.PortNo)); }
                }
            }
            return result.ToArray();
        }
    }
}
