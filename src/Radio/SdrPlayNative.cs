/*
 * Declares cdecl bindings and constants for the sdrplay_api library, bound by module name to the
 * DLL that NativeProbe preloads. The structs mirror native layouts: GetDevices fills a DeviceT
 * array, and SelectDevice and ReleaseDevice pass one by reference. Init takes a CallbackFnsT of
 * stream and event delegates plus a context pointer. Update takes a tuner and OR-combined reason
 * bits. GetErrorString and HardwareName turn codes into text.
 */
using System;
using System.Runtime.InteropServices;

namespace ScopeViewApp.Radio
{
    static class SdrPlayNative
    {
        const string Lib = "sdrplay_api";

        public const int MaxDevices = 16;
        public const int TunerA = 1;
        /// <summary>
        /// Each Update value is a distinct single bit, so several can go in one reason argument;
        /// e.g. UpdateTunerGr | UpdateTunerFrf = 0x00028000.
        /// </summary>
        public const int UpdateDevPpm = 0x00000002;
        public const int UpdateTunerGr = 0x00008000;
        public const int UpdateTunerFrf = 0x00020000;
        public const int UpdateCtrlAgc = 0x01000000;
        public const int UpdateCtrlOverloadMsgAck = 0x04000000;
        public const int AgcDisable = 0;
        public const int Agc50Hz = 2;
        public const int Bw1536 = 1536;
        public const int IfZero = 0;
        public const int Success = 0;

        /// <summary>
        /// HardwareName matches these codes; code 6 is matched there as a literal.
        /// </summary>
        public const byte Rsp1 = 1;
        public const byte Rsp2 = 2;
        public const byte RspDuo = 3;
        public const byte RspDx = 4;
        public const byte Rsp1A = 255;

        [DllImport(Lib, EntryPoint = "sdrplay_api_Open", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Open();

        [DllImport(Lib, EntryPoint = "sdrplay_api_Close", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Close();

        [DllImport(Lib, EntryPoint = "sdrplay_api_ApiVersion", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ApiVersion(out float apiVer);

        [DllImport(Lib, EntryPoint = "sdrplay_api_LockDeviceApi", CallingConvention = CallingConvention.Cdecl)]
        public static extern int LockDeviceApi();

        [DllImport(Lib, EntryPoint = "sdrplay_api_UnlockDeviceApi", CallingConvention = CallingConvention.Cdecl)]
        public static extern int UnlockDeviceApi();

        /// <summary>
        /// The caller allocates the array; [In, Out] copies the native writes back, and numDevs
        /// reports how many entries were filled.
        /// </summary>
        [DllImport(Lib, EntryPoint = "sdrplay_api_GetDevices", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDevices([In, Out] DeviceT[] devices, out uint numDevs, uint maxDevs);

        /// <summary>
        /// By ref, so values the library writes into the struct, such as the dev handle, come back
        /// to the caller's copy.
        /// </summary>
        [DllImport(Lib, EntryPoint = "sdrplay_api_SelectDevice", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SelectDevice(ref DeviceT device);

        [DllImport(Lib, EntryPoint = "sdrplay_api_ReleaseDevice", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReleaseDevice(ref DeviceT device);

        [DllImport(Lib, EntryPoint = "sdrplay_api_GetErrorString", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr GetErrorStringPtr(int err);

        /// <summary>
        /// The out pointer refers to a parameter block in native memory; reading it needs Marshal
        /// or unsafe access.
        /// </summary>
        [DllImport(Lib, EntryPoint = "sdrplay_api_GetDeviceParams", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDeviceParams(IntPtr dev, out IntPtr deviceParams);

        [DllImport(Lib, EntryPoint = "sdrplay_api_Init", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Init(IntPtr dev, ref CallbackFnsT callbackFns, IntPtr cbContext);

        [DllImport(Lib, EntryPoint = "sdrplay_api_Uninit", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Uninit(IntPtr dev);

        [DllImport(Lib, EntryPoint = "sdrplay_api_Update", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Update(IntPtr dev, int tuner, int reason, int reasonExt1);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe public delegate void StreamCallback(
            short* xi,
            short* xq,
            IntPtr paramsPtr,
            uint numSamples,
            uint reset,
            IntPtr ctx);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void EventCallback(
            int eventId,
            int tuner,
            IntPtr paramsPtr,
            IntPtr ctx);

        /// <summary>
        /// The delegates are marshaled as function pointers; nothing here keeps them referenced, so
        /// the caller must hold them for as long as streaming runs.
        /// </summary>
        public struct CallbackFnsT
        {
            public StreamCallback StreamACbFn;
            public StreamCallback StreamBCbFn;
            public EventCallback EventCbFn;
        }

        /// <summary>
        /// Pack = 8 places the double and the pointer on the same boundaries as the native struct.
        /// SerNo is an inline 64-character buffer, not a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct DeviceT
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string SerNo;
            public byte hwVer;
            public int tuner;
            public int rspDuoMode;
            public double rspDuoSampleFreq;
            public IntPtr dev;
        }

        /// <summary>
        /// Falls back to the numeric code as text when the library returns no message.
        /// </summary>
        public static string GetErrorString(int err)
        {
            IntPtr p = GetErrorStringPtr(err);
            return p == IntPtr.Zero ? err.ToString() : Marshal.PtrToStringAnsi(p);
        }

        /// <summary>
        /// Unknown codes come back as "SDRplay hw=" plus the number, e.g. "SDRplay hw=9", so an
        /// unrecognized device still gets a label.
        /// </summary>
        public static string HardwareName(byte hwVer)
        {
            switch (hwVer)
            {
                case Rsp1: return "RSP1";
                case Rsp2: return "RSP2";
                case RspDuo: return "RSPduo";
                case RspDx: return "RSPdx";
                case Rsp1A: return "RSP1A";
                case 6: return "RSP1B";
                default: return "SDRplay hw=" + hwVer;
            }
        }
    }
}
