using System;

namespace RalveLin
{
    /// <summary>
    /// Base class for controls that belong to one DSystem. Subclasses override AddCommPar, Start
    /// and Stop. The base AddCommPar hands a response to the trace state machine that sent the
    /// request (its Tag) and accepts everything by returning true.
    /// </summary>
    public class DControl : DComponent
    {
        internal readonly DSystem FSystem;
        internal readonly ControlType FType;

        public DSystem DSystem { get { return FSystem; } }
        public ControlType Type { get { return FType; } }

        public static string[] ControlTypeNames()
        {
            return FControlTypeNames;
        }

        public static string ControlTypeName(ControlType controlType)
        {
            // The enum value is used as the array index, so ControlType values must match the
            // order of FControlTypeNames.
            return FControlTypeNames[(int)controlType];
        }
        public static ControlType ControlTypeValue(string controlTypeName)
        {
            for (int i = 0; i < FControlTypeNames.Length; i++)
            {
                if (FControlTypeNames[i] == controlTypeName)
                    return (ControlType)i;
            }
            // The name comparison is exact and case-sensitive.
            throw new Exception("Wrong Control Type Name.");
        }

        public DControl(DSystem dSystem, string id, string name, ControlType type)
        {
            FSystem = dSystem;

            FID = id;
            FName = name;
            FType = type;
        }
        
        public virtual bool AddCommPar(DCommPar dCommPar)
        {
            (dCommPar.Tag as RalveLin.D.TraceStM)?.AddResponse(dCommPar);
            return true;
        }
        public virtual void Start()
        {

        }
        public virtual void Stop()
        {

        }

        /// <summary>
        /// The order of the names must match the ControlType enum, because both lookups go by
        /// index.
        /// </summary>
        private static readonly string[] FControlTypeNames = new string[] { "ReaderWriter", "Trace" };

        public virtual string GetControlXml(bool forSnapShot)
        {
            throw new NotSupportedException();
        }
    }
}
