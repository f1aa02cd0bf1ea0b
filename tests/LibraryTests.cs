/*
 * Calls the library wrappers directly, with no window. It checks CRC8_16 over a byte prefix, the
 * pointer returned by HIDAPI.hidError, and POSAPI replaying a track file named by
 * ODOMETRY_STUB_TRACK.
 */
namespace MAGIC_VERSION.Tests
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using HID_Process;
    using Xunit;

    public class LibraryTests
    {
        [Fact]
        public void Crc8CoversTheGivenLength()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789?");
            // Only the first 9 bytes count, so the trailing ? is ignored, and a length of 0 gives
            // 0x00.
            Assert.Equal(0xF4, new CRC8_16().Get_Crc8(data, 9));
            Assert.Equal(0x00, new CRC8_16().Get_Crc8(data, 0));
        }

        [Fact]
        public void HidErrorLeavesTheTextToTheLibrary()
        {
            IntPtr error = HIDAPI.hidError(IntPtr.Zero);
            // Both calls return the same pointer, so the text is held by the library rather than
            // in a new buffer per call.
            Assert.Equal(error, HIDAPI.hidError(IntPtr.Zero));
            Assert.Equal('D', (char)Marshal.ReadInt32(error));
        }

        [Fact]
        public void PosapiReplaysTheTrack()
        {
            string track = Path.GetTempFileName();
            File.WriteAllText(track, "1 2 3\n1.5 2 2\n4 4 4\n");
            Environment.SetEnvironmentVariable("ODOMETRY_STUB_TRACK", track);
            int result;
            double x, y, z;
            POSAPI.InitVO(0, out result);
            Assert.Equal(0, result);
            POSAPI.ReadXYZ(out x, out y, out z);
            Assert.Equal(new[] { 1, 2, 3.0 }, new[] { x, y, z });
            POSAPI.ReadXYZIncre(out x, out y, out z);
            // Increments are the change from the first point to the second: (1.5−1, 2−2, 2−3) =
            // (0.5, 0, −1).
            Assert.Equal(new[] { 0.5, 0, -1.0 }, new[] { x, y, z });
            POSAPI.ReleaseVO();

            File.Delete(track);
            POSAPI.InitVO(0, out result);
            Assert.Equal(-1, result);
        }
    }
}
