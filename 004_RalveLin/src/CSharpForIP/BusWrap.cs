/*
 * Wraps a DBus so that buses compare by the wrapped bus rather than by wrapper identity, and finds
 * the board and hardware port linked to that bus. Equals, == and != all end in comparing the two
 * _Bus values, and GetHashCode uses _Bus's hash so it agrees with them. Both lookups query the
 * system's bus-and-board link table by bus ID and return null unless exactly one link is found.
 */
namespace CSharpForIP
{
    using RalveLin;
    using System;

    public class BusWrap
    {
        public DBus _Bus;

        public BusWrap(DBus bus)
        { 
            //存放bus的数据
            _Bus = bus; 
        }

        public override bool Equals(Object obj)
        {
            if (obj == null)
            { return false; }

            if (System.Object.ReferenceEquals(this, obj))
            { return true; }

            // An exact type test, so an instance of a subclass never equals a plain BusWrap, even
            // when both hold the same bus.
            if (obj.GetType() != typeof(BusWrap))
            { return false; }

            return (this == (BusWrap)obj); 
        }

        public override int GetHashCode()
        {
            return _Bus.GetHashCode();
        }

        public static bool operator ==(BusWrap a, BusWrap b)
        {
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            // Casting to object keeps these null tests from calling this operator again.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            //返回a中的bus的数据与b中的bus数据的的布尔值
            return (a._Bus == b._Bus);
        }

        public static bool operator !=(BusWrap a, BusWrap b)
        {
            return !(a == b);
        }


        public string Name
        {
            get
            {
                return _Bus.Name;
            }
        }
        //取得这条总线上连接的设备
        public BoardWrap GetConnectedBoard()
        {

            //搜寻总线和板卡里面相连的板卡，结果存储在result数组中
            DBusesAndBoardsData[] result = _Bus.System.BusesAndBoards.SelectBoards(_Bus.ID);

            // Zero links and more than one link both give null; a bus linked to two boards yields
            // no board.
            if (result.Length != 1)
            {
                return null;
            }
            //在board数组中搜索符合board ID条件的元素
            int index = _Bus.System.Boards.IndexOf(result[0].BoardID);

            return new BoardWrap(_Bus.System.Boards[index]);
        }
        
        //获取这条总线上连接的端口
        public PortWrap GetConnectedPort()
        {
            DBusesAndBoardsData[] result = _Bus.System.BusesAndBoards.SelectBoards(_Bus.ID);

            if (result.Length != 1)
            {
                return null;
            }

            int index = _Bus.System.Boards.IndexOf(result[0].BoardID);
            DBoard board = _Bus.System.Boards[index];
            // The port is matched by the link's PortNo among the ports of the board that the link
            // names.
            index = board.HardwarePorts.IndexOf(result[0].PortNo);
            return new PortWrap(board.HardwarePorts[index]);
        }

    }

}
