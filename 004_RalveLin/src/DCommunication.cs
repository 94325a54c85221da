/*
 * Components get a read-only ID, a name whose changes go out through the Notifier base with the
 * old and new values, and a depth that defaults to -1. The communication component keeps the
 * system passed to it and starts out named "Communication".
 */
using System;
using System.IO.Ports;

namespace RalveLin
{
    public abstract class DComponent : Notifier
    {
        internal String FID;

        public String ID
        {
            get { return FID; }
        }

        public const String NamePropertyStr = "Name";
        internal String FName;

        public virtual String Name
        {
            get
            {
                return FName;
            }
            set
            {
                // Setting an equal name, two nulls included, raises no event; the old name is
                // saved before the field is overwritten so listeners receive both values.
                if (FName != value)
                {
                    String LastName = FName;
                    FName = value;
                    this.OnPropertyChanged(new Notifier.OldNewPropertyChangedEventArgs(DComponent.NamePropertyStr, LastName, value));
                }
            }
        }

        public virtual Int32 GetZDeep() { return -1; }
    }

    public class DCommunication : DComponent
    {
        private DSystem FSystem;

        public DSystem System
        {
            get
            {
                return FSystem;
            }
        }

        public DCommunication(DSystem System)
        {
            this.FSystem = System;
            this.FName = "Communication";
        }
    }
}
