using System;
using System.Runtime.InteropServices;

namespace BrilaDex.Interop
{
    /// <summary>
    /// WM_COPYDATA 所夾帶的 Win32 資料結構
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        /// <summary>
        /// 寄送端的應用程式代號
        /// </summary>
        public IntPtr dwData;

        /// <summary>
        /// lpData 所指資料的位元組數
        /// </summary>
        public int cbData;

        /// <summary>
        /// 資料所在位址：PacketHeader 之後接 UTF-8 訊息
        /// </summary>
        public IntPtr lpData;
    }
}
