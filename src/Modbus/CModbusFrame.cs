using System;
using System.Text;

namespace Modbus
{
    /// <summary>
    /// Builds Modbus TCP frames for sending and parses received ones. The 7-byte header carries a
    /// unit byte, a sequence byte and the remaining length; the function code is at byte 7.
    /// </summary>
    public class CModbusFrame
    {
        /// <summary>
        /// Currently static counter distributing transmission sequence numbers
        /// in all transmitted messges, and echoed in all response messages
        /// </summary>
        static byte FrameCount = 0;

        /// <summary>
        /// The raw bytes in this frame
        /// </summary>
        byte[] FrameImage;

        /// <summary>
        /// Size of the frame in bytes
        /// </summary>
        int Size;
        
        /// <summary>
        /// User counter designating the board to whom this
        /// message is intended
        /// </summary>
        int userNr;

        /// <summary>
        /// Transmission sequence counter - should echo in responses
        /// </summary>
        int txCounter;
        
        /// <summary>
        /// Modbus address - static at 255
        /// </summary>
        int subAddr;

        /// <summary>
        /// Starting register
        /// </summary>
        int regStart;

        /// <summary>
        /// The frame is a response
        /// </summary>
        bool responseframe = false;

        /// <summary>
        /// Frame is an error response
        /// </summary>
        bool error = false;

        /// <summary>
        /// Build a blank frame
        /// </summary>
        private CModbusFrame() { }

        /// <summary>
        /// User counter designating the board to whom this
        /// message is intended
        /// </summary>
        public int UserNr
        {
            get
            {
                return userNr;
            }
        }

        /// <summary>
        /// Transmission sequence counter
        /// </summary>
        public int TxCounter
        {
            get
            {
                return txCounter;
            }
        }

        /// <summary>
        /// Modbus address - supposed to be 255
        /// </summary>
        public int SubAddr
        {
            get
            {
                return subAddr;
            }
        }

        /// <summary>
        /// Starting address of the register
        /// </summary>
        public int RegStart
        {
            get
            {
                return regStart;
            }
        }

        /// <summary>
        /// The send/receive data in this frame
        /// </summary>
        ushort[] data;
        public ushort[] Data
        {
            get
            {
                return data;
            }
        }

        /// <summary>
        /// The frame contains an error response
        /// </summary>
        public bool Error
        {
            get
            {
                return error;
            }
        }

        /// <summary>
        /// Return the raw content of the frame in hi-endian format (big-endian I guess)
        /// </summary>
        /// <returns>A byte array containing the frame as it will move across a
        /// network connection.</returns>
        public byte[] ToByteArray()
        {
            // A copy is returned so callers cannot alter the stored frame image.
            byte[] ret = new byte[FrameImage.Length];
            Array.Copy(FrameImage, ret, ret.Length);
            return ret;
        }

        /// <summary>
        /// Frame is a response
        /// </summary>
        public bool ResponseFrame
        {
            get
            {
                return responseframe;
            }
        }

        /// <summary>
        /// Utility function to generate a modbus input register read request
        /// </summary>
        /// <param name="Id">controller index</param>
        /// <param name="SubAddr">modbus address (always 255)</param>
        /// <param name="RegStart">starting register index</param>
        /// <param name="RegCount">number of registers to read</param>
        /// <returns></returns>
        public static CModbusFrame CreateModBusRequest(
            int Id, 
            int SubAddr, 
            int RegStart, 
            short RegCount
            )
        {
            CModbusFrame myFrame = new CModbusFrame();

            // 7 header bytes plus function, two start bytes and two count bytes makes 12; the
            // length field becomes 12 - 6 = 6.
            myFrame.Size = 6 + 6;
            myFrame.FrameImage = new byte[myFrame.Size];

            myFrame.MakeMBAP(Id, SubAddr, RegStart);

            // MbsCode
            myFrame.FrameImage[7] = 4;
            // Register start address
            myFrame.FrameImage[8] = (byte)((myFrame.regStart >> 8) & 0xFF);
            // Only the low 16 bits of regStart go into the frame; larger values are silently
            // truncated.
            myFrame.FrameImage[9] = (byte)(myFrame.regStart & 0xFF);
            // Register count
            myFrame.FrameImage[10] = (byte)((RegCount >> 8) & 0xFF);
            myFrame.FrameImage[11] = (byte)(RegCount & 0xFF);

            return myFrame;
        }

