using System;

namespace RalveLin
{
    /// <summary>
    /// Tells that a loaded board came up as another adapter type, so its port filter settings were
    /// reset.
    /// </summary>
    public class BoardTypeChangeEventArgs : EventArgs
    {
        public string BoardName { get; }
        public BoardType OldType { get; }
        public BoardType NewType { get; }

        public BoardTypeChangeEventArgs(string boardName, BoardType oldType, BoardType newType)
        {
            BoardName = boardName;
            OldType = oldType;
            NewType = newType;
        }
    }
}
