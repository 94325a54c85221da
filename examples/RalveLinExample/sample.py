# Sample script for RalveLinExample: RalveLinExample.exe device.xml 5 sample.py
# The example puts the wrappers of the system it built into the scope: Device (DeviceWrap), Bus,
# Board, Port, DriveUnit and Logger. print goes to the logger.
import time
from RalveLin import DCommPar, DCommParType, DCommParMode, ODDataType

def transfer(*rows):
    """Sends OD rows (request type, index, value) to the device and waits for the answer."""
    request = DCommPar(DCommParType.OD)
    request.CommParMode = DCommParMode.Request
    for kind, index, value in rows:
        if kind == "write":
            request.OD.AddWriteToBus(index, "0x00", value, ODDataType.UNSIGNED32, "1000", "")
        else:
            request.OD.AddReadFromBusToTable(index, "0x00", ODDataType.UNSIGNED32, "1000", "0", "0", "")
    Device._Device.AddCommPar(request)
    # The response comes back in the request; the device's table follows it.
    while request.CommParMode != DCommParMode.Response or len(Device._ODEntries.Select("consistency = 'Pending'")) > 0:
        time.sleep(0.01)
    for row in request.OD.tbl.Rows:
        print("%s %s %s: %s %s" % (row["ODRequestType"], row["Index"], row["ODDataType"], row["ODResponseType"], row["Value"] or row["Message"]))

print("%s, node %d, on %s (%s port %s, %s kbit/s), drive unit %s"
      % (Device.Name, Device.NodeID, Bus.Name, Board.Name, Port.PortNumber, Port.BaudRate, DriveUnit.Name))

transfer(("write", "0x2000", "4711"), ("write", "0x2001", "1.5"))
transfer(("read", "0x2000", None), ("read", "0x2001", None))
for row in Device._ODEntries.Select("index = '0x2000' OR index = '0x2001'"):
    Logger.info("%s %s = %s (%s)" % (row["index"], row["name"], row["value"], row["consistency"]))

# Four PDOs on COB-ID 0x205, 100 ms apart, alternating between two data sets.
Device.CanMonitor.SendCyclicPDO(0x205, [[0x11, 0x22], [0x33, 0x44, 0x55]], 0.1, 4)
time.sleep(0.6)
print("PDO 0x205 sent; PDOs still sending: %d" % Device.CanMonitor.AbortSendingPDO())
