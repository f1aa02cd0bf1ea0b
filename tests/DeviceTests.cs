/*
 * Checks how the main window reacts to the device described in device.txt. A Controller with
 * current firmware shows its details, another product name makes the reader thread end, and
 * deleting then rewriting the file moves the window to disconnected and back.
 */
namespace MAGIC_VERSION.Tests
{
    using System.IO;
    using System.Threading;
    using Xunit;

    public class DeviceTests
    {
        public const string Controller = "product=Controller sensor=1.1.0.0 build=1234 serial=SN0123456789ABCDEFGHIJKLMNOPQRSTUV";

        [Fact]
        public void UpToDateDeviceShowsItsInformation()
        {
            App.Bin(560);
            using (App app = new App())
            {
                // OldSensorTakesTheGyroscopeImage uses the default VersionBNO 11002 and updates
                // this same sensor. This test sets 10100 and expects no update.
                app.Settings("IsCheckVersion=True VersionAPP=0503 VersionBNO=10100 TitleSet=Title0");
                app.Device(Controller + " firmware=0.5.03");
                app.Start();
                app.WaitText("lbBNOVer", "陀螺仪版本: Version\t:1.1.00   \tBuild:1234");
                Assert.Equal("设备名称：Controller", app.Text("lbDeviceName"));
                // Only the first 28 of the serial's 34 characters are expected in the label.
                Assert.Equal("设备信息：SN0123456789ABCDEFGHIJKLMNOP", app.Text("lbSNRx0"));
                Assert.Equal("设备连接成功，当前程序已是最新版本无需升级", app.Text("lbDEVctn"));
            }
        }

        [Fact]
        public void OtherProductNameReleasesTheDevice()
        {
            App.Bin(560);
            using (App app = new App())
            {
                app.Device("product=Gamepad");
                app.Start();
                app.WaitText("lbDeviceName", "设备名称：Gamepad");
                // The thread is fetched on the UI thread. Join returning within 5 s means the
                // reader has ended after showing the name.
                Thread reader = app.OnUI(f => f.mUSBRead_Thread);
                Assert.True(reader.Join(5000));
            }
        }

        [Fact]
        public void UnpluggedDeviceResetsAndReconnects()
        {
            App.Bin(560);
            using (App app = new App())
            {
                app.Device("product=Controller");
                app.Start();
                app.WaitText("lbDeviceName", "设备名称：Controller");
                File.Delete(app.DeviceFile);
                app.WaitText("lbDEVctn", "请插入设备");
                Assert.Equal(App.Resource("close"), app.Picture("ptbUSBFlag"));
                // A lower-case product name is still accepted and shown exactly as written.
                app.Device("product=controller");
                app.WaitText("lbDeviceName", "设备名称：controller");
                Assert.Equal(App.Resource("open"), app.Picture("ptbUSBFlag"));
            }
        }
    }
}