        /// <summary>
        /// Utility function to create a CModbusFrame from a network stream
        /// </summary>
        /// <param name="RxData"></param>
        /// <returns>A CModbusFrame containing the data</returns>
        public static CModbusFrame CreateModbusFrame(byte[] RxData)
        {
            int i, size;

            CModbusFrame ret = null;

            // Frames of 7 bytes or more always return an object, even when the length check below
            // fails. In that case Size and data stay unset and the function code is not parsed.
            if (RxData.Length >= 7)
            {
                ret = new CModbusFrame();

                // This frame is a received frame
                ret.responseframe = true;

                ret.FrameImage = RxData;

                // Assumes the following frame structure:
                ret.userNr = RxData[0];
                ret.txCounter = RxData[1];
                // Expected total length is the header length field plus the 6 bytes before it: a
                // field of 0x0009 means 15 bytes.
                i = (RxData[4] << 8) + RxData[5] + 6;
                ret.subAddr = RxData[6];

                if (RxData.Length == i && RxData.Length >= 9)
                {
                    ret.Size = i;

                    switch (ret.FrameImage[7])
                    {
                        // Return values of an inputregs request
                        case 4:
                            // The byte count is halved into a register count, so an odd count
                            // drops its last byte: 5 bytes gives 2 registers.
                            size = ret.FrameImage[8] >> 1;
                            i = 9;
                            if (i + size * 2 > ret.FrameImage.Length)
                            {
                                return null;
                            }
                            ret.data = new ushort[size];
                            for (int j = 0; j < size; j++)
                            {
                                ret.data[j] = (ushort)((ret.FrameImage[i] << 8) + ret.FrameImage[i + 1]);
                                i += 2;
                            }
                            break;
                        // Response to a write single register  
                        case 6:
                            // The 12-byte minimum covers the echoed address at 8..9 and value at
                            // 10..11.
                            if (ret.FrameImage.Length < 12)
                            {
                                return null;
                            }
                            ret.regStart = (ret.FrameImage[8] << 8) + ret.FrameImage[9];
                            ret.data = new ushort[1] 
                            { 
                                (ushort)((ret.FrameImage[10] << 8) + ret.FrameImage[11]) 
                            };
                            break;
                        // Response to a write multiple registers
                        case 16:
                            if (ret.FrameImage.Length < 12)
                            {
                                return null;
                            }
                            ret.regStart = (ret.FrameImage[8] << 8) + ret.FrameImage[9];
                            // For function 16 the register count is read into a local and not
                            // stored, so Data stays null for these responses.
                            size = (ret.FrameImage[10] << 8) + ret.FrameImage[11];
                            break;
                        // Error
                        case 5:
                        // Any function code not handled above, including 5, is treated as an
                        // error. Data[0] packs the function code in the high byte and the next
                        // byte in the low byte: 0x84 0x02 gives 0x8402.
                        default:
                            ret.error = true;
                            ret.data = new ushort[1];
                            ret.data[0] = (ushort)((ret.FrameImage[7] << 8) | ret.FrameImage[8]);
                            break;

                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Prepends a Modbus Application Level Protocol (MBAP) header
        /// This is Modbus TCP protocol.
        /// </summary>
        /// <param name="UserNr"></param>
        /// <param name="SubAddr"></param>
        /// <param name="RegStart"></param>
        private void MakeMBAP(
            int UserNr, 
            int SubAddr,
            int RegStart)
        {
            // This is the length of the frame as per the protocol specification
            int j = this.Size - 6;

            // Header values are taken from the arguments and the fields are set before anything
            // else is written, so Size must already be set by the caller.
            this.userNr     = UserNr;
            // The shared counter advances once per built frame, wraps from 255 to 0, and is not
            // synchronized across threads.
            this.txCounter  = FrameCount++;
            this.subAddr    = SubAddr;
            this.regStart   = RegStart;

            // Write the 7-byte MBAP header as per spec
            this.FrameImage[0] = (byte)this.userNr; 
            // Bytes 2 and 3 stay zero, marking the Modbus protocol identifier.
            this.FrameImage[1] = (byte)this.txCounter;
            this.FrameImage[2] = 0;
            this.FrameImage[3] = 0;
            this.FrameImage[4] = (byte)((j >> 8) & 0xFF);
            this.FrameImage[5] = (byte)(j & 0xFF);
            this.FrameImage[6] = (byte)this.subAddr;
        }

        /// <summary>
        /// Utility function to create a CModbusFrame from given parameters.
        /// </summary>
        /// <param name="Id">Controller id (always 0)</param>
        /// <param name="SubAddr">Modbus address (always 255)</param>
        /// <param name="RegStart">Starting register address to write to</param>
        /// <param name="Data">The data value to write (16-bit value)</param>
        /// <returns></returns>
        public static CModbusFrame CreateModbusFrame(
            int Id, 
            int SubAddr, 
            int RegStart, 
            short Data)
        {
            CModbusFrame myFrame = new CModbusFrame();

            // Calculate the size of the frame in bytes
            myFrame.Size = 6 + 6;
            myFrame.FrameImage = new byte[myFrame.Size];

            myFrame.MakeMBAP(Id, SubAddr, RegStart);

            // MbsCode
            myFrame.FrameImage[7] = 6; // Write single register
            // Register start address
            myFrame.FrameImage[8] = (byte)((myFrame.regStart >> 8) & 0xFF);
            myFrame.FrameImage[9] = (byte)(myFrame.regStart & 0xFF);
            // Register value
            myFrame.FrameImage[10] = (byte)((Data >> 8) & 255);
            myFrame.FrameImage[11] = (byte)(Data & 255);
            return myFrame;
        }

        /// <summary>
        /// Utility function to create a CModbusFrame from given parameters.
        /// </summary>
        /// <param name="Id">Controller id (always 0)</param>
        /// <param name="SubAddr">Modbus address (always 255)</param>
        /// <param name="RegStart">Starting register address to write to</param>
        /// <param name="Data">The data value to write (a 32-bit value)</param>
        /// <returns></returns>

        public static CModbusFrame CreateModbusFrame(
            int Id, 
            int SubAddr, 
            int RegStart, 
            int Data
            )
        {
            CModbusFrame myFrame = new CModbusFrame();

            // 7 header bytes, plus function, start, count and byte-count fields, plus 4 data
            // bytes, makes 17.
            myFrame.Size = 6 + 7 + 4;
            myFrame.FrameImage = new byte[myFrame.Size];

            myFrame.MakeMBAP(Id, SubAddr, RegStart);

            myFrame.FrameImage[7] = 16; // Write multiple registers
            // Register start address
            myFrame.FrameImage[8] = (byte)((myFrame.regStart >> 8) & 0xFF);
            myFrame.FrameImage[9] = (byte)(myFrame.regStart & 0xFF);
            // Register count
            myFrame.FrameImage[10] = 0;
            myFrame.FrameImage[11] = 2;
            // Byte count
            myFrame.FrameImage[12] = 4;
            // Write the data
            myFrame.FrameImage[13] = (byte)((Data >> 24) & 255);
            // The int is sent big-endian across two registers: 0x12345678 gives 12 34 56 78.
            myFrame.FrameImage[14] = (byte)((Data >> 16) & 255);
            myFrame.FrameImage[15] = (byte)((Data >> 8) & 255);
            myFrame.FrameImage[16] = (byte)(Data & 255);

            return myFrame;
        }

        /// <summary>
        /// Utility function to create a CModbusFrame from given parameters.
        /// </summary>
        /// <param name="Id">Controller id (always 0)</param>
        /// <param name="SubAddr">Modbus address (always 255)</param>
        /// <param name="RegStart">Starting register address to write to</param>
        /// <param name="Data">The data value to write (float)</param>
        /// <returns></returns>
        public static CModbusFrame CreateModbusFrame(
            int Id, 
            int SubAddr, 
            int RegStart, 
            float Data
            )
        {
            CModbusFrame myFrame = new CModbusFrame();

            UValue utmp;

            // Setting _ival before _fval satisfies definite assignment of the struct; the float
            // then overwrites the same storage.
            utmp._ival = 0;
            utmp._fval = Data;

            myFrame.Size = 6 + 7 + 4;
            myFrame.FrameImage = new byte[myFrame.Size];

            myFrame.MakeMBAP(Id, SubAddr, RegStart);

            myFrame.FrameImage[7] = 16; // Write multiple registers
            // Register start address
            myFrame.FrameImage[8] = (byte)((myFrame.regStart >> 8) & 0xFF);
            myFrame.FrameImage[9] = (byte)(myFrame.regStart & 0xFF);
            // Register count
            myFrame.FrameImage[10] = 0;
            myFrame.FrameImage[11] = 2;
            // Byte count
            myFrame.FrameImage[12] = 4;
            // Write the data
            myFrame.FrameImage[13] = (byte)((utmp._ival >> 24) & 255);
            // The float's bit pattern is sent big-endian, high word first: 1.0f gives 3F 80 00 00.
            myFrame.FrameImage[14] = (byte)((utmp._ival >> 16) & 255);
            myFrame.FrameImage[15] = (byte)((utmp._ival >> 8) & 255);
            myFrame.FrameImage[16] = (byte)(utmp._ival & 255);

            return myFrame;
        }
        /// <summary>
        /// Utility function to create a CModbusFrame from given parameters
        /// </summary>
        /// <param name="Id">controller index</param>
        /// <param name="SubAddr">modbus address (255)</param>
        /// <param name="RegStart">starting register</param>
        /// <param name="Data">data to write</param>
        /// <returns></returns>

        public static CModbusFrame CreateModbusFrame(
            int Id, 
            int SubAddr, 
            int RegStart, 
            short[] Data
            )
        {
            CModbusFrame myFrame = new CModbusFrame();

            int RegCount = Data.Length;

            // 13 fixed bytes plus two per register: 3 values give 19 bytes.
            myFrame.Size = 13 + RegCount * 2;
            myFrame.FrameImage = new byte[myFrame.Size];

            myFrame.MakeMBAP(Id, SubAddr, RegStart);

            myFrame.FrameImage[7] = 16; // Write multiple registers
            // Register start address
            myFrame.FrameImage[8] = (byte)((myFrame.regStart >> 8) & 0xFF);
            myFrame.FrameImage[9] = (byte)(myFrame.regStart & 0xFF);
            // Register count
            myFrame.FrameImage[10] = (byte)((RegCount >> 8) & 0xFF);
            myFrame.FrameImage[11] = (byte)(RegCount & 0xFF);
            // Byte count
            myFrame.FrameImage[12] = (byte)(RegCount * 2);

            // Insert the data
            RegCount = 13;
            // RegCount is reused here as the write index into the frame, starting after the 13
            // fixed bytes.
            foreach (short d in Data)
            {
                // Write the hi-byte
                myFrame.FrameImage[RegCount++] = (byte)((d >> 8) & 0xFF);
                // Write the lo-byte
                myFrame.FrameImage[RegCount++] = (byte)(d & 0xFF);
            }

            return myFrame;
        }


        /// <summary>
        /// Generate  a string representation.  If the frame is a response,
        /// only show the received data.  
        /// 
        /// If we're transmitting, show the register start address and the
        /// data.  Of course, this assumes byte mode operations ...
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            StringBuilder sb;

            int evlen, evreg;
            string ret;
            // Any indexing or null-data failure, for example a response with null Data, falls back
            // to the type name instead of throwing.
            try
            {
                sb = new StringBuilder();
                if (responseframe)
                {
                    sb.Append("resp:");
                    sb.Append(FrameImage[7].ToString("X2"));
                    sb.Append('[');
                    foreach (ushort l in this.Data)
                    {
                        sb.Append(l.ToString("X4"));
                    }
                    sb.Append(']');
                }
                else if (FrameImage[7] == 4)
                {
                    evlen = (FrameImage[10] << 8) | FrameImage[11];
                    sb.Append("get:");
                    sb.Append(regStart.ToString("X4"));
                    sb.Append(':');
                    sb.Append(evlen.ToString("X2"));
                }
                else
                {
                    sb.Append("set:");
                    sb.Append(regStart.ToString("X4"));
                    sb.Append(':');
                    if (FrameImage[7] == 6)
                    {
                        // For a single write this prints the two value bytes; for multiple writes
                        // it prints only the data after the byte-count field.
                        for (evreg = 10; evreg < FrameImage.Length; evreg++)
                        {
                            sb.Append(FrameImage[evreg].ToString("X2"));
                        }
                    }
                    else
                    {
                        for (evreg = 13; evreg < FrameImage.Length; evreg++)
                        {
                            sb.Append(FrameImage[evreg].ToString("X2"));
                        }
                    }
                }
                ret = sb.ToString();
            }
            catch
            {
                ret = base.ToString();
            }
            return ret;
        }
    }
}
