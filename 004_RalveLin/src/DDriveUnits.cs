/*
 * Keeps a DSystem's drive units in an ArrayList, locking on its SyncRoot, and provides lookup by
 * position or ID, creation with an ID and name not yet in use, and removal. Adding a unit
 * subscribes its handler to the system's drive-unit/device link collection. Removing or clearing
 * first unsubscribes it and then removes all of that unit's links through
 * DriveUnitsAndDevices.RemoveDriveUnit, so no link is left for a dropped unit.
 */
using System;
using System.Collections;

namespace RalveLin
{
    public class DDriveUnits
    {
        private DSystem FSystem;
        private ArrayList DriveUnitList;

        public DSystem System
        {
            get
            { 
                return FSystem; 
            }
        }

        public DDriveUnits(DSystem System)
        {
            FSystem = System;
            DriveUnitList = new ArrayList();
        }

        public int Count
        {
            get
            {
                lock (DriveUnitList.SyncRoot)
                {
                    return DriveUnitList.Count;
                }
            }
        }

        public DDriveUnit this[int index]
        {
            get
            {
                lock (DriveUnitList.SyncRoot)
                {
                    return (DDriveUnit)DriveUnitList[index];
                }
            }
        }

        /// <summary>
        /// Linear search by ID that throws when nothing matches, unlike IndexOf(string), which
        /// returns -1.
        /// </summary>
        public DDriveUnit this[string ID]
        {
            get
            {
                lock (DriveUnitList.SyncRoot)
                {
                    DDriveUnit DriveUnit;
                    for (int i = 0; i < DriveUnitList.Count; ++i)
                    {
                        DriveUnit = (DDriveUnit)DriveUnitList[i];
                        if (DriveUnit.ID == ID)
                        {
                            return DriveUnit;
                        }
                    }
                    throw new Exception("Drive unit was not found.");
                }
            }
        }

        /// <summary>
        /// Rejects an ID or name already used by any unit, comparing exactly and with case, then
        /// creates the unit and subscribes it to link changes.
        /// </summary>
        public DDriveUnit Add(string ID, string Name)
        {
            lock (DriveUnitList.SyncRoot)
            {
                DDriveUnit DriveUnit;
                for (int i = 0; i < DriveUnitList.Count; ++i)
                {
                    DriveUnit = (DDriveUnit)DriveUnitList[i];
                    if (DriveUnit.ID == ID)
                    {
                        throw new Exception(string.Format("Drive Unit ID \"{0}\"already exists.", ID));
                    }
                    else if (DriveUnit.Name == Name)
                    {
                        throw new Exception(string.Format("Drive Unit Name \"{0}\"already exists.", Name));
                    }
                }
                DriveUnit = new DDriveUnit(FSystem, ID, Name);
                DriveUnitList.Add(DriveUnit);

                FSystem.DriveUnitsAndDevices.CollectionChanged += DriveUnit.onDriveUnitsAndDevices_CollectionChanged;

                return DriveUnit;
            }
        }

        /// <summary>
        /// Picks the first free name counting up from the current count plus one: with two units it
        /// tries "Drive Unit 3" first, then "Drive Unit 4" and so on while taken; the ID is a new
        /// GUID in upper case.
        /// </summary>
        public DDriveUnit Add()
        {
            string name;
            lock (DriveUnitList.SyncRoot)
            {
                int i = DriveUnitList.Count;
                bool unique;
                do
                {
                    name = "Drive Unit " + (++i).ToString();
                    unique = true;
                    for (int ii = 0; ii < DriveUnitList.Count; ii++)
                    {
                        if (((DDriveUnit)DriveUnitList[ii]).Name == name)
                        {
                            unique = false;
                        }
                    }
                }
                while (!unique);
            }

            return Add(Guid.NewGuid().ToString().ToUpper(), name);
        }

        public void Clear()
        {
            lock (DriveUnitList.SyncRoot)
            {
                DDriveUnit DriveUnit;

                for (int i = 0; i < DriveUnitList.Count; ++i)
                {
                    DriveUnit = (DDriveUnit)DriveUnitList[i];
                    // The handler is detached before the unit's links are removed, so that unit's
                    // own handler does not run for those removals.
                    this.FSystem.DriveUnitsAndDevices.CollectionChanged -= DriveUnit.onDriveUnitsAndDevices_CollectionChanged;
                    this.FSystem.DriveUnitsAndDevices.RemoveDriveUnit(DriveUnit.ID);
                }

                DriveUnitList.Clear();
            }
        }

        public int IndexOf(DDriveUnit item)
        {
            lock (DriveUnitList.SyncRoot)
            {
                return DriveUnitList.IndexOf(item);
            }
        }

        public int IndexOf(string ID)
        {
            lock (DriveUnitList.SyncRoot)
            {
                DDriveUnit DriveUnit;
                for (int i = 0; i < DriveUnitList.Count; ++i)
                {
                    DriveUnit = (DDriveUnit)DriveUnitList[i];
                    if (DriveUnit.ID == ID)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Same order as Clear for one unit; the unit leaves the list only after its links are
        /// gone.
        /// </summary>
        public void RemoveAt(int index)
        {
            lock (DriveUnitList.SyncRoot)
            {
                DDriveUnit driveUnit = (DDriveUnit)DriveUnitList[index];

                this.FSystem.DriveUnitsAndDevices.CollectionChanged -= driveUnit.onDriveUnitsAndDevices_CollectionChanged;
                this.FSystem.DriveUnitsAndDevices.RemoveDriveUnit(driveUnit.ID);

                DriveUnitList.RemoveAt(index);
            }
        }
    }
}
