/*
 * Checks the hex-file reader and the Modbus frames that programming and the module search rest on.
 * Each case uses hand-built input and the values the parser must give.
 */
using System;
using System.Net;
using hbf;
using Modbus;
using Xunit;

namespace DAD141Program.Tests
{
    /// <summary>The hex-file rules that programming rests on.</summary>
    public class HBFileTests
    {
        [Fact]
        public void TwoPagesWithAGapOfErasedBytes()
        {
            // objcopy's own output: an extended segment address record and start address records.
            HBFile f = new HBFile(new Uri(Harness.WriteFile("objcopy.hex",
                ":10FFE000000102030405060708090A0B0C0D0E0F99\n:10FFF000101112131415161718191A1B1C1D1E1F89\n" +
                ":040000030000FFE01A\n:020000021000EC\n:10002000808182838485868788898A8B8C8D8E8F58\n" +
                ":10003000909192939495969798999A9B9C9D9E9F48\n:0400000310000020C9\n:00000001FF\n")));
            // The data covers 0xFFE0..0xFFFF and, after segment base 0x1000 (address 0x10000),
            // 0x10020..0x1003F. EndAddr 0x10040 is one past the last byte.
            Assert.Equal(0xFFE0u, f.ProgramData.StartAddr);
            Assert.Equal(0x10040u, f.ProgramData.EndAddr);
            // An address on a 64 KiB boundary yields the extended linear address record for upper
            // word 0x0001.
            Assert.Equal(":020000040001F9", f.GetHexRecord(0x10000));
            Assert.Equal(":10FFF000101112131415161718191A1B1C1D1E1F89", f.GetHexRecord(0xFFF0, 16));
            // Addresses 0x10018..0x1001F lie in the gap and read as FF, followed by the first
            // eight data bytes at 0x10020.
            Assert.Equal(":10001800FFFFFFFFFFFFFFFF8081828384858687C4", f.GetHexRecord(0x10018, 16));
            Assert.True(f.CheckFF(0x10000, 32));
            // Seventeen bytes from 0x10010 reach 0x10020, which holds 0x80.
            Assert.False(f.CheckFF(0x10010, 17));
        }

        [Fact]
        public void BadChecksumOrRecordIsAFormatException()
        {
            // The first file has its checksum one lower than the valid record; the second has a
            // record without its leading colon.
            Assert.Throws<FormatException>(() => new HBFile(new Uri(Harness.WriteFile("bad.hex", ":10FFE000000102030405060708090A0B0C0D0E0F98\n"))));
            Assert.Throws<FormatException>(() => new HBFile(new Uri(Harness.WriteFile("bad.hex", "10FFE000000102030405060708090A0B0C0D0E0F99\n"))));
        }
    }

    /// <summary>The Modbus frames of the search for modules.</summary>
    public class CModbusFrameTests
    {
        [Fact]
        public void SearchRequestAndItsAnswer()
        {
            byte[] request = CModbusFrame.CreateModBusRequest(0, 255, 0, 2).ToByteArray();
            // The MBAP header's second transaction byte is whatever the request chose. Then come
            // protocol 0, length 6, unit 255, function 4, start 0 and count 2.
            Assert.Equal(new byte[] { 0, request[1], 0, 0, 0, 6, 255, 4, 0, 0, 0, 2 }, request);
            CModbusFrame response = CModbusFrame.CreateModbusFrame(new byte[] { 0, request[1], 0, 0, 0, 7, 255, 4, 4, 0, 0, 0x12, 0x01 });
            Assert.Equal(new ushort[] { 0, 0x1201 }, response.Data);
            // The ID is the second register with its bytes swapped: 0x1201 gives 0x0112.
            Assert.Equal(0x0112, new RxFrame(response, new IPEndPoint(IPAddress.Loopback, 502)).ID);
        }

        [Fact]
        public void ExceptionAnswerWrongLengthAndShortFrame()
        {
            // Function 0x84 is function 4 with its error bit, and Data packs the function and
            // exception code into one word.
            CModbusFrame err = CModbusFrame.CreateModbusFrame(new byte[] { 0, 1, 0, 0, 0, 3, 255, 0x84, 2 });
            Assert.True(err.Error);
            Assert.Equal(new ushort[] { 0x8402 }, err.Data);
            // With length 9 but only seven bytes following, there is no Data. Six bytes with no
            // unit ID give no frame at all.
            Assert.Null(CModbusFrame.CreateModbusFrame(new byte[] { 0, 1, 0, 0, 0, 9, 255, 4, 4, 0, 0, 0, 5 }).Data);
            Assert.Null(CModbusFrame.CreateModbusFrame(new byte[] { 0, 1, 0, 0, 0, 1 }));
        }
    }
}
