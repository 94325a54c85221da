/*
 * Converts between CAN messages and a serial-port byte stream. Messages queued with AddCANMsg are
 * framed by GetSerialData as ESC, 0x00, length, four identifier bytes, the data bytes and a
 * two-byte checksum sent high byte first. Every 0xAA inside the identifier, data or checksum is
 * sent twice. Bytes fed to AddSerialData run through a byte-at-a-time state machine that rebuilds
 * one message in actCanMsg and queues a copy for GetCANMsg when its checksum matches. Parser state
 * persists between calls, so a frame may be split across any number of AddSerialData calls, and
 * Empty resets both queues and the parser.
 */
using System;
using System.Collections.Generic;

namespace RalveLin
{
    /// <summary>
    /// Serial port to CAN Open data packet converter class
    /// </summary>
    public class SPConverter
    {
        /// <summary>
        /// Idle1 and Idle2 look for the ESC, 0x00 start pair. The next three states read the
        /// length, identifier and data, ChkSumRec reads the two checksum bytes, and EscRec handles
        /// the byte after an ESC inside a frame.
        /// </summary>
        private enum States
        {
            Idle1,
            Idle2,
            DataLenRec,
            IdentRec,
            CharRec,
            ChkSumRec,
            EscRec
        }

        // Escape 0xaa; followed by 0x00 marks a CAN message
        private const byte ESC = 0xaa;
        private const byte ESC2CAN = 0x00;
        private States serState;
        /// <summary>
        /// Future states in case escape character is received
        /// </summary>
        private States retState;
        /// <summary>
        /// Set when the last checksum byte was an ESC, so that the doubled ESC which follows
        /// completes the frame instead of resuming a state.
        /// </summary>
        private bool canMsgReady;
        /// <summary>
        /// Char num
        /// </summary>
        private int charNum;
        /// <summary>
        /// The message being decoded is reused for every frame, so finished messages are queued as
        /// copies.
        /// </summary>
        private CANOSMsg actCanMsg;
        /// <summary>
        /// Messages waiting to be serialised by GetSerialData, oldest first.
        /// </summary>
        private List<CANOSMsg> canMsgIn;
        /// <summary>
        /// Decoded messages waiting for GetCANMsg, oldest first.
        /// </summary>
        private List<CANOSMsg> canMsgOut;
        /// <summary>
        /// Received checksum, built by adding the two bytes; it must be zeroed at every new frame
        /// start.
        /// </summary>
        private ushort chkSum;

        /// <summary>
        /// Converter constructor
        /// </summary>
        public SPConverter()
        {
            actCanMsg = new CANOSMsg(); 
            canMsgIn = new List<CANOSMsg>();
            canMsgOut = new List<CANOSMsg>();
            Empty();
        }

        /// <summary>
        /// Adds received serial port data.
        /// </summary>
        /// <param name="data">Bytes to be added.</param>
        public void AddSerialData(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
                AddSerialChar(data[i]);
        }

