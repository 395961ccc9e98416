using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace J3ProgrammerGUI
{
    /// <summary>
    /// Wrapper for the native library that talks to the programmer board. The library is copied
    /// from this assembly's resources to a temp file and loaded, and each export is bound to the
    /// public delegate field named after it: the export's name is the field's name less "Func".
    /// </summary>
    public class J3ProgrammerNativeLib
    {
        // Callbacks that the native library makes into the form
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ClosePortCallbackDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void EnableControlsCallbackDelegate(bool enabled, bool allControls);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void UpdateStatusCallbackDelegate(IntPtr pStatusMessage);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void AddLogMessageCallbackDelegate(IntPtr pLogMessage);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void InitProgressBarCallbackDelegate(int maxValue, int currentValue);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void UpdateProgressBarCallbackDelegate(int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void IncrementProgressBarCallbackDelegate(int increment);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void IncrementSizeCallbackDelegate(int increment);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void UpdateSizeCallbackDelegate(long size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void UpdateProgressBarColorCallbackDelegate(int backColor, int foreColor);

        // The exports
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void SetClosePortCallbackDelegate(ClosePortCallbackDelegate callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void SetEnableControlsCallbackDelegate(EnableControlsCallbackDelegate callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void SetUpdateStatusCallbackDelegate(UpdateStatusCallbackDelegate callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void SetAddLogMessageCallbackDelegate(AddLogMessageCallbackDelegate callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void SetInitProgressBarCallbackDelegate(InitProgressBarCallbackDelegate callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void SetUpdateProgressBarCallbackDelegate(UpdateProgressBarCallbackDelegate callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void SetIncrementProgressBarCallbackDelegate(IncrementProgressBarCallbackDelegate callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void SetIncrementSizeCallbackDelegate(IncrementSizeCallbackDelegate callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void SetUpdateSizeCallbackDelegate(UpdateSizeCallbackDelegate callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void SetUpdateProgressBarColorCallbackDelegate(UpdateProgressBarColorCallbackDelegate callback);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate bool OpenPortDelegate(IntPtr port);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate bool PortDelegate();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void GetHardwareInfoDelegate(ref HardwareInfo hardwareInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void EraseBankDelegate(int selection);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void WriteBankDelegate(IntPtr file, int selection);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ReadBankDelegate(IntPtr file, int selection, int fileFormat, bool verify);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void UpdateFirmwareDelegate(IntPtr file);

        public SetClosePortCallbackDelegate setClosePortCallbackFunc;
        public SetEnableControlsCallbackDelegate setEnableControlsCallbackFunc;
        public SetUpdateStatusCallbackDelegate setUpdateStatusCallbackFunc;
        public SetAddLogMessageCallbackDelegate setAddLogMessageCallbackFunc;
        public SetInitProgressBarCallbackDelegate setInitProgressBarCallbackFunc;
        public SetUpdateProgressBarCallbackDelegate setUpdateProgressBarCallbackFunc;
        public SetIncrementProgressBarCallbackDelegate setIncrementProgressBarCallbackFunc;
        public SetIncrementSizeCallbackDelegate setIncrementSizeCallbackFunc;
        public SetUpdateSizeCallbackDelegate setUpdateSizeCallbackFunc;
        public SetUpdateProgressBarColorCallbackDelegate setUpdateProgressBarColorCallbackFunc;
        public OpenPortDelegate openPortFunc;
        public PortDelegate closePortFunc;
        public PortDelegate isPortReadyFunc;
        public GetHardwareInfoDelegate getHardwareInfoFunc;
        public EraseBankDelegate eraseBankFunc;
        public WriteBankDelegate writeBankFunc;
        public ReadBankDelegate readBankFunc;
        public UpdateFirmwareDelegate updateFirmwareFunc;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct HardwareInfo
        {
            public bool IsDevicePresent;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string sFirmwareVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string sHardwareVersion;
        }

        public HardwareInfo m_hardwareInfo;

        public J3ProgrammerNativeLib(string resourceName)
        {
            string sLibPath = Path.GetTempFileName();
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            using (FileStream file = File.Create(sLibPath))
            {
                resource.CopyTo(file);
            }

            bool bUnix = Environment.OSVersion.Platform == PlatformID.Unix;
            IntPtr hLib = bUnix ? dlopen(sLibPath, RTLD_NOW) : LoadLibrary(sLibPath);
            foreach (FieldInfo field in GetType().GetFields())
            {
                if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                {
                    string sExport = field.Name.Substring(0, field.Name.Length - "Func".Length);
                    IntPtr pExport = bUnix ? dlsym(hLib, sExport) : GetProcAddress(hLib, sExport);
                    field.SetValue(this, Marshal.GetDelegateForFunctionPointer(pExport, field.FieldType));
                }
            }
        }

        /// <summary>
        /// Asks the programmer for its versions; IsDevicePresent is false when it does not answer.
        /// </summary>
        public HardwareInfo GetHardwareInfoStruct()
        {
            getHardwareInfoFunc(ref m_hardwareInfo);
            return m_hardwareInfo;
        }

        const int RTLD_NOW = 2;
        [DllImport("libdl.so.2")] static extern IntPtr dlopen(string fileName, int flags);
        [DllImport("libdl.so.2")] static extern IntPtr dlsym(IntPtr handle, string symbol);
        [DllImport("kernel32", SetLastError = true)] static extern IntPtr LoadLibrary(string fileName);
        [DllImport("kernel32", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr module, string procName);
    }
}
