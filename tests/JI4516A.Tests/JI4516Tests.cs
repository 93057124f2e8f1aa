/*
 * Checks JI4516 against the FTDI stub's simulated bus of one non-JI-4516 device followed by two
 * JI-4516s. It covers counting, the location mask, serial lookup, opening, closing and the Write,
 * Read and WriteWO command exchange. xUnit makes a new instance for each test, so the constructor
 * resets the stub's bus before every test.
 */
using System;
using JI4516A_NET;
using Xunit;

// 所有測試共用環境變數 FTD2XX_DEVICES，不可平行執行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JI4516A.Tests
{
    public class JI4516Tests
    {
        // 匯流排：裝置 0 不是 JI-4516，裝置 1、2 是
        const string Bus = "FT232R USB UART:A50285BI;JI-4516:JI000001;JI-4516:JI000002";

        public JI4516Tests()
        {
            // The stub keeps the Device of an unchanged entry at the same position, so going
            // straight to Bus would keep devices opened or values stored by an earlier test;
            // reading an empty bus first drops them all.
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", null);
            new JI4516().GetJI4516DeviceCNT(out _);     // 清空匯流排，裝置狀態重來
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", Bus);
        }

        [Fact]
        public void NoDevices()
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", null);
            JI4516 ji4516 = new JI4516();
            // With no devices, Open reports -2 and OpenBySerialNumber -1, while the count and mask
            // are still read successfully as 0.
            Assert.Equal(-2, ji4516.Open());
            Assert.Equal(-1, ji4516.OpenBySerialNumber("JI000001"));
            Assert.Equal(0, ji4516.GetJI4516DeviceCNT(out int count));
            Assert.Equal(0, count);
            Assert.Equal(0, ji4516.GetJI4516Location(out int location));
            Assert.Equal(0, location);
            Assert.Equal(-1, ji4516.GetJI4516DeviceSerialNumber(0, out _));
        }

        [Fact]
        public void Open_TakesNextFreeJI4516_ThenMinus2()
        {
            JI4516 first = new JI4516(), second = new JI4516();
            // Open skips device 0 and takes the lowest JI-4516 that is free, so first gets device
            // 1 and second gets device 2.
            Assert.Equal(0, first.Open());
            Assert.Equal(-1, first.GetJI4516DeviceSerialNumber(1, out _));      //裝置 1 被開啟
            Assert.Equal(0, second.Open());
            Assert.Equal(-1, second.GetJI4516DeviceSerialNumber(2, out _));
            Assert.Equal(-2, new JI4516().Open());      //裝置 0 不是 JI-4516
        }

        [Fact]
        public void OpenBySerialNumber_OpensThatDevice()
        {
            JI4516 ji4516 = new JI4516();
            Assert.Equal(0, ji4516.OpenBySerialNumber("JI000002"));
            Assert.Equal(-1, ji4516.GetJI4516DeviceSerialNumber(2, out _));
            Assert.Equal(0, ji4516.GetJI4516DeviceSerialNumber(1, out _));
            Assert.Equal(-1, new JI4516().OpenBySerialNumber("NOSUCH"));
        }

        [Fact]
        public void GetJI4516DeviceCNT_CountsOnlyJI4516()
        {
            Assert.Equal(0, new JI4516().GetJI4516DeviceCNT(out int count));
            Assert.Equal(2, count);
        }

        [Fact]
        public void GetJI4516Location_SetsBitOfEachJI4516()
        {
            Assert.Equal(0, new JI4516().GetJI4516Location(out int location));
            // 0b110 sets bits 1 and 2, the bus positions of the two JI-4516 entries.
            Assert.Equal(0b110, location);
        }

        [Fact]
        public void GetJI4516DeviceSerialNumber_OnlyFreeJI4516InRange()
        {
            JI4516 ji4516 = new JI4516();
            Assert.Equal(0, ji4516.GetJI4516DeviceSerialNumber(2, out string serialNumber));
            Assert.Equal("JI000002", serialNumber);
            Assert.Equal(-1, ji4516.GetJI4516DeviceSerialNumber(0, out _));     //不是 JI-4516
            // Index 3 is past the three-entry bus and -1 is negative, so both fail.
            Assert.Equal(-1, ji4516.GetJI4516DeviceSerialNumber(3, out _));
            Assert.Equal(-1, ji4516.GetJI4516DeviceSerialNumber(-1, out _));
        }

        [Fact]
        public void Close_ClosesOpenDevice_Minus1WhenNothingOpen()
        {
            JI4516 ji4516 = new JI4516();
            Assert.Equal(-1, ji4516.Close());
            ji4516.Open();
            Assert.Equal(0, ji4516.Close());
            Assert.Equal(0, ji4516.GetJI4516DeviceSerialNumber(1, out _));      //又可以使用
        }

        [Fact]
        public void WriteAndRead_StoredValue_UnknownNameMinus1()
        {
            JI4516 ji4516 = new JI4516();
            ji4516.Open();
            Assert.Equal(0, ji4516.Write("VOLT=12"));
            // The stub answers "12!" to $VOLT, and Read gives back "12" without the trailing '!'.
            Assert.Equal(0, ji4516.Read("VOLT", out string recDataStr));
            Assert.Equal("12", recDataStr);
            // The stub answers '?' for a name that was never stored, and Write and Read both
            // report that as -1.
            Assert.Equal(-1, ji4516.Write("CURR"));
            Assert.Equal(-1, ji4516.Read("CURR", out _));
        }

        [Fact]
        public void WriteWO_AnswerSpoilsNextRead_UnlessClrUARTRx()
        {
            JI4516 ji4516 = new JI4516();
            ji4516.Open();
            Assert.Equal(0, ji4516.WriteWO("VOLT=12"));
            // WriteWO leaves its '!' answer unread, so this Read receives it ahead of "12!" and
            // returns "!12".
            ji4516.Read("VOLT", out string recDataStr);
            Assert.Equal("!12", recDataStr);
            ji4516.WriteWO("VOLT=5");
            // Discards the '!' left by WriteWO("VOLT=5"), so the next Read returns just "5".
            Assert.Equal(0, ji4516.ClrUARTRx());
            ji4516.Read("VOLT", out recDataStr);
            Assert.Equal("5", recDataStr);
        }
    }
}
