/*
 * Finds, opens and talks to one USB device through a single shared FTDI driver object from
 * FTD2XX_NET, and only devices whose description contains "JI-4516" count as JI-4516 units. The
 * enumeration methods list the devices again on every call and report int codes: 0 means success,
 * -1 means a driver or argument failure, and Open alone returns -2 when nothing usable is found.
 * Open or OpenBySerialNumber must succeed before Write, WriteWO, Read, ClrUARTRx or Close can use
 * the handle. Commands are framed as "$" + text + CR. Write and Read then poll the receive buffer
 * for '!' (success) or '?' (error); WriteWO does not wait. ClrUARTRx drains leftover replies so
 * they are not mistaken for the next answer.
 */
using System;
using System.Linq;
using FTD2XX_NET;

namespace JI4516A_NET
{
    /// <summary>
    /// Holds one device handle at a time, so a second Open on the same instance reuses the same
    /// FTDI object rather than adding a connection.
    /// </summary>
    public class JI4516     // JI-4516 通訊類別
    {
        // Create new instance of the FTDI class
        FTDI FTDIDevice = new FTDI();
        /// <summary>
        /// Refreshed by every method that lists devices, so it holds the count from the most recent
        /// call, not the count at Open.
        /// </summary>
        uint FTDIDeviceCount;
        /// <summary>
        /// Overwritten by each driver call; callers only see the int codes derived from it.
        /// </summary>
        FTDI.FT_STATUS ftStatus;

        //------------------------------------------------------------------------------
        // 開啟裝置
        //------------------------------------------------------------------------------
        public int Open()
        {
            // The count and the list come from two separate driver calls; the array below is sized
            // from this count.
            ftStatus = FTDIDevice.GetNumberOfDevices(ref FTDIDeviceCount);//是取得目前已連接到主機的設備數量
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            // Check if there are devices connected and available
            if (FTDIDeviceCount == 0)
            {
                // No devices at all is reported as -2, the same code as "none free" at the end.
                return -2;
            }

            //直接使用任何一台目前沒被連接的 JI-4516
            FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[FTDIDeviceCount];
            ftStatus = FTDIDevice.GetDeviceList(ftdiDeviceList);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            for (uint i = 0; i < FTDIDeviceCount; i++)
            {
                string deviceDescription = ftdiDeviceList[i].Description;
                // A JI-4516 counts as free when its ftHandle in the info list is zero, and the
                // first match in list order wins. For example, with [other, JI-4516 open, JI-4516
                // free], index 2 is opened.
                if (deviceDescription.Contains("JI-4516") && ftdiDeviceList[i].ftHandle == IntPtr.Zero)
                {
                    string serialNumber = ftdiDeviceList[i].SerialNumber;
                    ftStatus = FTDIDevice.OpenBySerialNumber(serialNumber);
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        return -1;
                    }
                    return 0;
                }
            }
            // -2 covers both an absence of JI-4516 devices and JI-4516 devices that all already
            // have a handle.
            return -2;       //沒有找到任何一個目前沒被連接的裝置

        }



        //------------------------------------------------------------------------------
        // 開啟裝置
        //------------------------------------------------------------------------------
        public int OpenBySerialNumber(string serialNumber)
        {
            ftStatus = FTDIDevice.GetNumberOfDevices(ref FTDIDeviceCount);//是取得目前已連接到主機的設備數量
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            // Check if there are devices connected and available
            if (FTDIDeviceCount == 0)
            {
                // Unlike Open, an empty bus gives -1 here, so this method has only one failure
                // code.
                return -1;
            }

            // The description is not checked, so any FTDI device with this serial is opened.
            ftStatus = FTDIDevice.OpenBySerialNumber(serialNumber);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            return 0;

        }

        //------------------------------------------------------------------------------
        // 讀取目前具有 JI-4516 名稱的個數
        // output: deviceCount,JI-4516 的個數
        // 傳回值：錯誤代碼
        //------------------------------------------------------------------------------
        public int GetJI4516DeviceCNT(out int deviceCount)
        {
            // Set first so that every failure path leaves the output at 0.
            deviceCount = 0;

            ftStatus = FTDIDevice.GetNumberOfDevices(ref FTDIDeviceCount);//是取得目前已連接到主機的設備數量
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            // Check if there are devices connected and available
            if (FTDIDeviceCount == 0)
            {
                // An empty bus is a success with a count of 0, not an error.
                return 0;       //沒有找到任何一個目前沒被連接的裝置
            }

            FTDI.FT_DEVICE_INFO_NODE[] ftdiDevice = new FTDI.FT_DEVICE_INFO_NODE[FTDIDeviceCount];
            ftStatus = FTDIDevice.GetDeviceList(ftdiDevice);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }


