/*
 * Declares P/Invoke entry points into the native hidapi library for USB HID devices. hidInit must
 * run first; hidOpen then yields a device handle that the read, write, report, string and error
 * calls all take, hidClose releases it, and hidExit shuts the library down after every handle is
 * closed.
 */
namespace HID_Process
{
    using System;
    using System.Runtime.InteropServices;

    public sealed class HIDAPI
    {
        /// <summary>
        /// hid_init and hid_exit return 0 on success and -1 on failure; results are compared with
        /// these fields.
        /// </summary>
        public static int INIT_SUCCESS = 0;
        public const string LIB_NAME = "hidapi.dll";
        public static int EXIT_SUCCESS = 0;

        [DllImport(LIB_NAME, EntryPoint="hid_init")]
        public static extern int hidInit();
        [DllImport(LIB_NAME, EntryPoint="hid_exit")]
        public static extern int hidExit();
        [DllImport(LIB_NAME, CharSet=CharSet.Auto, CallingConvention=CallingConvention.Cdecl, EntryPoint="hid_open")]
        public static extern IntPtr hidOpen(ushort vendorId, ushort productId, string serialNumber);
        [DllImport(LIB_NAME, EntryPoint="hid_write", CallingConvention=CallingConvention.Cdecl)]
        public static extern int hidWrite(IntPtr device, [In] byte[] data, int length);
        [DllImport(LIB_NAME, EntryPoint="hid_read", CallingConvention=CallingConvention.Cdecl)]
        public static extern int hidRead(IntPtr device, [Out] byte[] data, int length);
        [DllImport(LIB_NAME, CallingConvention=CallingConvention.Cdecl, EntryPoint="hid_read_timeout")]
        public static extern int hidReadTimeout(IntPtr device, [Out] byte[] data, int length, long ms);
        [DllImport(LIB_NAME, CallingConvention=CallingConvention.Cdecl, EntryPoint="hid_get_feature_report")]
        public static extern int hidGetFeatureReport(IntPtr device, [Out] byte[] data, int length);
        [DllImport(LIB_NAME, CallingConvention=CallingConvention.Cdecl, EntryPoint="hid_get_manufacturer_string")]
        public static extern int hidGetManufactureString(IntPtr device, [Out] byte[] data, int length);
        [DllImport(LIB_NAME, CallingConvention=CallingConvention.Cdecl, EntryPoint="hid_get_product_string")]
        public static extern int hidGetProductString(IntPtr device, [Out] byte[] data, int length);
        [DllImport(LIB_NAME, EntryPoint="hid_get_serial_number_string", CallingConvention=CallingConvention.Cdecl)]
        public static extern int hidGetSerialNumberString(IntPtr device, [Out] byte[] data, int length);
        [DllImport(LIB_NAME, CallingConvention=CallingConvention.Cdecl, EntryPoint="hid_set_nonblocking")]
        public static extern int hidSetNonblocking(IntPtr device, int nonBlock);
        [DllImport(LIB_NAME, EntryPoint="hid_close", CallingConvention=CallingConvention.Cdecl)]
        public static extern void hidClose(IntPtr device);
        /// <summary>
        /// The returned wide string belongs to the library, so it comes back as a pointer that the
        /// caller reads (Marshal.PtrToStringUni on Windows) and never frees.
        /// </summary>
        [DllImport(LIB_NAME, CallingConvention=CallingConvention.Cdecl, EntryPoint="hid_error")]
        public static extern IntPtr hidError(IntPtr device);
    }
}
