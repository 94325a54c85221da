/*
 * Describes one trace channel. Most of its settings are strings: identity, selection flag, channel
 * type, object-dictionary index and subindex or memory address, expression, and display scaling.
 * It also carries numeric MinValue, MaxValue and RMS fields and an untyped Tag. Clone builds an
 * empty item and fills it through Update, which copies every value except Tag into the item it is
 * given. GetRepresentation and GetDataType parse the stored strings into enums. Representation
 * falls back to Default, while DataType throws. GetItemValidityState checks the item against a
 * device, looking it up in the object dictionary or in the special memory access objects depending
 * on ChannelType.
 */
using System;

namespace RalveLin
{
    public class TraceChannelItem : ICloneable
    {
        /// <summary>
        /// Results of GetItemValidityState, listed in the order the checks run: a missing entry is
        /// reported before a type mismatch, and a type mismatch before a unit mismatch.
        /// </summary>
        public enum TCItemValidityState
        {
            TCItemVState_OK = 0,
            TCItemVState_NotFound = 1,
            TCItemVState_TypeError = 2,
            TCItemVState_UnitError = 3
        }

        /// <summary>
        /// Every string property starts as empty rather than null, so string comparisons and
        /// ToString-free copies never meet null on a fresh item. The numeric fields start at 0 and
        /// Tag starts as null.
        /// </summary>
        public TraceChannelItem()
        {
            ControlID = string.Empty;
            ItemID = string.Empty;
            ChID = string.Empty;
            Sel = string.Empty;
            ChannelType = string.Empty;
            Index = string.Empty;
            SubIndex = string.Empty;
            Address = string.Empty;
            Expression = string.Empty;
            Name = string.Empty;
            DataType = string.Empty;
            Unit = string.Empty;
            Representation = string.Empty;
            Min = string.Empty;
            Max = string.Empty;
            Gain = string.Empty;
            Offset = string.Empty;
            ZeroLinePercent = string.Empty;
            UnitGroup = string.Empty;
            CustomUnit = string.Empty;
            Color = string.Empty;
            this.GainFitOrFullValue = string.Empty;
            this.ZeroLinePercentFitOrFullValue = string.Empty;
        }

        public string ControlID
        {
            get;
            set;
        }

        public string ItemID
        {
            get;
            set;
        }

        public string ChID
        {
            get;
            set;
        }

        public string Sel
        {
            get;
            set;
        }

        /// <summary>
        /// True only when Sel is exactly "1"; "true", " 1", an empty string or null all give false.
        /// </summary>
        public bool Selected
        {
            get
            {
                return Sel == "1";
            }
        }
        public string ChannelType
        {
            get;
            set;
        }

        public string Index
        {
            get;
            set;
        }
        public string SubIndex
        {
            get;
            set;
        }
        public string Address
        {
            get;
            set;
        }
        public string Expression
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string DataType
        {
            get;
            set;
        }

        public string Unit
        {
            get;
            set;
        }

        public string Representation
        {
            get;
            set;
        }

        public string Min
        {
            get;
            set;
        }

        public string Max
        {
            get;
            set;
        }

        public string Gain
        {
            get;
            set;
        }

        public string Offset
        {
            get;
            set;
        }

        public string ZeroLinePercent
        {
            get;
            set;
        }

        public string UnitGroup
        {
            get;
            set;
        }

        public string CustomUnit
        {
            get;
            set;
        }

        public string Color
        {
            get;
            set;
        }

        public string GainFitOrFullValue { get; set; }
        public string ZeroLinePercentFitOrFullValue { get; set; }

        /// <summary>
        /// Because Update skips Tag, a clone always starts with Tag null. Shared string references
        /// act like independent copies because strings are immutable.
        /// </summary>
        public object Clone()
        {
            TraceChannelItem copy = new TraceChannelItem();
            this.Update(copy);
            return copy;
        }