            int totalCnt = 0;
            for (uint i = 0; i < FTDIDeviceCount; i++)
            {
                string strDescription = ftdiDevice[i].Description;
                // Counts every JI-4516 whether or not it is already open, so the result can be
                // larger than what Open can actually pick from.
                if (strDescription.Contains("JI-4516"))
                {
                    totalCnt++;
                }
            }
            deviceCount = totalCnt;
            return 0;
        }

        //------------------------------------------------------------------------------
        // 讀取 JI4516 的定位器（Location），用來識別不同的 JI-4516
        // 不能使用序號，因為出廠的時候，所佈的序號都是一樣的，不可重複的。
        // output: USBLocation，JI-4516 的定位器
        // 傳回值：錯誤代碼
        //------------------------------------------------------------------------------
        public int GetJI4516Location(out int USBLocation)
        {
            // Zero devices returns success with a mask of 0, which matches the result for "no
            // JI-4516 present".
            USBLocation = 0;

            ftStatus = FTDIDevice.GetNumberOfDevices(ref FTDIDeviceCount);//是取得目前已連接到主機的設備數量
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            // Check if there are devices connected and available
            if (FTDIDeviceCount == 0)
            {
                return 0;       //沒有找到任何一個目前沒被連接的裝置
            }

            FTDI.FT_DEVICE_INFO_NODE[] ftdiDevice = new FTDI.FT_DEVICE_INFO_NODE[FTDIDeviceCount];
            ftStatus = FTDIDevice.GetDeviceList(ftdiDevice);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }


            // Bit i is set when list index i is a JI-4516. For example, [other, JI-4516, JI-4516]
            // gives bits 1 and 2, so the mask is 6.
            int locationMask = 0;
            int bitWeight = 1;
            for (int i = 0; i < FTDIDeviceCount; i++)
            {
                string strDescription = ftdiDevice[i].Description;
                if (strDescription.Contains("JI-4516"))
                {
                    locationMask |= bitWeight;
                }
                // The int shift makes index 31 set the sign bit (a negative mask), and bitWeight
                // becomes 0 after that, so indices 32 and up add nothing.
                bitWeight <<= 1;
            }
            USBLocation = locationMask;
            return 0;
        }

        //------------------------------------------------------------------------------
        // 讀取指定 JI-4516 的序號
        // input: deviceNumber，JI-4516 的編號 0, 1, ...
        // output: serialNumber,JI-4516 的serial Number
        // 傳回值：錯誤代碼
        //------------------------------------------------------------------------------
        public int GetJI4516DeviceSerialNumber(int deviceNumber, out string serialNumber)
        {
            // Left as "" on every failure path.
            serialNumber = "";

            ftStatus = FTDIDevice.GetNumberOfDevices(ref FTDIDeviceCount);//是取得目前已連接到主機的設備數量
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            // Check if there are devices connected and available
            if ((FTDIDeviceCount == 0) || (deviceNumber < 0) || (deviceNumber >= FTDIDeviceCount))
            {
                return -1;
            }

            FTDI.FT_DEVICE_INFO_NODE[] ftdiDevice = new FTDI.FT_DEVICE_INFO_NODE[FTDIDeviceCount];
            ftStatus = FTDIDevice.GetDeviceList(ftdiDevice);
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }


            string strDescription = ftdiDevice[deviceNumber].Description;
            if (!strDescription.Contains("JI-4516"))
            {
                return -1;
            }
            // An already open JI-4516 returns -1, just like a non-JI-4516 entry, so callers cannot
            // tell the two apart.
            if (ftdiDevice[deviceNumber].ftHandle == IntPtr.Zero)
            {
                serialNumber = ftdiDevice[deviceNumber].SerialNumber;

                return 0;
            }
            return -1;
        }






        //------------------------------------------------------------------------------
        // 關閉裝置
        //------------------------------------------------------------------------------
        public int Close()
        {
            // Closes whatever handle the shared FTDI object holds; the result of the driver call
            // is reduced to 0 or -1.
            ftStatus = FTDIDevice.Close();      //關閉設備
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return 0;
            }
            else
            {
                return -1;
            }
        }

        //------------------------------------------------------------------------------
        // USB 讀取
        //------------------------------------------------------------------------------
        private bool readUSBRx(out string recDataStr)
        {
            // Reads whatever is pending in a single pass without waiting, and returns true with ""
            // when nothing has arrived.
            uint cntIn = 0, cntOut = 0;

            string cmdStr = "";
            recDataStr = "";

            FTDIDevice.GetRxBytesAvailable(ref cntOut);
            if (cntOut > 0)             //是否接收到有資料
            {
                ftStatus = FTDIDevice.Read(out cmdStr, cntOut, ref cntIn);        //讀取資料
                if (ftStatus != FTDI.FT_STATUS.FT_OK)
                {
                    return false;
                }
            }
            recDataStr = cmdStr;
            return true;
        }

        //------------------------------------------------------------------------------
        // USB 寫入，測試用
        //------------------------------------------------------------------------------
        private bool writeUSBtest(string str1)
        {
            //写命令到USB
            string cmdWriteStr;

            // Uses the same "$" + text + CR framing as Write, but reports only whether the send
            // succeeded and ignores any reply.
            cmdWriteStr = "$" + str1 + '\r';

            uint cntOut = 0;
            ftStatus = FTDIDevice.Write(cmdWriteStr, cmdWriteStr.Length, ref cntOut);      //送出 CMD
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }
            return true;
        }

        //------------------------------------------------------------------------------
        // 1. 送出指令（格式：$指令+'\r'）
        // 2. 等待執行結果，如果執行成功，回傳值 = 0
        // intput: str1, 欲傳送的指令字串
        // 傳回值：執行結果，成功：= 0，失敗 = -1
        //------------------------------------------------------------------------------
        public int Write(string str1)
        {
            // 寫 CMD 到 USB

            string cmdWriteStr = "$" + str1 + '\r';
            uint cntOut = 0;
            // The length passed is the string's character count.
            ftStatus = FTDIDevice.Write(cmdWriteStr, cmdWriteStr.Length, ref cntOut);      //送出 CMD
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            //等待 USB 回應

            uint cntIn = 0, cntOut1 = 0;
            string rxDataStr = "";

            // Up to 100 polls, each after a 1 ms sleep, so the method waits at least about 100 ms
            // before giving up.
            for (int i = 0; i < 100; i++)
            {

                System.Threading.Thread.Sleep(1);        //延遲 1mS

                FTDIDevice.GetRxBytesAvailable(ref cntOut1);
                if (cntOut1 > 0)             //是否接收到有資料
                {
                    // Each read replaces rxDataStr instead of appending to it, so '!' or '?' is
                    // searched only in the latest chunk. A marker split across chunks is still
                    // found, because each marker is a single character.
                    ftStatus = FTDIDevice.Read(out rxDataStr, cntOut1, ref cntIn);        //讀取資料
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        return -1;
                    }

                    // '!' is checked before '?', so a chunk that contains both counts as success.
                    if (rxDataStr.Contains('!'))     //是否有 '!'，代表執行OK
                    {
                        return 0;
                    }
                    if (rxDataStr.Contains('?'))     //是否有 '?'，代表執行有錯誤
                    {
                        return -1;
                    }
                }
            }
            // A timeout returns -1, the same code as a '?' reply, so callers cannot tell the two
            // apart.
            return -1;      //等待時間內沒有收到 !或?

        }

        //------------------------------------------------------------------------------
        // 1. 送出指令（格式：$指令+'\r'）
        // 2. 執行後直接回傳，所以參數的值必須緊跟在 CMD 後面，否則會濾掉正確的回傳值
        // intput: str1, 欲傳送的指令字串
        // 傳回值：執行結果，成功：= 0，失敗 = -1
        //------------------------------------------------------------------------------
        public int WriteWO(string str1)
        {
            // 寫 CMD 到 USB

            string cmdWriteStr = "$" + str1 + '\r';
            uint cntOut = 0;
            ftStatus = FTDIDevice.Write(cmdWriteStr, cmdWriteStr.Length, ref cntOut);      //送出 CMD
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }
            // Returns as soon as the driver accepts the bytes. Any reply stays in the receive
            // buffer for a later Read or ClrUARTRx to collect.
            return 0;
        }

        //------------------------------------------------------------------------------
        // 1. 送出指令（格式：$指令+'\r'）
        // 2. 等待執行結果，如果執行成功，回傳值 = 0
        // input: CMDstr1，欲傳送的指令字串
        // output: recDataStr，接收到的字串，含參數
        // 傳回值：執行結果，成功：= 0，失敗 = -1
        //------------------------------------------------------------------------------
        public int Read(string CMDstr1, out string recDataStr)
        {
            // Grows across polls, so a reply that arrives in several pieces is assembled before it
            // is tested.
            recDataStr = "";

            // 寫 CMD 到 USB

            string cmdWriteStr = "$" + CMDstr1 + '\r';
            uint cntOut = 0;
            ftStatus = FTDIDevice.Write(cmdWriteStr, cmdWriteStr.Length, ref cntOut);      //送出 CMD
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            //等待 USB 回應

            uint cntIn = 0, cntOut1 = 0;
            string rxDataStr = "";

            for (int i = 0; i < 100; i++)
            {

                System.Threading.Thread.Sleep(1);        //延遲 1mS

                FTDIDevice.GetRxBytesAvailable(ref cntOut1);
                if (cntOut1 > 0)             //是否接收到有資料
                {
                    // Each chunk comes back in rxDataStr and is appended to recDataStr on the next
                    // line.
                    ftStatus = FTDIDevice.Read(out rxDataStr, cntOut1, ref cntIn);        //讀取資料
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        return -1;
                    }
                    // Appending here means parameter text and the '!' can arrive in separate polls
                    // and still form one result.
                    recDataStr = recDataStr + rxDataStr;
                    if (recDataStr.Contains('!'))     //是否有 '!'，代表執行OK
                    {
                        // TrimEnd removes only '!' characters at the very end. For example,
                        // "12.5!" becomes "12.5", "12.5!!" also becomes "12.5", but "12.5!x" is
                        // left unchanged.
                        recDataStr = recDataStr.TrimEnd('!');       //會將字串結尾的 '!' 拿掉
                        return 0;
                    }
                    if (recDataStr.Contains('?'))     //是否有 '?'，代表執行有錯誤
                    {
                        // On error the collected text, including the '?', is still returned
                        // through recDataStr along with -1.
                        return -1;
                    }
                }
            }

            // On timeout recDataStr holds whatever partial text had arrived.
            return -1;      //等待時間內沒有收到 !或?
        }

        //------------------------------------------------------------------------------
        //清除 USB Rx Buff中的資料，通常為了避免之前的資料未取出，造成後面通訊的誤判
        //------------------------------------------------------------------------------
        public int ClrUARTRx()
        {
            // 寫 CR 到 USB 以清除 CPU RX buffer 中的資料
            string cmdWriteStr = "\r";      //送出 CMD
            // Sent twice so that any half-received command on the device side is ended before the
            // next real command.
            uint cntOut = 0;
            ftStatus = FTDIDevice.Write(cmdWriteStr, cmdWriteStr.Length, ref cntOut);      //送出 CMD
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }
            ftStatus = FTDIDevice.Write(cmdWriteStr, cmdWriteStr.Length, ref cntOut);      //送出 CMD  再一次
            if (ftStatus != FTDI.FT_STATUS.FT_OK)
            {
                return -1;
            }

            //清除 pc 端 USB RX 的資料
            uint cntIn = 0, cntOut1 = 0;
            string rxDataStr = "";

            // Always runs all 100 polls, about 100 ms or more, and does not stop early once the
            // buffer is empty.
            for (int i = 0; i < 100; i++)
            {

                System.Threading.Thread.Sleep(1);        //延遲 1mS

                FTDIDevice.GetRxBytesAvailable(ref cntOut1);
                if (cntOut1 > 0)             //是否接收到有資料
                {
                    // The data read here is discarded; only driver errors change the result.
                    ftStatus = FTDIDevice.Read(out rxDataStr, cntOut1, ref cntIn);        //讀取資料
                    if (ftStatus != FTDI.FT_STATUS.FT_OK)
                    {
                        return -1;
                    }
                }
            }
            // Returns 0 even if more data arrives after the last poll, so bytes sent late can
            // still reach the next Read.
            return 0;
        }
    }
}
