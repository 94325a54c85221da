/*
 * Event data for a name clash between a component from old data and one from new data; the handler
 * reads both names and the reserved names and answers through the settable Solution and NewName.
 */
using System;

namespace RalveLin
{
    public class NameConflictEventArgs : EventArgs
    {
        public enum NameConflictResolveModes { Cancel, ReplaceExisting, RenameNew }
        public NameConflictResolveModes Solution { get; set; }
        public string NewName { get; set; }
        public string[] ReservedNames { get; }
        public string ComponentNameFromOldData { get; }
        public string ComponentNameFromNewData { get; }

        public NameConflictEventArgs(string newName, string oldName, string[] reservedNames)
        {
            ComponentNameFromNewData = newName;
            ComponentNameFromOldData = oldName;
            ReservedNames = reservedNames;
        }
    }
}