        /// <summary>
        /// Copies from this item into aItem, not the other way round, and overwrites all of aItem's
        /// values except Tag. aItem must not be null.
        /// </summary>
        public void Update(TraceChannelItem aItem)
        {
            aItem.ControlID = ControlID;
            aItem.ItemID = ItemID;
            aItem.ChID = ChID;
            aItem.Sel = Sel;
            aItem.ChannelType = ChannelType;
            aItem.Index = Index;
            aItem.SubIndex = SubIndex;
            aItem.Address = Address;
            aItem.Expression = Expression;
            aItem.Name = Name;
            aItem.DataType = DataType;
            aItem.Unit = Unit;
            aItem.Representation = Representation;
            aItem.Min = Min;
            aItem.Max = Max;
            aItem.Gain = Gain;
            aItem.Offset = Offset;
            aItem.ZeroLinePercent = ZeroLinePercent;
            aItem.UnitGroup = UnitGroup;
            aItem.CustomUnit = CustomUnit;
            aItem.Color = Color;
            aItem.MinValue = MinValue;
            aItem.MaxValue = MaxValue;
            aItem.RMS = RMS;

            aItem.GainFitOrFullValue = GainFitOrFullValue;
            aItem.ZeroLinePercentFitOrFullValue = ZeroLinePercentFitOrFullValue;
        }

        /// <summary>
        /// The string-to-enum conversion is left entirely to CTool.ToChannelType.
        /// </summary>
        public DTrace.ChannelType GetChannelType()
        {
            return CTool.ToChannelType(ChannelType);
        }

        /// <summary>
        /// Enum.Parse here is case-sensitive, so "scaled" fails where "Scaled" succeeds. Any
        /// failure, whether from null, empty or unknown text, yields Default instead of an
        /// exception. Numeric text such as "1" is accepted by Enum.Parse and cast as is.
        /// </summary>
        public RalveLin.Representation GetRepresentation()
        {
            try
            {
                return (RalveLin.Representation)Enum.Parse(typeof(RalveLin.Representation), Representation);

            }
            catch (Exception)
            {
                return RalveLin.Representation.Default;
            }
        }

        /// <summary>
        /// Unlike GetRepresentation, there is no fallback here. Null, empty or unknown text raises
        /// a plain Exception whose message includes the bad value, and the original parse exception
        /// is not kept.
        /// </summary>
        public RalveLin.ODDataType GetDataType()
        {
            try
            {
                return (ODDataType)Enum.Parse(typeof(ODDataType), DataType);
            }
            catch (Exception)
            {
                throw new Exception("Unknown Data Type : " + DataType);
            }
        }

        /// <summary>
        /// ChannelType is compared with the enum names by exact, case-sensitive string equality.
        /// Any type other than ODEntry or SMA skips all checks and returns OK. Data type and unit
        /// comparisons ignore case. For example, DataType "uint16" against a dictionary row with
        /// "UINT16" passes.
        /// </summary>
        public TCItemValidityState GetItemValidityState(DDevice device)
        {
            if (ChannelType == DTrace.ChannelType.ODEntry.ToString())
            {
                // Find returning null means the Index/SubIndex pair is unknown. Only the first row
                // of a returned table is consulted.
                System.Data.DataTable findTable = device.ObjectDictionary.Find(Index, SubIndex);
                if (findTable == null)
                    return TCItemValidityState.TCItemVState_NotFound;

                if (
                    string.Compare(DataType, CTool.ToString(findTable.Rows[0]["dataType"]), StringComparison.OrdinalIgnoreCase) !=
                    0)
                    return TCItemValidityState.TCItemVState_TypeError;

                // The unit is checked only for the exact representation "Scaled". With
                // Representation "Default", a matching data type and a differing unit still gives
                // OK.
                if ((Representation == "Scaled") && string.Compare(Unit, CTool.ToString(findTable.Rows[0]["unit"]),
                        StringComparison.OrdinalIgnoreCase) != 0)
                    return TCItemValidityState.TCItemVState_UnitError;
            }
            else if (ChannelType == DTrace.ChannelType.SMA.ToString())
            {
                // SMA channels are looked up by Address alone, and only the data type is compared,
                // never the unit.
                System.Data.DataTable specialAccessObjects =
                    device.SpecialMemoryAccessObjects.Find(Address);
                if (specialAccessObjects == null) return TCItemValidityState.TCItemVState_NotFound;
                if (
                    string.Compare(DataType, CTool.ToString(specialAccessObjects.Rows[0]["dataType"]),
                        StringComparison.OrdinalIgnoreCase) !=
                    0)
                    return TCItemValidityState.TCItemVState_TypeError;
            }

            return TCItemValidityState.TCItemVState_OK;
        }

        /// <summary>
        /// These numeric results travel through Update and Clone, but TraceChannels' DataTable
        /// conversion does not write them, so they are lost on a table round trip.
        /// </summary>
        public double MinValue;
        public double MaxValue;
        public double RMS;
        /// <summary>
        /// Tag is not copied by Update, so neither Clone nor TraceChannels.Merge carries it over.
        /// </summary>
        public object Tag; 
    }


}
