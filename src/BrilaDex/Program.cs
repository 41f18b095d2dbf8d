/*
 * Runs the form as a single instance: if a window with the same title already exists the process
 * exits. Otherwise it titles the new form and tags its handle with two window properties before
 * starting the message loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BrilaDex
{
    static class Program
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr FindWindow(
            string lpClassName,
            string lpWindowName);

        [DllImport("User32.dll")]
        public static extern IntPtr SetProp(IntPtr hWnd, string lpString, string hData);

        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        [STAThread]
        static void Main()
        {
            IntPtr FormHandle = FindWindow(null, "ABSystem-B-BrilaDex");
            if (FormHandle != IntPtr.Zero)
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Form mainForm = new FormB();
            mainForm.Text = "ABSystem-B-BrilaDex";
            // Reading Handle forces the window to be created, so SetProp gets a valid handle
            // before Application.Run.
            IntPtr h = mainForm.Handle;
            // 跟訊息寄送端約定好不被輕易仿冒
            SetProp(h, "AB_ID", "ABSystem_B");
            SetProp(h, "AB_Active", "YES");
            Application.Run(mainForm);
        }
    }
}
