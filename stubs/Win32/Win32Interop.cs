/*
 * Stand-in for the interop code that Microsoft.Windows.CsWin32 generates (the package is not
 * served here). It holds only what StartupManager calls: CoInitializeEx, CoCreateInstance and
 * CoUninitialize on ole32, HRESULT.ThrowOnFailure, COINIT, CLSCTX, IShellLinkW with its string
 * setters and IPersistFile.Save. The COM interfaces keep the real vtable order up to the last slot
 * called, so the shortcut is really written on Windows; slots that are never called are
 * placeholders. Under Mono there is no ole32: the first call throws and StartupManager shows its
 * own error.
 */
using global::System;
using global::System.Runtime.InteropServices;

namespace Windows.Win32.Foundation
{
    public readonly struct HRESULT
    {
        public readonly int Value;

        public HRESULT(int value) => Value = value;

        public HRESULT ThrowOnFailure()
        {
            Marshal.ThrowExceptionForHR(Value);
            return this;
        }
    }
}

namespace Windows.Win32.System.Com
{
    [Flags]
    public enum COINIT : uint
    {
        COINIT_APARTMENTTHREADED = 0x2,
    }

    [Flags]
    public enum CLSCTX : uint
    {
        CLSCTX_INPROC_SERVER = 0x1,
    }

    [ComImport, Guid("0000010B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPersistFile
    {
        // Slots before Save (IPersist.GetClassID, IsDirty, Load): placeholders, never called.
        void GetClassID();
        void IsDirty();
        void Load();
        void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);
    }
}

namespace Windows.Win32.UI.Shell
{
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellLinkW
    {
        // Slots not called by StartupManager are placeholders that only keep the vtable order.
        void GetPath();
        void GetIDList();
        void SetIDList();
        void GetDescription();
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory();
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments();
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey();
        void SetHotkey();
        void GetShowCmd();
        void SetShowCmd();
        void GetIconLocation();
        void SetIconLocation();
        void SetRelativePath();
        void Resolve();
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}

namespace Windows.Win32
{
    using Windows.Win32.Foundation;
    using Windows.Win32.System.Com;

    public static unsafe class PInvoke
    {
        [DllImport("ole32.dll", ExactSpelling = true)]
        public static extern HRESULT CoInitializeEx(void* pvReserved, COINIT dwCoInit);

        [DllImport("ole32.dll", ExactSpelling = true)]
        public static extern HRESULT CoCreateInstance(
            in Guid rclsid,
            [MarshalAs(UnmanagedType.IUnknown)] object? pUnkOuter,
            CLSCTX dwClsContext,
            in Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        [DllImport("ole32.dll", ExactSpelling = true)]
        public static extern void CoUninitialize();
    }
}