        /// <summary>
        /// Gets serial characters to be sent to serial port.
        /// </summary>
        /// <returns>Byte array.</returns>
        public byte[] GetSerialData()
        {
            byte b;
            List<byte> list = new List<byte>();
            while (canMsgIn.Count != 0)
            {
                CANOSMsg msg = canMsgIn[0];
                canMsgIn.RemoveAt(0);
                list.Add(ESC);
                list.Add(ESC2CAN);
                // The length byte is written without escaping; the receiving parser rejects
                // lengths above 8.
                list.Add(msg.Length);
                for (int i = 0; i < 4; i++)
                {
                    b = msg.bIdent[i];
                    list.Add(b);
                    if (b == ESC)
                        list.Add(b);
                }
                // Only Length data bytes are sent, although the checksum covers all eight data
                // slots.
                for (int i = 0; (i < msg.Length); i++)
                {
                    b = msg.bData[i];
                    list.Add(b);
                    if (b == ESC)
                        list.Add(b);
                }
                ushort tmpCheckSum = CANCheckSum(msg);
                b = (byte)((tmpCheckSum >> 8) & 0xff);
                list.Add(b);
                if (b == ESC)
                    list.Add(b);
                b = (byte)(tmpCheckSum & 0xff);
                list.Add(b);
                if (b == ESC)
                    list.Add(b);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Gets CAN open data packet to be sent to the node
        /// </summary>
        /// <returns>Data packet, null if nothing to be sent.</returns>
        public CANOSMsg GetCANMsg()
        {
            // Returns the oldest decoded message, or null when no frame has passed its checksum
            // yet.
            if (canMsgOut.Count != 0)
            {
                CANOSMsg msg = canMsgOut[0];
                canMsgOut.RemoveAt(0);
                return msg;
            }
            return null;
        }

        /// <summary>
        /// Adds CAN open data packet to be sent.
        /// </summary>
        /// <param name="cm">Data packet.</param>
        public void AddCANMsg(CANOSMsg cm)
        {
            canMsgIn.Add(cm);
        }

        /// <summary>
        /// Initializes converter object.
        /// </summary>
        public void Empty()
        { 
            actCanMsg.Clear();
            canMsgReady = false;
            canMsgIn.Clear();
            canMsgOut.Clear();
            charNum = 0;
            retState = States.Idle1;
            serState = States.Idle1;
        }

        /// <summary>
        /// Adds character from serial port
        /// </summary>
        /// <param name="ch"></param>
        private void AddSerialChar(byte ch)
        {
            switch (serState)
            {
                // Waiting the new element to beginning with
                case States.Idle1:
                    // Each new frame search clears the ready flag and the checksum sum, since
                    // ChkSumRec accumulates into chkSum.
                    canMsgReady = false;
                    chkSum = 0;
                    if (ch == ESC)
                    {
                        serState = States.Idle2;
                    }
                    break;
                case States.Idle2:
                    // ESC followed by anything but 0x00 is ignored, and the search starts over.
                    if (ch == ESC2CAN)
                    {
                        serState = States.DataLenRec;
                    }
                    else
                    {
                        serState = States.Idle1;
                    }
                    break;
                case States.DataLenRec:
                    // A length above 8 cannot be a valid frame, so parsing drops back to searching
                    // for a start pair.
                    if (ch > 8)
                    {
                        serState = States.Idle1;
                        break;
                    }
                    else
                    {
                        actCanMsg.Clear();
                        actCanMsg.Length = ch;
                        charNum = 0;
                        serState = States.IdentRec;
                    }
                    if (ch == ESC)
                    {
                        retState = serState;
                        serState = States.EscRec;
                    }
                    break;
                case States.IdentRec:
                    // The byte is stored first. If it was an ESC, the next state is kept in
                    // retState, and EscRec must see the second ESC before parsing continues.
                    actCanMsg.bIdent[charNum] = ch;
                    charNum++;
                    if (charNum >= 4)
                    {
                        // A frame with no data (SYNC) goes straight to the checksum.
                        serState = actCanMsg.Length == 0 ? States.ChkSumRec : States.CharRec;
                        charNum = 0;
                    }
                    if (ch == ESC)
                    {
                        retState = serState;
                        serState = States.EscRec;
                    }
                    break;
                case States.CharRec:
                    actCanMsg.bData[charNum] = ch;
                    // An escaped data byte still counts toward Length; if it was the last one,
                    // parsing resumes in the checksum state after the doubled ESC.
                    if (ch == ESC)
                    {
                        charNum++;
                        if (charNum >= actCanMsg.Length)
                        {
                            retState = States.ChkSumRec;
                            charNum = 0;
                        }
                        else
                        {
                            retState = serState;
                        }
                        serState = States.EscRec;
                    }
                    else
                    {
                        charNum++;
                        if (charNum >= actCanMsg.Length)
                        {
                            serState = States.ChkSumRec;
                            charNum = 0;
                        }
                    }
                    break;
                case States.ChkSumRec:
                    // The first checksum byte (charNum 0) is shifted up 8 bits and the second is
                    // added as is, so 0x12 then 0x36 gives 0x1236.
                    chkSum = (ushort)(chkSum + (ch << ((1 - charNum) * 8)));
                    if (ch == ESC)
                    {
                        charNum++;
                        // An ESC as the last checksum byte defers the checksum test to EscRec,
                        // which runs it once the duplicate ESC arrives.
                        if (charNum >= 2)
                        {
                            //Check
                            canMsgReady = true;
                            serState = States.EscRec;
                            break;
                        }
                        retState = serState;
                        serState = States.EscRec;
                        break;
                    }
                    charNum++;
                    if (charNum >= 2)
                    {
                        // Frames with a wrong checksum are dropped without notice.
                        if (CANCheckSum(actCanMsg) == chkSum)
                            canMsgOut.Add(actCanMsg.Copy());
                        serState = States.Idle1;
                    }
                    break;
                case States.EscRec:
                    // ESC then 0x00 inside a frame abandons the partial message and starts a new
                    // one at the length byte, which lets the parser resynchronise.
                    if (ch == ESC2CAN)
                    {
                        canMsgReady = false;
                        chkSum = 0;
                        serState = States.DataLenRec;
                    }
                    else if (ch == ESC)
                    {
                        if (canMsgReady)
                        {
                            if (CANCheckSum(actCanMsg) == chkSum)
                                canMsgOut.Add(actCanMsg.Copy());
                            serState = States.Idle1;
                        }
                        else
                            serState = retState;
                    }
                    else
                    {
                        // An ESC followed by any other byte breaks the framing, so the partial
                        // message is discarded.
                        serState = States.Idle1;
                    }
                    break;
            }
        }

        /// <summary>
        /// Generates CAN open data packet verification number.
        /// </summary>
        /// <param name="cm">CAN open data packet.</param>
        /// <returns>Verification number.</returns>
        private static ushort CANCheckSum(CANOSMsg cm)
        {
            // XOR checksum. The low byte folds the length, identifier bytes 1 and 3 and the odd
            // data bytes; the high byte folds identifier bytes 0 and 2 and the even data bytes.
            // All eight data slots count whatever Length is, so bytes past Length must agree on
            // both ends. Example: length 2, data 0x12 0x34 and every other byte zero gives low
            // 0x02^0x34 = 0x36 and high 0x12, so 0x1236.
            int resultLow = cm.Length ^ cm.bIdent[1] ^ cm.bIdent[3]
                ^ cm.bData[1] ^ cm.bData[3] ^ cm.bData[5] ^ cm.bData[7];
            int resultHigh = cm.bIdent[0] ^ cm.bIdent[2]
                ^ cm.bData[0] ^ cm.bData[2] ^ cm.bData[4] ^ cm.bData[6];
            return (ushort)(resultHigh * 256 + resultLow);
        }
    }
}
