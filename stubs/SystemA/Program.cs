using System;
using System.Runtime.InteropServices;
using BrilaDex.Messaging;

namespace SystemA
{
    /// <summary>
    /// 系統A的替身（stand-in）：只把一則命令或訊息寄給 ABSystem-B-BrilaDex，印出結果後結束
    /// </summary>
    static class Program
    {
        const int APP_ID = 1;
        const int MAGIC = 0x4142;

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// 用法：SystemA.exe add,coconut,30　或　SystemA.exe --text text:你好
        /// </summary>
        static int Main(string[] args)
        {
            IntPtr hWnd = FindWindow(null, "ABSystem-B-BrilaDex");
            if (hWnd == IntPtr.Zero)
            {
                Console.WriteLine("找不到 ABSystem-B-BrilaDex");
                return 1;
            }

            bool sent = args[0] == "--text"
                ? MessageSender.SendMessageText(hWnd, args[1], APP_ID, MAGIC)
                : MessageSender.SendCommand(hWnd, args[0], APP_ID, MAGIC);
            Console.WriteLine(sent ? "已送出" : "送出失敗");
            return sent ? 0 : 2;
        }
    }
}
