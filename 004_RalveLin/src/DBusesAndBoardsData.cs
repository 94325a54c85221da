namespace RalveLin
{
    /// <summary>
    /// One link between a bus ID and a port of a board.
    /// </summary>
    public class DBusesAndBoardsData
    {
        public string BusID;
        public string BoardID;
        public string PortNo;

        public DBusesAndBoardsData(string BusID, string BoardID, string PortNo)
        {
            this.BusID = BusID;
            this.BoardID = BoardID;
            this.PortNo = PortNo;
        }
    }
}
