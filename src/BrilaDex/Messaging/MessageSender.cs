/*
 * Sends text to another window as WM_COPYDATA. The content is UTF-8 encoded and placed after a
 * marshalled PacketHeader that carries the payload's FNV-1a hash, the caller's magic value and the
 * byte length. The result is copied into unmanaged memory for SendMessageTimeout. SendCommand adds
 * the "cmd:" prefix that MessagePayload.Parse treats as a command, while SendMessageText sends the
 * string as given.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using BrilaDex.Messaging;

using BrilaDex.Interop;


namespace BrilaDex.Messaging
{
    
    /// <summary>
    /// 訊息寄送端主動通知訊息接收端
    /// </summary>
    public static class MessageSender
    {
        /// <summary>
        /// Static staging buffer reused by every send, so sends are made one at a time and header
        /// plus payload must fit in its 1 MiB.
        /// </summary>
        private static byte[] buf = new byte[1024 * 1024];

        const int WM_COPYDATA = 0x004A;
        const uint SMTO_ABORTIFHUNG = 0x0002;
        const int TIMEOUT_MS = 3000;

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SendMessage(
            IntPtr hWnd,
            int Msg,
            IntPtr wParam,
            ref COPYDATASTRUCT lParam);
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SendMessageTimeout(
            IntPtr hWnd,
            int Msg,
            IntPtr wParam,
            ref COPYDATASTRUCT lParam,
            uint fuFlags,
            uint uTimeout,
            out IntPtr lpdwResult);

        /// <summary>
        /// 寄送我方訊息
        /// </summary>
        public static bool SendCommand(IntPtr targetHwnd, string command, int appId, int magic)
        {
            return SendPayload(targetHwnd, "cmd:" + command, appId, magic);
        }

        /// <summary>
        /// 寄送其他通訊訊息
        /// </summary>
        public static bool SendMessageText(IntPtr targetHwnd, string message, int appId, int magic)
        {
            return SendPayload(targetHwnd, message, appId, magic);
        }

        /// <summary>
        /// 傳送訊息主體
        /// </summary>
        private static bool SendPayload(IntPtr targetHwnd, string content, int appId, int magic)
        {
            byte[] payloadBytes = Encoding.UTF8.GetBytes(content);
            PacketHeader header = new PacketHeader
            {
                Hash = Fnv1a32.Compute(payloadBytes),
                Magic = magic,
                Length = payloadBytes.Length
            };

            // The payload is written right after the header in buf, starting at offset headerSize.
            int headerSize = Marshal.SizeOf(typeof(PacketHeader));

            IntPtr ptr = Marshal.AllocHGlobal(headerSize);
            Marshal.StructureToPtr(header, ptr, false);
            Marshal.Copy(ptr, buf, 0, headerSize);
            Marshal.FreeHGlobal(ptr);

            Buffer.BlockCopy(payloadBytes, 0, buf, headerSize, payloadBytes.Length);

            // cbData tells the receiver how many bytes count (header plus payload), although the
            // whole buffer is copied into the unmanaged block.
            var cds = new COPYDATASTRUCT
            {
                dwData = new IntPtr(appId),
                cbData = headerSize + payloadBytes.Length,
                lpData = Marshal.AllocHGlobal(buf.Length)
            };
            Marshal.Copy(buf, 0, cds.lpData, buf.Length);

            IntPtr result;
            // SMTO_ABORTIFHUNG stops waiting early if the target is hung; a zero return means
            // failure or timeout, and the method reports false.
            IntPtr retVal = SendMessageTimeout(
                targetHwnd,
                WM_COPYDATA,
                IntPtr.Zero,
                ref cds,
                SMTO_ABORTIFHUNG,
                TIMEOUT_MS,
                out result);

            // The block is freed only after the synchronous call returns, because WM_COPYDATA data
            // must stay valid while the receiver handles it.
            Marshal.FreeHGlobal(cds.lpData);
            return retVal != IntPtr.Zero;
        }
    }
}
