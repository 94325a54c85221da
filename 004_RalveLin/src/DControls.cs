/*
 * Keeps a system's controls in one list, guarded by locking the list itself, and enforces unique
 * control IDs. Removing a control stops it and deletes its control-to-device links in
 * DControlsAndDevices. SendCommPar routes a DCommPar to the control named by its ControlID. The
 * GenerateName overloads build the first free "prefix N" name. Clear, Remove and the device-scoped
 * GenerateName take the ControlsAndDevices lock while holding this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveLin
{
    public class DControls
    {
        private DSystem FSystem;
        public DSystem System
        {
            get { return FSystem; }
        }

        /// <summary>
        /// C# locks are re-entrant on the same thread, so GenerateName can call the ID indexer
        /// while it already holds this lock.
        /// </summary>
        readonly List<DControl> ControlList = new List<DControl>();

        public DControls(DSystem system)
        {
            FSystem = system;
        }
        public int Count
        {
            get { lock (ControlList) { return ControlList.Count; } }
        }
        public DControl this[int index]
        {
            get { lock (ControlList) { return ControlList[index]; } }
        }
        /// <summary>
        /// Returns the first control with a matching ID, or throws if there is none. It never
        /// returns null.
        /// </summary>
        public DControl this[string id]
        {
            get
            {
                lock (ControlList)
                {
                    DControl dControl = ControlList.FirstOrDefault(s => s.ID == id);
                    if (dControl != null)
                    {
                        return dControl;
                    }
                    else
                    {
                        throw new Exception("Control was not found.");
                    }
                }
            }
        }
        /// <summary>
        /// IDs must be unique; a duplicate throws and leaves the list unchanged.
        /// </summary>
        public void Add(DControl control)
        {
            lock (ControlList)
            {
                //check for same Control ID
                if (ControlList.Where(s => s.ID == control.ID).Any())
                {
                    throw new Exception(string.Format("Control ID \"{0}\" already exists.", control.ID));
                }

                // Add New Control
                ControlList.Add(control);
            }
        }

        public void Stop()
        {
            lock (ControlList)
            {
                foreach (DControl dControl in ControlList)
                {
                    dControl.Stop();
                }
            }
        }

        /// <summary>
        /// Each control is stopped and unlinked from its devices before the list is emptied.
        /// </summary>
        public void Clear()
        {
            lock (ControlList)
            {
                foreach (DControl control in ControlList)
                {
                    control.Stop();
                    FSystem.ControlsAndDevices.RemoveControl(control.ID);
                }
                ControlList.Clear();
            }
        }
        public int IndexOf(DControl item)
        {
            lock (ControlList)
            {
                return ControlList.IndexOf(item);
            }
        }

        /// <summary>
        /// Scans in list order and returns -1 when no control has the ID.
        /// </summary>
        public int IndexOf(string id)
        {
            lock (ControlList)
            {
                for (int rr = 0; rr < ControlList.Count; rr++)
                {
                    DControl control = ControlList[rr];
                    if (control.ID == id)
                    {
                        return rr;
                    }
                }
            }
            return -1;
        }
        public DControl ControlByName(string name)
        {
            lock (ControlList)
            {
                return ControlList.FirstOrDefault(s => s.Name == name);
            }
        }
        /// <summary>
        /// Stops and unlinks the first control with the ID and removes it, or throws if none
        /// matches.
        /// </summary>
        public void Remove(string id)
        {
            lock (ControlList)
            {
                for (int rr = 0; rr < ControlList.Count; rr++)
                {
                    DControl control = ControlList[rr];
                    if (control.ID == id)
                    {
                        control.Stop();
                        FSystem.ControlsAndDevices.RemoveControl(id);
                        ControlList.RemoveAt(rr);
                        return;
                    }
                }
                throw new Exception("Control was not found.");

            }
        }
        /// <summary>
        /// Counts up from 1 until the name is unused among controls linked to the device. For
        /// example, with prefix "Trace" and linked controls "Trace 1" and "Trace 2", the result is
        /// "Trace 3". Every linked ID must exist in this list, or the indexer throws.
        /// </summary>
        public string GenerateName(DDevice forDevice, string prefix)
        {
            string result;
            lock (ControlList)
            {
                int c = 0;

                List<DControlsAndDevicesData> controlLinks = FSystem.ControlsAndDevices.SelectControls(forDevice.ID);

                while (true)
                {
                    result = string.Format("{0} {1}", prefix, ++c);
                    var ok = true;
                    for (int rr = 0; rr < controlLinks.Count; rr++)
                    {
                        DControlsAndDevicesData cad = controlLinks[rr];
                        if (this[cad.ControlID].Name == result)
                        {
                            ok = false;
                        }
                    }
                    if (ok)
                    {
                        break;
                    }
                };
            }
            return result;
        }

        /// <summary>
        /// Same numbering, but checked against every control in the system's collection.
        /// </summary>
        public string GenerateName(string prefix)
        {
            string result;
            lock (ControlList)
            {
                int c = 0;
                while (true)
                {
                    result = string.Format("{0} {1}", prefix, ++c);
                    if (FSystem.Controls.ControlList.All(s => s.Name != result))
                    {
                        break;
                    }
                };
            }
            return result;
        }

        /// <summary>
        /// Returns false when no control has the record's ControlID, and otherwise returns the
        /// control's AddCommPar result. That call runs while this lock is held, so other list
        /// operations wait until it returns.
        /// </summary>
        public bool SendCommPar(DCommPar dCommPar)
        {
            lock (ControlList)
            {
                DControl dControl = ControlList.FirstOrDefault(s => s.ID == dCommPar.ControlID);
                return dControl != null && dControl.AddCommPar(dCommPar);
            }
        }
    }
    

    
}
