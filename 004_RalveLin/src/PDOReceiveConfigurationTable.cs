/*
 * Keeps the latest received frame per identifier, with standard and extended identifiers in
 * separate dictionaries so the same number can appear in both. ReceivePDO stores frames only while
 * ReceivingPDOs(true) is in effect, and readers get clones through GetItemHasCobID. Dictionary
 * access and the receive flag are guarded by locking on the version string field. Serialization
 * writes only a version and an empty list, and deserialization starts with empty dictionaries, so
 * stored frames are not carried across.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace RalveLin
{
    [Serializable]
    public class PDOReceiveConfigurationTable : ISerializable
    {

        #region Properties

        private Dictionary<uint, PDOReceiveConfigurationItem> standardPDORecConfigurationItems;
        private Dictionary<uint, PDOReceiveConfigurationItem> extendedPDORecConfigurationItems;

        /// <summary>
        /// Starts false, so frames are ignored until ReceivingPDOs(true) is called.
        /// </summary>
        private bool receivePDOs = false;
        #endregion

        #region Constructors
        public PDOReceiveConfigurationTable()
        {
            this.standardPDORecConfigurationItems = new Dictionary<uint, PDOReceiveConfigurationItem>();
            this.extendedPDORecConfigurationItems = new Dictionary<uint, PDOReceiveConfigurationItem>();
        }


        public void ReceivingPDOs(bool rec)
        {
            lock (version)
            {
                receivePDOs = rec;
            }
        }



        #endregion

        #region Serilization
        /// <summary>
        /// Also serves as the lock object for every guarded member.
        /// </summary>
        private string version = "0.0.2";

        protected PDOReceiveConfigurationTable(SerializationInfo info, StreamingContext context)
        {
            // The value read goes into a local that shadows the field, so the field keeps its
            // initializer value and stays a valid lock object.
            string version = (string)info.GetValue("version", typeof(string));

            this.standardPDORecConfigurationItems = new Dictionary<uint, PDOReceiveConfigurationItem>();
            this.extendedPDORecConfigurationItems = new Dictionary<uint, PDOReceiveConfigurationItem>();
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {

            info.AddValue("version", version);
            info.AddValue("pdoRecConfigurationItems", new List<PDOReceiveConfigurationItem>());
        }
        #endregion

        #region Methods

        private static bool EqualCobIDs(byte[] a, byte[] b)
        {
            // Accepts only two-byte arrays and throws otherwise; true when both bytes match.
            if (a.Length != 2 || b.Length != 2)
                throw new IndexOutOfRangeException();
            if (a[0] == b[0] && a[1] == b[1])
                return true;
            return false;
        }

        public PDOReceiveConfigurationItem GetItemHasCobID(uint cobID, bool idTypeExtended)
        {
            // The range check runs before the lock is taken.
            DHardwarePort.FromToFilterOption.CheckCobIDRange(cobID, idTypeExtended);

            PDOReceiveConfigurationItem PDORI = null;

            lock (version)
            {
                if (idTypeExtended)
                    extendedPDORecConfigurationItems.TryGetValue(cobID, out PDORI);
                else
                    this.standardPDORecConfigurationItems.TryGetValue(cobID, out PDORI);

                // Returns a clone so callers cannot change the stored item, and null when no frame
                // with that identifier has been stored.
                if (PDORI != null)
                    PDORI = (PDOReceiveConfigurationItem)(PDORI.Clone());
                return PDORI;
            }
        }

        public void ReceivePDO(uint cobID, byte[] data, DateTime timeStamp, bool idTypeExtended)
        {

            lock (version)
            {
                Dictionary<uint, PDOReceiveConfigurationItem> dicPdoRecConfiguration;
                if (idTypeExtended)
                    dicPdoRecConfiguration = extendedPDORecConfigurationItems;
                else
                    dicPdoRecConfiguration = standardPDORecConfigurationItems;

                if (receivePDOs)
                {
                    // Overwrites any earlier frame with the same identifier, so only the newest
                    // one is kept.
                    dicPdoRecConfiguration[cobID] = new PDOReceiveConfigurationItem(cobID, data,
                        timeStamp, idTypeExtended);
                }
            }
        }

        public void DeleteItemHasCobID(uint cobID, bool idTypeExtended)
        {
            DHardwarePort.FromToFilterOption.CheckCobIDRange(cobID, idTypeExtended);

            lock (version)
            {
                Dictionary<uint, PDOReceiveConfigurationItem> dicPDORecConfiguration =
                    null;
                if (idTypeExtended)
                    dicPDORecConfiguration = extendedPDORecConfigurationItems;
                else
                    dicPDORecConfiguration = standardPDORecConfigurationItems;
                dicPDORecConfiguration.Remove(cobID);
            }

        }
        public void DeleteAllItems()
        {
            lock (version)
            {
                standardPDORecConfigurationItems.Clear();
                extendedPDORecConfigurationItems.Clear();
            }
        }

        #endregion Methods
    }
}
