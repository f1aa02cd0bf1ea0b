namespace MAGIC_VERSION.Tests
{
    using System.IO;
    using Xunit;

    public class UpdateTests
    {
        [Theory]
        [InlineData(560)]
        [InlineData(600)]
        public void OldFirmwareJumpsAndTakesTheBin(int length)
        {
            byte[] bin = App.Bin(length);
            using (App app = new App())
            {
                app.Device(DeviceTests.Controller + " firmware=0.5.02");
                app.Start();
                app.WaitText("lbDeviceName", "设备名称：DEVICE");
                Assert.Equal("升级固件成功", app.Dialog());
                Assert.Equal(bin, File.ReadAllBytes(Path.Combine(app.Dir, "firmware.bin")));
                // After a successful firmware update the window is expected to close by itself,
                // ending the UI thread.
                Assert.True(app.UI.Join(10000));
            }
        }

        [Fact]
        public void OldSensorTakesTheGyroscopeImage()
        {
            App.Bin(560);
            using (App app = new App())
            {
                app.Device(DeviceTests.Controller + " firmware=0.5.03");
                app.Start();
                Assert.Equal("升级成功", app.Dialog());
                Assert.Equal(new BNO_DFU().BNO_DFU_Arr, File.ReadAllBytes(Path.Combine(app.Dir, "sensor.bin")));
                Assert.Equal(100, app.OnUI(f => ((TSmartProgressBar)f.Controls.Find("pbBNOProcess", true)[0]).Value));
            }
        }

        [Fact]
        public void RefusedTransfersShowFailure()
        {
            App.Bin(560);
            using (App app = new App())
            {
                app.Device(DeviceTests.Controller + " firmware=0.5.03 refuse=1");
                app.Start();
                Assert.Equal("升级失败", app.Dialog());
            }
            App.Bin(560);
            using (App app = new App())
            {
                app.Device(DeviceTests.Controller + " firmware=0.5.02 refuse=1");
                app.Start();
                // The failing firmware update gets a longer 120 s wait, and it must leave no
                // firmware.bin behind.
                Assert.Equal("升级固件失败", app.Dialog(120));
                Assert.False(File.Exists(Path.Combine(app.Dir, "firmware.bin")));
            }
        }
    }
}
