/*
 * Handles WM_COPYDATA in the window procedure. Each packet is checked in order: it must be at
 * least the header size, its declared length must fit in the bytes sent, and its payload must
 * match the header's Fnv1a32 hash. The UTF-8 text is then parsed by MessagePayload.Parse and added
 * to the list box as one line. A cmd payload is shown as its command name and parameters, and any
 * other type as type and raw text. Every message adds one line, including a rejected one, and the
 * sender gets 1 for accepted or 0 for rejected.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using BrilaDex.Interop;
using BrilaDex.Messaging;

namespace BrilaDex
{
    /// <summary>
    /// 訊息接收端主視窗，把系統A以 WM_COPYDATA 寄來的訊息逐行列出
    /// </summary>
    public partial class FormB : Form
    {
        const int WM_COPYDATA = 0x004A;

        public FormB()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 接收 WM_COPYDATA，其餘訊息交給基底類別
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // Any other message goes to the base class so normal form handling continues.
            if (m.Msg != WM_COPYDATA)
            {
                base.WndProc(ref m);
                return;
            }

            // The memory behind LParam and lpData is valid only while this message is being
            // handled, so everything is read here, synchronously.
            COPYDATASTRUCT cds = (COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, typeof(COPYDATASTRUCT));
            // Starts at 0, so a packet rejected as too short is logged with magic 0.
            int magic = 0;
            string line;
            try
            {
                // Only FormatException is caught, both from ReadPacket and from Parse (for
                // example, text with no colon), so any other exception leaves WndProc without
                // adding a line.
                MessagePayload payload = MessagePayload.Parse(ReadPacket(cds, ref magic));
                line = payload.Type == "cmd"
                    ? $"cmd {payload.CommandName} ({string.Join(", ", payload.Parameters)})"
                    : $"{payload.Type}: {payload.RawPayload}";
                // This becomes the value SendMessage returns to the sender: 1 means accepted.
                m.Result = new IntPtr(1);
            }
            catch (FormatException ex)
            {
                line = "rejected: " + ex.Message;
                m.Result = IntPtr.Zero;
            }
            listBoxMessages.Items.Add($"[app {cds.dwData}, magic {magic}] {line}");
        }

        /// <summary>
        /// 讀回 PacketHeader 與其後的 UTF-8 訊息，長度或雜湊不符時拋出 FormatException
        /// </summary>
        private static string ReadPacket(COPYDATASTRUCT cds, ref int magic)
        {
            // For three 4-byte sequential fields this is 12.
            int headerSize = Marshal.SizeOf(typeof(PacketHeader));
            if (cds.cbData < headerSize)
                throw new FormatException("Packet shorter than header");

            PacketHeader header = (PacketHeader)Marshal.PtrToStructure(cds.lpData, typeof(PacketHeader));
            magic = header.Magic;
            // The earlier check keeps cbData - headerSize non-negative. Example: cbData 25 and
            // header 12 allow a Length of up to 13, so 14 is rejected before any copy.
            if (header.Length < 0 || header.Length > cds.cbData - headerSize)
                throw new FormatException("Invalid packet length");

            byte[] payloadBytes = new byte[header.Length];
            Marshal.Copy(IntPtr.Add(cds.lpData, headerSize), payloadBytes, 0, header.Length);
            if (Fnv1a32.Compute(payloadBytes) != header.Hash)
                throw new FormatException("Hash mismatch");

            // Bytes past Length are ignored.
            return Encoding.UTF8.GetString(payloadBytes);
        }
    }
}
