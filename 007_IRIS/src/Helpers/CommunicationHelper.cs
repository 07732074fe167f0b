namespace IRIS.Helpers
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Hands the arguments of a second IRIS copy to the running one as a WM_COPYDATA window
    /// message, which MainWindow's message hook reads back with GetMessage.
    /// </summary>
    public static class CommunicationHelper
    {
        private const int WM_COPYDATA = 0x004A;

        [StructLayout(LayoutKind.Sequential)]
        private struct CopyDataStruct
        {
            public nint dwData;
            public int cbData;
            public nint lpData;
        }

        public static void SendMessage(nint handle, string message)
        {
            // A copy hidden in the tray shows no main window handle in the process list; its
            // window is then found by its title.
            if (handle == 0)
                handle = FindWindow(null, "Iris");
            var data = Marshal.StringToHGlobalUni(message);
            try
            {
                var copyData = new CopyDataStruct { cbData = (message.Length + 1) * 2, lpData = data };
                SendMessage(handle, WM_COPYDATA, 0, ref copyData);
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }

        /// <summary>
        /// The text carried by a WM_COPYDATA message; null for any other message.
        /// </summary>
        public static string GetMessage(int message, nint lParameter)
        {
            if (message != WM_COPYDATA)
                return null;
            var copyData = Marshal.PtrToStructure<CopyDataStruct>(lParameter);
            return Marshal.PtrToStringUni(copyData.lpData);
        }

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(nint handle);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint FindWindow(string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint SendMessage(nint handle, int message, nint wParameter, ref CopyDataStruct lParameter);
    }
}
