/*
 * Sends text notifications to a separate tray application by window message. Info, Warning and
 * Error each set a fixed title and pass their level to SendMessage. SendMessage finds the target
 * window by its title, packs the title and message as UTF-8 into a fixed 1536-byte block, and
 * delivers it with WM_COPYDATA, with the level carried in dwData.
 */
#region Namespace Declarations

using System;
using System.Text;
using System.Runtime.InteropServices;
#endregion

namespace cytaVel
{
    public static class TrayNotification
    {
        public const int WM_COPYDATA = 0x4A;
        /// <summary>
        /// Passed as the wParam of every WM_COPYDATA this class sends.
        /// </summary>
        public const int DisplayMessage = 0x0801;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SendMessage(IntPtr hwnd, Int32 msg, Int32 wparam, Int32 lparam);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SendMessage(IntPtr hwnd, Int32 msg, Int32 wparam, ref COPYDATASTRUCT cpyData);

        [DllImport("user32.dll")]
        internal static extern IntPtr FindWindow(string lpClassName,string lpWindowName);
        

        /// <summary>
        /// Marshalled as exactly 1536 bytes: 512 for the title, then 1024 for the message.
        /// SendMessage allocates both arrays at these exact sizes.
        /// </summary>
        public struct TrayNotificationMessage
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
            public byte[] Title;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
            public byte[] Message;
        }

        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;        // Any value the sender chooses.
            public int cbData;           // The count of bytes in the message.
            [MarshalAs(UnmanagedType.SysInt)]
            public IntPtr lpData;        // The address of the message.
        }
        /// <summary>
        /// The numeric value is what the receiving window gets in dwData.
        /// </summary>
        public enum MessageType
        {
            Info = 1,
            Warning = 2,
            Error = 3
        }

        #region Public Methods
        public static bool Info(string Message)
        {
            string Title = "Boost.IO Manager";

            return SendMessage(Title, Message, MessageType.Info);
        }

        public static bool Warning(string Message)
        {
            string Title = "Boost.IO Manager";

            return SendMessage(Title, Message, MessageType.Warning);
        }

        public static bool Error(string Message)
        {
            string Title = "Boost.IO Manager";

            return SendMessage(Title, Message, MessageType.Error);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Returns false without sending when no window has the expected title. The text is encoded
        /// before that check, so a title over 512 or a message over 1024 UTF-8 bytes makes CopyTo
        /// throw even when no window exists. Shorter text leaves the rest of each zero-filled array
        /// as NULs. The unmanaged copy is freed right after the call because SendMessage returns
        /// only after the receiving window has handled WM_COPYDATA.
        /// </summary>
        private static bool SendMessage(string Title, string Message, MessageType Type)
        {
            string WindowName = "Boost.IO System Tray Application";
            IntPtr hwnd = FindWindow(null, WindowName);
            TrayNotificationMessage notificationMessage = new TrayNotificationMessage();
            UTF8Encoding encoding = new UTF8Encoding();

            notificationMessage.Title = new byte[512];
            notificationMessage.Message = new byte[1024];

            encoding.GetBytes(Title).CopyTo(notificationMessage.Title,0);
            encoding.GetBytes(Message).CopyTo(notificationMessage.Message,0);

            if (hwnd == IntPtr.Zero)
                return false;

            int Size = Marshal.SizeOf(typeof(TrayNotificationMessage));
            IntPtr notificationMessageBuffer = Marshal.AllocHGlobal(Size);            
            Marshal.StructureToPtr(notificationMessage, notificationMessageBuffer, false);

            COPYDATASTRUCT cds = new COPYDATASTRUCT(); 
            cds.cbData = Size;
            cds.dwData = (IntPtr)(int)Type;
            cds.lpData = notificationMessageBuffer;

            SendMessage(hwnd, WM_COPYDATA, DisplayMessage, ref cds);

            Marshal.FreeHGlobal(notificationMessageBuffer);

            return true;
        }
        #endregion
    }
}
