using System.Runtime.InteropServices;

namespace BrilaDex.Interop
{
    /// <summary>
    /// 訊息封包標頭，12 bytes，寫在 UTF-8 訊息之前
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PacketHeader
    {
        /// <summary>
        /// 訊息內容的 Fnv1a32 雜湊值
        /// </summary>
        public uint Hash;

        /// <summary>
        /// 寄送端與接收端約定的識別碼
        /// </summary>
        public int Magic;

        /// <summary>
        /// 訊息內容的位元組數
        /// </summary>
        public int Length;
    }
}
