/*
 * Represents one received CAN frame: its identifier, identifier-type flag, timestamp and up to
 * eight data bytes. The data array is copied on every set and get, so callers never share the
 * stored bytes, and Clone builds a separate instance through the Data setter.
 */
using System;

namespace RalveLin
{
    [Serializable]
    public class PDOReceiveConfigurationItem : ICloneable
    {
        #region Properties

        private DateTime timeStamp;

        private uint cobID;

        public const int MAXDATALENGTH = 8;
        private byte[] data;

        #endregion Properties

        #region Constructors

        public PDOReceiveConfigurationItem(uint cobid, byte[] d,
            DateTime ts, bool idTypeExtended)
        {
            cobID = cobid;
            Data = d;
            this.timeStamp = ts;
            this.idTypeExtended = idTypeExtended;
        }
        /// <summary>
        /// Used by Clone, which fills the fields through an object initializer.
        /// </summary>
        protected PDOReceiveConfigurationItem() { }

        #endregion Constructors

        #region Methods

        public object Clone()
        {
            return new PDOReceiveConfigurationItem
            {
                cobID = this.cobID,
                timeStamp = this.timeStamp,
                Data = this.Data,
                idTypeExtended = this.idTypeExtended
            };
        }

        public DateTime TimeStamp
        {
            get { return this.timeStamp; }
        }

        public uint CobID
        {
            get { return cobID; }
        }

        /// <summary>
        /// Masks off the low seven node bits: standard identifiers keep bits 7 to 10 and extended
        /// ones bits 7 to 28, so for example 0x185 gives 0x180.
        /// </summary>
        public uint FunctionCode
        {
            get
            {
                if (!this.idTypeExtended)
                    return this.cobID & 0x780u;

                return this.cobID & 0x1FFFFF80u;
            }
        }

        public byte NodeID
        {
            // Low seven bits of the identifier for either type; 0x185 gives node 5.
            get { return (byte)(cobID & 0x7Fu); }
        }

        public byte[] Data
        {
            get
            {
                var ret = new byte[this.data.Length];
                this.data.CopyTo(ret, 0);

                return ret;
            }
            set
            {
                // More than MAXDATALENGTH bytes throws; shorter arrays keep their length and are
                // not padded to eight.
                if (value.Length > MAXDATALENGTH)
                    throw new IndexOutOfRangeException();
                data = new byte[value.Length];
                for (int i = 0; i < data.Length; i++)
                    data[i] = 0;
                value.CopyTo(data, 0);
            }
        }

        private bool idTypeExtended;

        public bool IDTypeExtended
        {
            get { return this.idTypeExtended; }
        }


        #endregion Methods
    }
}
