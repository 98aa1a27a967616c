using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace hbf
{
    /// <summary>
    /// The address range that holds data in a program file
    /// </summary>
    public class TProgramData
    {
        /// <summary>
        /// Lowest address holding data
        /// </summary>
        public UInt32 StartAddr;

        /// <summary>
        /// One past the highest address holding data
        /// </summary>
        public UInt32 EndAddr;
    }

    /// <summary>
    /// A program file held in memory byte by address. It reads Intel HEX and gives its data back
    /// as Intel HEX records; addresses the file does not hold read as 0xFF (erased flash).
    /// </summary>
    public class HBFile
    {
        /// <summary>
        /// The bytes of the file by address
        /// </summary>
        Dictionary<UInt32, byte> data = new Dictionary<UInt32, byte>();

        /// <summary>
        /// The address range of the data
        /// </summary>
        public TProgramData ProgramData = new TProgramData();

        /// <summary>
        /// Read an Intel HEX file: records 00 (data), 01 (end), 02 (extended segment address) and
        /// 04 (extended linear address); 03 and 05 (start addresses) are skipped.
        /// </summary>
        /// <param name="file">The file to read</param>
        /// <exception cref="FormatException">A line is not a well-formed record</exception>
        public HBFile(Uri file)
        {
            UInt32 baseAddr = 0;
            UInt32 lowest = UInt32.MaxValue, highest = 0;
            bool end = false;

            foreach (string line in File.ReadAllLines(file.LocalPath))
            {
                string rec = line.Trim();
                if (end || rec.Length == 0)
                {
                    continue;
                }
                byte[] b = ParseRecord(rec);
                switch (b[3])
                {
                    case 0:
                        for (int i = 0; i < b[0]; i++)
                        {
                            UInt32 addr = baseAddr + (UInt32)((b[1] << 8) + b[2] + i);
                            data[addr] = b[4 + i];
                            lowest = Math.Min(lowest, addr);
                            highest = Math.Max(highest, addr);
                        }
                        break;
                    case 1:
                        end = true;
                        break;
                    case 2:
                    case 4:
                        if (b[0] != 2)
                        {
                            throw new FormatException("Bad address record: " + rec);
                        }
                        // A segment address counts in 16-byte paragraphs, a linear one in 64 KiB pages.
                        baseAddr = (UInt32)((b[4] << 8) + b[5]) << (b[3] == 2 ? 4 : 16);
                        break;
                    case 3:
                    case 5:
                        break;
                    default:
                        throw new FormatException("Unknown record type: " + rec);
                }
            }
            if (data.Count > 0)
            {
                ProgramData.StartAddr = lowest;
                ProgramData.EndAddr = highest + 1;
            }
        }

        /// <summary>
        /// Convert one record to its bytes: length, address (2), type, data, checksum.
        /// </summary>
        static byte[] ParseRecord(string rec)
        {
            if (rec[0] != ':' || rec.Length < 11 || rec.Length % 2 == 0)
            {
                throw new FormatException("Not an Intel HEX record: " + rec);
            }
            byte[] b = new byte[(rec.Length - 1) / 2];
            byte sum = 0;
            for (int i = 0; i < b.Length; i++)
            {
                b[i] = byte.Parse(rec.Substring(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier);
                sum += b[i];
            }
            if (b.Length != b[0] + 5 || sum != 0)
            {
                throw new FormatException("Bad length or checksum: " + rec);
            }
            return b;
        }

        /// <summary>
        /// The byte at an address, 0xFF where the file holds none
        /// </summary>
        byte GetByte(UInt32 addr)
        {
            byte b;
            return data.TryGetValue(addr, out b) ? b : (byte)0xFF;
        }

        /// <summary>
        /// Build a record in uppercase hex with its checksum last.
        /// </summary>
        static string MakeRecord(byte type, UInt32 offset, byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(":");
            byte sum = (byte)(bytes.Length + (offset >> 8) + offset + type);

            sb.Append(bytes.Length.ToString("X2"));
            sb.Append((offset & 0xFFFF).ToString("X4"));
            sb.Append(type.ToString("X2"));
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("X2"));
                sum += b;
            }
            sb.Append(((byte)(0x100 - sum)).ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// The extended linear address record for the upper 16 bits of an address,
        /// e.g. 0x00010000 gives ":020000040001F9".
        /// </summary>
        public string GetHexRecord(UInt32 addr)
        {
            return MakeRecord(4, 0, new byte[] { (byte)(addr >> 24), (byte)(addr >> 16) });
        }

        /// <summary>
        /// A data record of len bytes from addr, at the lower 16 bits of addr.
        /// </summary>
        public string GetHexRecord(UInt32 addr, int len)
        {
            byte[] bytes = new byte[len];
            for (int i = 0; i < len; i++)
            {
                bytes[i] = GetByte(addr + (UInt32)i);
            }
            return MakeRecord(0, addr, bytes);
        }

        /// <summary>
        /// True when all len bytes from addr are 0xFF or not in the file
        /// </summary>
        public bool CheckFF(UInt32 addr, int len)
        {
            for (int i = 0; i < len; i++)
            {
                if (GetByte(addr + (UInt32)i) != 0xFF)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
