// Stand-in for a CANopen device on the virtual CAN bus of the PCANBasic stand-in: an SDO server
// for one node ID that answers expedited, segmented and block uploads and downloads (block CRCs
// by RalveLin.CANOpenCRC) from its own object store, keeps written values, and aborts an object
// it does not hold with 0x06020000 "object does not exist". It ignores every other frame.
//
// Started in two ways:
// - from the environment, on the first PCANBasic.Initialize: RALVELIN_SIM_NODEID gives the node
//   ID (decimal or 0x hex, 1-127), RALVELIN_SIM_ODXML the device OD XML file whose defaultValue
//   attributes give the objects' first values;
// - in-process: new SimulatedCANopenDevice(nodeId), then LoadObjects(xmlFile) and/or
//   SetObject(index, subIndex, dataType, value); Dispose takes it off the bus.
// A node ID without a device gets no answer, so the SDO client times out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Peak.Can.Basic
{
	public sealed class SimulatedCANopenDevice : IVirtualCanNode, IDisposable
	{
		private const string NodeIdVariable = "RALVELIN_SIM_NODEID";
		private const string ODXmlVariable = "RALVELIN_SIM_ODXML";

		private const uint ABORT_TOGGLE = 0x05030000;
		private const uint ABORT_COMMAND = 0x05040001;
		private const uint ABORT_BLOCK_SIZE = 0x05040002;
		private const uint ABORT_SEQUENCE = 0x05040003;
		private const uint ABORT_CRC = 0x05040004;
		private const uint ABORT_NO_OBJECT = 0x06020000;
		private const uint ABORT_LENGTH = 0x06070010;

		/// <summary>
		/// Segments per block this device takes in a block download.
		/// </summary>
		private const byte DOWNLOAD_BLOCK_SIZE = 16;

		private enum Transfer
		{
			None,
			SegmentedUpload,
			SegmentedDownload,
			BlockUploadInitiated,
			BlockUploading,
			BlockUploadEnding,
			BlockDownloading,
			BlockDownloadEnding,
		}

		/// <summary>
		/// One object: its bytes, and its fixed size (0 for strings, whose size is their length).
		/// </summary>
		private sealed class DeviceObject
		{
			public int Size;
			public byte[] Data;
		}

		private static readonly object environmentSync = new object();
		private static SimulatedCANopenDevice environmentDevice;

		private readonly int nodeId;
		private readonly object sync = new object();
		private readonly Dictionary<int, DeviceObject> objects = new Dictionary<int, DeviceObject>();

		// The one SDO transfer in progress.
		private Transfer transfer;
		private int transferIndex;
		private int transferSubIndex;
		private DeviceObject transferObject;
		private bool toggle;
		private byte[] uploadData;
		private int uploadPos;
		private List<byte> downloadData;
		private bool sizeIndicated;
		private uint indicatedSize;
		private bool useCRC;
		private int blockSize;
		private int blockStartPos;
		private int segmentsSent;
		private bool lastSegmentSent;
		private int lastSegmentBytes;
		private int expectedSequence;

		/// <summary>
		/// Puts a device with an empty object store for node nodeId (1-127) on the bus.
		/// </summary>
		public SimulatedCANopenDevice(int nodeId)
		{
			if (nodeId < 1 || nodeId > 127)
			{
				throw new ArgumentOutOfRangeException("nodeId", nodeId, "A CANopen node ID is 1-127.");
			}
			this.nodeId = nodeId;
			VirtualCanBus.Attach(this);
		}

		/// <summary>
		/// Starts the device the environment asks for, once; nothing when RALVELIN_SIM_NODEID is
		/// not set.
		/// </summary>
		internal static void StartFromEnvironment()
		{
			lock (environmentSync)
			{
				string nodeIdText = Environment.GetEnvironmentVariable(NodeIdVariable);
				if (environmentDevice != null || string.IsNullOrWhiteSpace(nodeIdText))
				{
					return;
				}
				int nodeId;
				try
				{
					nodeId = (int)ParseNumber(nodeIdText);
				}
				catch (FormatException)
				{
					throw new FormatException(string.Format("{0}=\"{1}\" is not a node ID.", NodeIdVariable, nodeIdText));
				}
				SimulatedCANopenDevice device = new SimulatedCANopenDevice(nodeId);
				try
				{
					string xmlFile = Environment.GetEnvironmentVariable(ODXmlVariable);
					if (!string.IsNullOrWhiteSpace(xmlFile))
					{
						device.LoadObjects(xmlFile);
					}
				}
				catch
				{
					device.Dispose();
					throw;
				}
				environmentDevice = device;
			}
		}

		/// <summary>
		/// Adds the objects of a device OD XML file (/Device/ApplicationLayers/ObjectList), each
		/// with its defaultValue; a SubObject takes the attributes it lacks from its object.
		/// </summary>
		public void LoadObjects(string odXmlFile)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(odXmlFile);
			XmlNode objectList = doc.SelectSingleNode("/Device/ApplicationLayers/ObjectList");
			if (objectList == null)
			{
				throw new InvalidDataException(string.Format("{0} has no /Device/ApplicationLayers/ObjectList.", odXmlFile));
			}
			foreach (XmlNode obj in objectList.ChildNodes)
			{
				if (obj.NodeType != XmlNodeType.Element)
				{
					continue;
				}
				int index = (int)ParseNumber(Attribute(obj, "index", null));
				bool hasSubObjects = false;
				foreach (XmlNode sub in obj.ChildNodes)
				{
					if (sub.NodeType == XmlNodeType.Element && sub.Name == "SubObject")
					{
						hasSubObjects = true;
						SetObject(index, (int)ParseNumber(Attribute(sub, "subIndex", null)),
							Attribute(sub, "dataType", Attribute(obj, "dataType", null)),
							Attribute(sub, "defaultValue", Attribute(obj, "defaultValue", "")));
					}
				}
				if (!hasSubObjects)
				{
					SetObject(index, 0, Attribute(obj, "dataType", null), Attribute(obj, "defaultValue", ""));
				}
			}
		}

		/// <summary>
		/// Adds or replaces an object. dataType is an ODDataType name or, as OD XML files may spell
		/// it, INTEGERn for INTn; value is decimal or 0x hex for integers, invariant for reals, the text
		/// itself for strings (one byte per character).
		/// </summary>
		public void SetObject(int index, int subIndex, string dataType, string value)
		{
			DeviceObject o = Encode(RalveLin.CTool.ToODDataType(dataType.ToUpperInvariant().Replace("INTEGER", "INT")), value ?? "");
			lock (sync)
			{
				objects[Key(index, subIndex)] = o;
			}
		}

		/// <summary>
		/// The bytes an object holds now, or null when the device has no such object.
		/// </summary>
		public byte[] GetData(int index, int subIndex)
		{
			lock (sync)
			{
				DeviceObject o;
				return objects.TryGetValue(Key(index, subIndex), out o) ? (byte[])o.Data.Clone() : null;
			}
		}

		public void Dispose()
		{
			VirtualCanBus.Detach(this);
		}

		void IVirtualCanNode.Receive(TPCANMsg message)
		{
			if ((message.MSGTYPE & (TPCANMessageType.PCAN_MESSAGE_RTR | TPCANMessageType.PCAN_MESSAGE_EXTENDED)) != 0
				|| message.ID != 0x600 + nodeId || message.LEN != 8)
			{
				return;
			}
			lock (sync)
			{
				Serve(message.DATA);
			}
		}

		private void Serve(byte[] d)
		{
			byte cmd = d[0];
			int index = d[1] | (d[2] << 8);
			int subIndex = d[3];

			if (cmd == 0x80)
			{
				// The client aborts the transfer.
				transfer = Transfer.None;
				return;
			}
			if (transfer == Transfer.BlockDownloading)
			{
				BlockDownloadSegment(d);
				return;
			}
			switch (cmd >> 5)
			{
				case 0:
					DownloadSegment(d);
					break;
				case 1:
					InitiateDownload(d, index, subIndex);
					break;
				case 2:
					InitiateUpload(index, subIndex);
					break;
				case 3:
					UploadSegment(d);
					break;
				case 5:
					switch (cmd & 0x03)
					{
						case 0:
							InitiateBlockUpload(d, index, subIndex);
							break;
						case 1:
							EndBlockUpload();
							break;
						case 2:
							BlockUploadAck(d);
							break;
						default:
							StartBlockUpload();
							break;
					}
					break;
				case 6:
					if ((cmd & 0x01) == 0)
						InitiateBlockDownload(d, index, subIndex);
					else
						EndBlockDownload(d);
					break;
				default:
					Abort(index, subIndex, ABORT_COMMAND);
					break;
			}
		}

		private void InitiateUpload(int index, int subIndex)
		{
			if (!StartTransfer(index, subIndex))
			{
				return;
			}
			byte[] data = transferObject.Data;
			if (data.Length >= 1 && data.Length <= 4)
			{
				// Expedited, size indicated: 0x43 | n << 2 with n unused bytes.
				byte[] reply = Reply((byte)(0x43 | ((4 - data.Length) << 2)), index, subIndex);
				Array.Copy(data, 0, reply, 4, data.Length);
				Send(reply);
				transfer = Transfer.None;
			}
			else
			{
				uploadData = (byte[])data.Clone();
				uploadPos = 0;
				toggle = false;
				transfer = Transfer.SegmentedUpload;
				Send(Reply(0x41, index, subIndex, (uint)data.Length));
			}
		}

		private void UploadSegment(byte[] d)
		{
			if (transfer != Transfer.SegmentedUpload)
			{
				Abort(transferIndex, transferSubIndex, ABORT_COMMAND);
				return;
			}
			if (((d[0] & 0x10) != 0) != toggle)
			{
				Abort(transferIndex, transferSubIndex, ABORT_TOGGLE);
				return;
			}
			int n = Math.Min(7, uploadData.Length - uploadPos);
			bool last = uploadPos + n >= uploadData.Length;
			byte[] reply = new byte[8];
			reply[0] = (byte)((toggle ? 0x10 : 0) | ((7 - n) << 1) | (last ? 1 : 0));
			Array.Copy(uploadData, uploadPos, reply, 1, n);
			uploadPos += n;
			toggle = !toggle;
			if (last)
			{
				transfer = Transfer.None;
			}
			Send(reply);
		}

		private void InitiateDownload(byte[] d, int index, int subIndex)
		{
			if (!StartTransfer(index, subIndex))
			{
				return;
			}
			bool expedited = (d[0] & 0x02) != 0;
			bool size = (d[0] & 0x01) != 0;
			if (expedited)
			{
				// Without a size, the object's own size tells how many of the 4 bytes count.
				int n = size ? 4 - ((d[0] >> 2) & 0x03) : (transferObject.Size > 0 ? transferObject.Size : 4);
				transfer = Transfer.None;
				if (transferObject.Size > 0 && n != transferObject.Size)
				{
					Abort(index, subIndex, ABORT_LENGTH);
					return;
				}
				byte[] data = new byte[n];
				Array.Copy(d, 4, data, 0, n);
				transferObject.Data = data;
			}
			else
			{
				sizeIndicated = size;
				indicatedSize = ReadUInt32(d, 4);
				downloadData = new List<byte>();
				toggle = false;
				transfer = Transfer.SegmentedDownload;
			}
			Send(Reply(0x60, index, subIndex));
		}

		private void DownloadSegment(byte[] d)
		{
			if (transfer != Transfer.SegmentedDownload)
			{
				Abort(transferIndex, transferSubIndex, ABORT_COMMAND);
				return;
			}
			if (((d[0] & 0x10) != 0) != toggle)
			{
				Abort(transferIndex, transferSubIndex, ABORT_TOGGLE);
				return;
			}
			int unused = (d[0] >> 1) & 0x07;
			for (int i = 1; i < 8 - unused; i++)
			{
				downloadData.Add(d[i]);
			}
			byte[] reply = new byte[8];
			reply[0] = (byte)(0x20 | (toggle ? 0x10 : 0));
			toggle = !toggle;
			if ((d[0] & 0x01) != 0)
			{
				if (!Store())
				{
					return;
				}
				transfer = Transfer.None;
			}
			Send(reply);
		}

		private void InitiateBlockUpload(byte[] d, int index, int subIndex)
		{
			if (!StartTransfer(index, subIndex))
			{
				return;
			}
			if (d[4] < 1 || d[4] > 127)
			{
				Abort(index, subIndex, ABORT_BLOCK_SIZE);
				return;
			}
			blockSize = d[4];
			useCRC = (d[0] & 0x04) != 0;
			uploadData = (byte[])transferObject.Data.Clone();
			uploadPos = 0;
			transfer = Transfer.BlockUploadInitiated;
			// 0xC2: size indicated; 0x04 adds CRC support when the client has it too.
			Send(Reply((byte)(0xC2 | (useCRC ? 0x04 : 0)), index, subIndex, (uint)uploadData.Length));
		}

		private void StartBlockUpload()
		{
			if (transfer != Transfer.BlockUploadInitiated)
			{
				Abort(transferIndex, transferSubIndex, ABORT_COMMAND);
				return;
			}
			SendBlock();
		}

		/// <summary>
		/// Sends segments 1..blockSize of 7 bytes from uploadPos; bit 7 marks the last one of the
		/// data.
		/// </summary>
		private void SendBlock()
		{
			transfer = Transfer.BlockUploading;
			blockStartPos = uploadPos;
			segmentsSent = 0;
			lastSegmentSent = false;
			while (segmentsSent < blockSize && !lastSegmentSent)
			{
				int n = Math.Min(7, uploadData.Length - uploadPos);
				lastSegmentSent = uploadPos + n >= uploadData.Length;
				segmentsSent++;
				byte[] segment = new byte[8];
				segment[0] = (byte)(segmentsSent | (lastSegmentSent ? 0x80 : 0));
				Array.Copy(uploadData, uploadPos, segment, 1, n);
				uploadPos += n;
				lastSegmentBytes = n;
				Send(segment);
			}
		}

		private void BlockUploadAck(byte[] d)
		{
			if (transfer != Transfer.BlockUploading)
			{
				Abort(transferIndex, transferSubIndex, ABORT_COMMAND);
				return;
			}
			int ackSequence = d[1];
			if (ackSequence > segmentsSent)
			{
				Abort(transferIndex, transferSubIndex, ABORT_SEQUENCE);
				return;
			}
			if (d[2] < 1 || d[2] > 127)
			{
				Abort(transferIndex, transferSubIndex, ABORT_BLOCK_SIZE);
				return;
			}
			blockSize = d[2];
			if (ackSequence == segmentsSent && lastSegmentSent)
			{
				// All data confirmed: end with the unused bytes of the last segment and the CRC.
				transfer = Transfer.BlockUploadEnding;
				byte[] end = new byte[8];
				end[0] = (byte)(0xC1 | ((7 - lastSegmentBytes) << 2));
				if (useCRC)
				{
					ushort crc = RalveLin.CANOpenCRC.CRC(uploadData);
					end[1] = (byte)(crc & 0xFF);
					end[2] = (byte)(crc >> 8);
				}
				Send(end);
				return;
			}
			// Segments after the confirmed ones are sent again in the next block.
			uploadPos = Math.Min(uploadData.Length, blockStartPos + 7 * ackSequence);
			SendBlock();
		}

		private void EndBlockUpload()
		{
			if (transfer != Transfer.BlockUploadEnding)
			{
				Abort(transferIndex, transferSubIndex, ABORT_COMMAND);
				return;
			}
			transfer = Transfer.None;
		}

		private void InitiateBlockDownload(byte[] d, int index, int subIndex)
		{
			if (!StartTransfer(index, subIndex))
			{
				return;
			}
			useCRC = (d[0] & 0x04) != 0;
			sizeIndicated = (d[0] & 0x02) != 0;
			indicatedSize = ReadUInt32(d, 4);
			downloadData = new List<byte>();
			expectedSequence = 1;
			transfer = Transfer.BlockDownloading;
			byte[] reply = Reply((byte)(0xA0 | (useCRC ? 0x04 : 0)), index, subIndex);
			reply[4] = DOWNLOAD_BLOCK_SIZE;
			Send(reply);
		}

		private void BlockDownloadSegment(byte[] d)
		{
			int sequence = d[0] & 0x7F;
			bool last = (d[0] & 0x80) != 0;
			if (sequence == expectedSequence)
			{
				// All 7 bytes are kept; the end frame tells how many of the last are unused.
				for (int i = 1; i < 8; i++)
				{
					downloadData.Add(d[i]);
				}
				expectedSequence++;
			}
			else
			{
				last = false;
			}
			if (last || sequence == DOWNLOAD_BLOCK_SIZE)
			{
				byte[] ack = new byte[8];
				ack[0] = 0xA2;
				ack[1] = (byte)(expectedSequence - 1);
				ack[2] = DOWNLOAD_BLOCK_SIZE;
				expectedSequence = 1;
				if (last)
				{
					transfer = Transfer.BlockDownloadEnding;
				}
				Send(ack);
			}
		}

		private void EndBlockDownload(byte[] d)
		{
			if (transfer != Transfer.BlockDownloadEnding)
			{
				Abort(transferIndex, transferSubIndex, ABORT_COMMAND);
				return;
			}
			int unused = (d[0] >> 2) & 0x07;
			downloadData.RemoveRange(downloadData.Count - unused, unused);
			if (useCRC && (d[1] | (d[2] << 8)) != RalveLin.CANOpenCRC.CRC(downloadData.ToArray()))
			{
				Abort(transferIndex, transferSubIndex, ABORT_CRC);
				return;
			}
			if (!Store())
			{
				return;
			}
			transfer = Transfer.None;
			byte[] reply = new byte[8];
			reply[0] = 0xA1;
			Send(reply);
		}

		/// <summary>
		/// Looks up the object of a new transfer; aborts when the device does not hold it.
		/// </summary>
		private bool StartTransfer(int index, int subIndex)
		{
			transfer = Transfer.None;
			transferIndex = index;
			transferSubIndex = subIndex;
			if (!objects.TryGetValue(Key(index, subIndex), out transferObject))
			{
				Abort(index, subIndex, ABORT_NO_OBJECT);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Keeps the downloaded bytes when their length fits the announced size and the object.
		/// </summary>
		private bool Store()
		{
			if ((sizeIndicated && downloadData.Count != indicatedSize)
				|| (transferObject.Size > 0 && downloadData.Count != transferObject.Size))
			{
				Abort(transferIndex, transferSubIndex, ABORT_LENGTH);
				return false;
			}
			transferObject.Data = downloadData.ToArray();
			return true;
		}

		private void Abort(int index, int subIndex, uint code)
		{
			transfer = Transfer.None;
			Send(Reply(0x80, index, subIndex, code));
		}

		private static byte[] Reply(byte cmd, int index, int subIndex, uint data = 0)
		{
			byte[] reply = new byte[8];
			reply[0] = cmd;
			reply[1] = (byte)(index & 0xFF);
			reply[2] = (byte)(index >> 8);
			reply[3] = (byte)subIndex;
			for (int i = 0; i < 4; i++)
			{
				reply[4 + i] = (byte)(data >> (8 * i));
			}
			return reply;
		}

		private void Send(byte[] data)
		{
			TPCANMsg message = new TPCANMsg();
			message.ID = (uint)(0x580 + nodeId);
			message.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;
			message.LEN = 8;
			message.DATA = data;
			VirtualCanBus.Send(this, message);
		}

		private static uint ReadUInt32(byte[] d, int offset)
		{
			return (uint)(d[offset] | (d[offset + 1] << 8) | (d[offset + 2] << 16) | (d[offset + 3] << 24));
		}

		private static int Key(int index, int subIndex)
		{
			return (index << 8) | subIndex;
		}

		private static string Attribute(XmlNode node, string name, string fallback)
		{
			XmlAttribute a = node.Attributes[name];
			return a != null ? a.Value : fallback;
		}

		/// <summary>
		/// Decimal or 0x hex.
		/// </summary>
		private static ulong ParseNumber(string text)
		{
			if (text == null)
			{
				throw new FormatException("A number is missing.");
			}
			text = text.Trim();
			if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				return ulong.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			}
			return ulong.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The object for a data type and value text.
		/// </summary>
		private static DeviceObject Encode(RalveLin.ODDataType dataType, string value)
		{
			switch (dataType)
			{
				case RalveLin.ODDataType.REAL32:
					return new DeviceObject { Size = 4, Data = BitConverter.GetBytes((float)Real(value)) };
				case RalveLin.ODDataType.REAL64:
					return new DeviceObject { Size = 8, Data = BitConverter.GetBytes(Real(value)) };
				case RalveLin.ODDataType.VISIBLE_STRING:
				case RalveLin.ODDataType.UNICODE_STRING:
					byte[] text = new byte[value.Length];
					for (int i = 0; i < value.Length; i++)
					{
						text[i] = (byte)value[i];
					}
					return new DeviceObject { Size = 0, Data = text };
				default:
					return Integer(value, RalveLin.CTool.GetLength(dataType) / 8);
			}
		}

		/// <summary>
		/// Little-endian integer of size bytes: hex gives the bit pattern, a negative decimal its
		/// two's complement, no text 0.
		/// </summary>
		private static DeviceObject Integer(string value, int size)
		{
			string text = value.Trim();
			ulong bits = text.Length == 0 ? 0
				: text.StartsWith("-") ? unchecked((ulong)long.Parse(text, CultureInfo.InvariantCulture))
				: ParseNumber(text);
			byte[] data = new byte[size];
			for (int i = 0; i < size; i++)
			{
				data[i] = (byte)(bits >> (8 * i));
			}
			return new DeviceObject { Size = size, Data = data };
		}

		private static double Real(string value)
		{
			double result;
			return double.TryParse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
		}
	}
}
