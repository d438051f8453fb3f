/*
 * Binds managed signatures to exports of the native mir_sdr library by entry-point name, with
 * constants for the status and setting values passed to or compared with those calls.
 */
using System.Runtime.InteropServices;

namespace ScopeViewApp.Radio
{
    /// <summary>
    /// P/Invoke into SDRplay's mir_sdr_api.dll.
    /// </summary>
    internal static class MirSdrNative
    {
        /// <summary>
        /// The runtime loads this library at the first call, so a missing DLL shows up then as
        /// DllNotFoundException, not when the class is loaded.
        /// </summary>
        const string Lib = "mir_sdr_api.dll";

        /// <summary>
        /// Every binding here returns an int status, which callers compare with this value.
        /// </summary>
        public const int Success = 0;
        public const int Bw200 = 200, Bw300 = 300, Bw600 = 600, Bw1536 = 1536;
        public const int Bw5000 = 5000, Bw6000 = 6000, Bw7000 = 7000, Bw8000 = 8000;
        public const int IfZero = 0;

        /// <summary>
        /// samplesPerPacket is the only size value these bindings give; ReadPacket takes bare
        /// pointers with no length, so the caller must size its buffers.
        /// </summary>
        [DllImport(Lib, EntryPoint = "mir_sdr_Init")]
        public static extern int Init(
            int gRdB, double fsMHz, double rfMHz,
            int bwType, int ifType, out int samplesPerPacket);

        [DllImport(Lib, EntryPoint = "mir_sdr_Uninit")]
        public static extern int Uninit();

        /// <summary>Blocking read of one packet. xi/xq are int16, raw 0=0.</summary>
        [DllImport(Lib, EntryPoint = "mir_sdr_ReadPacket")]
        public static extern unsafe int ReadPacket(
            short* xi, short* xq,
            out uint firstSampleNum,
            out int grChanged, out int rfChanged, out int fsChanged);

        [DllImport(Lib, EntryPoint = "mir_sdr_SetRf")]
        public static extern int SetRf(double drfHz, int abs, int syncUpdate);

        [DllImport(Lib, EntryPoint = "mir_sdr_SetFs")]
        public static extern int SetFs(double dfsHz, int abs, int syncUpdate, int reCal);

        [DllImport(Lib, EntryPoint = "mir_sdr_SetGr")]
        public static extern int SetGr(int gRdB, int abs, int syncUpdate);

        [DllImport(Lib, EntryPoint = "mir_sdr_SetGrParams")]
        public static extern int SetGrParams(int minimumGr, int lnaGrThreshold);

        [DllImport(Lib, EntryPoint = "mir_sdr_SetDcMode")]
        public static extern int SetDcMode(int dcCal, int speedUp);

        /// <summary>
        /// Its three flags line up with the three change outputs of ReadPacket.
        /// </summary>
        [DllImport(Lib, EntryPoint = "mir_sdr_ResetUpdateFlags")]
        public static extern int ResetUpdateFlags(
            int resetGainUpdate, int resetRfUpdate, int resetFsUpdate);

        [DllImport(Lib, EntryPoint = "mir_sdr_SetParam")]
        public static extern int SetParam(int parameterId, int value);

        [DllImport(Lib, EntryPoint = "mir_sdr_ApiVersion")]
        public static extern int ApiVersion(out float version);
    }
}
