// 替身（stand-in）：代替 FTDI 的 D2XX 驅動程式包裝 FTD2XX_NET.dll，以及其後的 USB 裝置。
// 只有 JI4516.cs 用到的成員。接真實裝置時，改參考 FTDI 的 FTD2XX_NET.dll。
// 匯流排：環境變數 FTD2XX_DEVICES，依匯流排順序以 ';' 分隔，每項為 description:serial，
// 例如 JI-4516:JI000001;FT232R USB UART:A50285BI。未設定或空白代表沒有裝置。
// 每台裝置以簡單的 JI-4516 指令處理回應：$NAME=VALUE 存值並回 '!'；$NAME 回存值加 '!'，未存過回 '?'。
using System;
using System.Collections.Generic;
using System.Text;

namespace FTD2XX_NET
{
    public class FTDI     // FTDI D2XX 驅動程式替身
    {
        /// <summary>
        /// This enum has three members, numbered 0 to 2, but the real FT_STATUS has many more, with
        /// FT_DEVICE_NOT_FOUND at 2 and FT_DEVICE_NOT_OPENED at 3.
        /// </summary>
        public enum FT_STATUS
        {
            FT_OK,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            public string SerialNumber;
            public IntPtr ftHandle;
        }

        // 一台裝置，狀態在整個程式中共用
        class Device
        {
            public string Entry;
            public string Description;
            public string SerialNumber;
            public bool IsOpen;
            public StringBuilder Line = new StringBuilder();        // 收到中的指令列
            public StringBuilder RxQueue = new StringBuilder();     // 等待 PC 讀取的回應
            public Dictionary<string, string> Values = new Dictionary<string, string>();

            //------------------------------------------------------------------------------
            // 接收一個字元，'\r' 結束一列並執行指令
            //------------------------------------------------------------------------------
            public void Receive(char c)
            {
                if (c != '\r')
                {
                    Line.Append(c);
                    return;
                }
                string line = Line.ToString();
                Line.Clear();
                if (!line.StartsWith("$"))
                {
                    return;     //不是指令，丟掉不回應
                }
                string cmd = line.Substring(1);
                int eq = cmd.IndexOf('=');
                string value;
                if (eq >= 0)
                {
                    Values[cmd.Substring(0, eq)] = cmd.Substring(eq + 1);      //存值
                    RxQueue.Append('!');
                }
                else if (Values.TryGetValue(cmd, out value))
                {
                    RxQueue.Append(value).Append('!');
                }
                else
                {
                    RxQueue.Append('?');        //沒有這個名稱
                }
            }
        }

        static List<Device> bus = new List<Device>();
        Device openDevice;      //這個物件開啟中的裝置

        //------------------------------------------------------------------------------
        // 重新讀取 FTD2XX_DEVICES，位置與內容不變的裝置保留狀態
        //------------------------------------------------------------------------------
        static void readBus()
        {
            string env = Environment.GetEnvironmentVariable("FTD2XX_DEVICES") ?? "";
            string[] entries = env.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            List<Device> devices = new List<Device>();
            for (int i = 0; i < entries.Length; i++)
            {
                if (i < bus.Count && bus[i].Entry == entries[i])
                {
                    devices.Add(bus[i]);
                    continue;
                }
                int colon = entries[i].LastIndexOf(':');
                Device device = new Device();
                device.Entry = entries[i];
                device.Description = colon < 0 ? entries[i] : entries[i].Substring(0, colon);
                device.SerialNumber = colon < 0 ? "" : entries[i].Substring(colon + 1);
                devices.Add(device);
            }
            bus = devices;
        }

        //------------------------------------------------------------------------------
        // 取得已連接的設備數量
        //------------------------------------------------------------------------------
        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            readBus();
            devcount = (uint)bus.Count;
            return FT_STATUS.FT_OK;
        }

        //------------------------------------------------------------------------------
        // 填入設備清單，被開啟的設備 ftHandle 不為 0
        //------------------------------------------------------------------------------
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            readBus();
            for (int i = 0; i < devicelist.Length && i < bus.Count; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE();
                devicelist[i].Description = bus[i].Description;
                devicelist[i].SerialNumber = bus[i].SerialNumber;
                devicelist[i].ftHandle = bus[i].IsOpen ? new IntPtr(i + 1) : IntPtr.Zero;
            }
            return FT_STATUS.FT_OK;
        }

        //------------------------------------------------------------------------------
        // 開啟第一台沒被開啟、序號相同的設備
        //------------------------------------------------------------------------------
        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            readBus();
            foreach (Device device in bus)
            {
                if (device.SerialNumber == serialnumber && !device.IsOpen)
                {
                    device.IsOpen = true;
                    openDevice = device;
                    return FT_STATUS.FT_OK;
                }
            }
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        //------------------------------------------------------------------------------
        // 關閉設備
        //------------------------------------------------------------------------------
        public FT_STATUS Close()
        {
            if (openDevice == null)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            openDevice.IsOpen = false;
            openDevice = null;
            return FT_STATUS.FT_OK;
        }

        //------------------------------------------------------------------------------
        // 接收佇列中等待讀取的字元數
        //------------------------------------------------------------------------------
        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            if (openDevice == null)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            RxQueue = (uint)openDevice.RxQueue.Length;
            return FT_STATUS.FT_OK;
        }

        //------------------------------------------------------------------------------
        // 從接收佇列讀取最多 numBytesToRead 個字元
        //------------------------------------------------------------------------------
        public FT_STATUS Read(out string dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            dataBuffer = "";
            if (openDevice == null)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            // Returns at once with only what is already queued, possibly nothing; the real
            // driver's Read waits for the requested count until its read timeout.
            int count = (int)Math.Min(numBytesToRead, (uint)openDevice.RxQueue.Length);
            dataBuffer = openDevice.RxQueue.ToString(0, count);
            openDevice.RxQueue.Remove(0, count);
            numBytesRead = (uint)count;
            return FT_STATUS.FT_OK;
        }

        //------------------------------------------------------------------------------
        // 寫入 numBytesToWrite 個字元到設備
        //------------------------------------------------------------------------------
        public FT_STATUS Write(string dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            if (openDevice == null)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            for (int i = 0; i < numBytesToWrite; i++)
            {
                // The simulated device answers inside this call, so the reply is already in
                // RxQueue when Write returns, with none of the transfer delay of real hardware.
                openDevice.Receive(dataBuffer[i]);
            }
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }
    }
}
