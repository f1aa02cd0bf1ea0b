/*
 * Declares entry points of a native library: InitVO takes a type and reports its status through
 * result, ReadXYZ and ReadXYZIncre each return three doubles through out parameters, and ReleaseVO
 * frees it.
 */
namespace HID_Process
{
    using System;
    using System.Runtime.InteropServices;

    public sealed class POSAPI
    {
        /// <summary>
        /// Windows appends .dll to this name when loading it.
        /// </summary>
        public const string LIB_NAME = "odometrydll";

        [DllImport(LIB_NAME, EntryPoint="InitVO")]
        public static extern void InitVO(int type, out int result);
        [DllImport(LIB_NAME, EntryPoint="ReadXYZ")]
        public static extern void ReadXYZ(out double x, out double y, out double z);
        [DllImport(LIB_NAME, EntryPoint="ReadXYZIncre")]
        public static extern void ReadXYZIncre(out double x, out double y, out double z);
        [DllImport(LIB_NAME, EntryPoint="ReleaseVO")]
        public static extern void ReleaseVO();
        [DllImport("kernel32", SetLastError=true)]
        private static extern bool FreeLibrary(IntPtr hModule);
    }
}
