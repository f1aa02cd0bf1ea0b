/*
 * Checks the main window's start-up. With no device it must open borderless with its resource
 * images and close from pbClose. A plugged device must show its name and the connected icon. With
 * no Upgrade folder it must create one and show a copy-bin message.
 */
namespace MAGIC_VERSION.Tests
{
    using System.IO;
    using System.Windows.Forms;
    using Xunit;

    public class StartTests
    {
        [Fact]
        public void WindowOpensWithItsResourcesAndCloses()
        {
            App.Bin(560);
            using (App app = new App())
            {
                app.Start();
                app.WaitText("lbDEVctn", "请插入设备");
                Assert.Equal(FormBorderStyle.None, app.OnUI(f => f.FormBorderStyle));
                Assert.Equal(App.Resource("BG"), app.Picture("panel1"));
                Assert.Equal(App.Resource("close"), app.Picture("ptbUSBFlag"));
                Assert.Equal(App.Resource("min"), app.Picture("pbMin"));
                Assert.Equal(App.Resource("mclose"), app.Picture("pbClose"));
                Assert.IsType<TSmartProgressBar>(app.Find("pbBNOProcess"));

                // Clicking pbClose must end Application.Run, so the UI thread has to finish within
                // 10 s.
                app.Click("pbClose");
                Assert.True(app.UI.Join(10000));
            }
        }

        [Fact]
        public void PluggedDeviceShowsConnectedIconAndName()
        {
            App.Bin(560);
            using (App app = new App())
            {
                app.Device("product=Controller");
                app.Start();
                app.WaitText("lbDeviceName", "设备名称：Controller");
                Assert.Equal(App.Resource("open"), app.Picture("ptbUSBFlag"));
            }
        }

        [Fact]
        public void MissingFirmwareShowsCopyMessage()
        {
            // Upgrade is removed so that this window starts with no firmware folder at all.
            if (Directory.Exists(App.Upgrade))
            {
                Directory.Delete(App.Upgrade, true);
            }
            using (App app = new App())
            {
                app.Start();
                Assert.StartsWith("复制bin文件", app.Dialog());
                Assert.True(Directory.Exists(App.Upgrade));
            }
            // A second start, now finding an empty Upgrade folder, must give the same message.
            using (App app = new App())
            {
                app.Start();
                Assert.StartsWith("复制bin文件", app.Dialog());
            }
        }
    }
}
