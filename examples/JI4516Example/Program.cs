/*
 * Lists the connected JI-4516 devices by count, location bit mask and serial number, then opens
 * one. It sends each command-line argument through Read and prints the reply or the error code,
 * and it exits with 1 if Open fails.
 */
using System;
using JI4516A_NET;

namespace JI4516Example
{
    class Program
    {
        //------------------------------------------------------------------------------
        // 列出 JI-4516，開啟一台，逐一送出參數中的指令並印出回應
        //------------------------------------------------------------------------------
        static int Main(string[] args)
        {
            JI4516 ji4516 = new JI4516();

            int deviceCount, location;
            ji4516.GetJI4516DeviceCNT(out deviceCount);
            ji4516.GetJI4516Location(out location);
            Console.WriteLine("JI-4516 count: " + deviceCount);
            Console.WriteLine("location mask: 0x" + location.ToString("X"));
            // Bit i of the mask marks bus position i; bits 0 to 30 are checked, and a serial is
            // printed only when its lookup returns 0.
            for (int i = 0; i < 31; i++)
            {
                string serialNumber;
                if ((location & (1 << i)) != 0 && ji4516.GetJI4516DeviceSerialNumber(i, out serialNumber) == 0)
                {
                    Console.WriteLine("device " + i + " serial: " + serialNumber);
                }
            }

            int code = ji4516.Open();
            if (code != 0)
            {
                Console.WriteLine("Open failed: " + code);
                return 1;
            }
            // Empties the receive queue first, so that an answer left over from earlier can't be
            // put in front of the first reply.
            ji4516.ClrUARTRx();
            foreach (string cmd in args)
            {
                string recDataStr;
                code = ji4516.Read(cmd, out recDataStr);
                Console.WriteLine(cmd + " -> " + (code == 0 ? recDataStr : "error " + code));
            }
            ji4516.Close();
            return 0;
        }
    }
}
