using System;
using System.Runtime.InteropServices;

public static class DVRShared
{
    // the entropy with which CN protects the Facebook token and the clients the stream key
    // (ProtectedData, DataProtectionScope.CurrentUser)
    public static readonly byte[] Entropy =
    {
        0x74, 0x42, 0x99, 0xAF, 0xA5, 0x8B, 0xD1, 0x50, 0x36, 0x92, 0xB7, 0xDD, 0xF6, 0x4A, 0x0F, 0xC1
    };

    // class names of the main windows of the DVR and CN
    public const string DVRWindowClass = "DVR_MainWindow";
    public const string CNWindowClass = "CN_MainWindow";

    public const int WM_COPYDATA = 0x004A;

    [StructLayout(LayoutKind.Sequential)]
    public struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    // one chat line as the DVR shows it; WM_COPYDATA copies one flat block, so strings are inline
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CHATSTRUCT
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string Message;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AvatarUrl;
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsModerator;
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsOwner;

        public CHATSTRUCT(string name, string message, string avatarUrl, bool isModerator, bool isOwner)
        {
            this.Name = name;
            this.Message = message;
            this.AvatarUrl = avatarUrl;
            this.IsModerator = isModerator;
            this.IsOwner = isOwner;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CHATCOPYSTRUCT
    {
        public int NumOfChats;
        public int Viewers;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public CHATSTRUCT[] Chats;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

    public static IntPtr SendMessageToDVR(int msg, IntPtr wParam, IntPtr lParam)
    {
        var hWnd = FindWindow(DVRWindowClass, null);
        return (hWnd == IntPtr.Zero) ? IntPtr.Zero : SendMessage(hWnd, msg, wParam, lParam);
    }

    public static IntPtr SendMessageCopyDataToDVR(IntPtr wParam, COPYDATASTRUCT cds)
    {
        return SendMessageCopyData(DVRWindowClass, wParam, cds);
    }

    public static IntPtr SendMessageCopyDataToCN(IntPtr wParam, COPYDATASTRUCT cds)
    {
        return SendMessageCopyData(CNWindowClass, wParam, cds);
    }

    private static IntPtr SendMessageCopyData(string windowClass, IntPtr wParam, COPYDATASTRUCT cds)
    {
        var hWnd = FindWindow(windowClass, null);
        return (hWnd == IntPtr.Zero) ? IntPtr.Zero : SendMessage(hWnd, WM_COPYDATA, wParam, ref cds);
    }
}
