using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveLin
{
    /// <summary>
    /// Thread-safe list of buses with unique IDs. Every access locks the list itself.
    /// </summary>
    public class DBuses
    {
        private DSystem FSystem;

        readonly List<DBus> BusList = new List<DBus>();

        public DBuses(DSystem system)
        {
            FSystem = system;
        }
        public int Count
        {
            get { lock (BusList) { return BusList.Count; } }
        }
        public DBus this[int index]
        {
            get { lock (BusList) { return BusList[index]; } }
        }
        /// <summary>
        /// The ID indexer throws when the ID is not found; loading relies on this to skip links to
        /// unknown buses.
        /// </summary>
        public DBus this[string id]
        {
            get
            {
                lock (BusList)
                {
                    DBus dBus = BusList.FirstOrDefault(s => s.ID == id);
                    if (dBus != null)
                    {
                        return dBus;
                    }
                    else
                    {
                        throw new Exception("Bus was not found.");
                    }
                }
            }
        }
        public DBus Add(string id, string name, ProtocolType type)
        {
            lock (BusList)
            {
                if (BusList.Where(s => s.ID == id).Any())
                {
                    throw new Exception(string.Format("Bus ID \"{0}\" already exists.", id));
                }

                DBus bus = new DBus(FSystem, id, name, type);
                BusList.Add(bus);
                return bus;
            }
        }

        /// <summary>
        /// A bus has no thread or queue of its own; requests pass straight through it to the ports,
        /// which Boards.Stop stops.
        /// </summary>
        public void Stop()
        {
        }

        /// <summary>
        /// The device links of each bus are removed before the list is emptied, so no link points
        /// to a removed bus.
        /// </summary>
        public void Clear()
        {
            lock (BusList)
            {
                foreach (DBus bus in BusList)
                {
                    FSystem.DevicesAndBuses.RemoveBus(bus.ID);
                }
                BusList.Clear();
            }
        }

        /// <summary>
        /// Hands a response or a received frame to the bus it names. One naming no known bus is
        /// dropped.
        /// </summary>
        public void SendCommPar(DCommPar dCommPar)
        {
            DBus bus;
            lock (BusList)
            {
                bus = BusList.FirstOrDefault(s => s.ID == dCommPar.BusID);
            }
            bus?.AddCommPar(dCommPar);
        }
    }
}
