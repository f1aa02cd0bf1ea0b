/*
 * Checks how the main window handles StartupSettings.ini. With no file, it must write a default
 * one in GB2312. An edited file must be read into the fromSet fields and the chosen title. A value
 * that cannot be parsed must bring up an error message box while the earlier value stays.
 */
namespace MAGIC_VERSION.Tests
{
    using System.IO;
    using System.Text;
    using Xunit;

    public class SettingsTests
    {
        [Fact]
        public void FirstStartWritesTheSettingsFile()
        {
            App.Bin(560);
            using (App app = new App())
            {
                app.Start();
                app.WaitText("label1", "Controller升级工具");
                string file = Path.Combine(app.Dir, "StartupSettings.ini");
                // The file is read as GB2312, the encoding the test expects the window to use for
                // its Chinese text.
                string text = File.ReadAllText(file, Encoding.GetEncoding("GB2312"));
                Assert.StartsWith("这是软件的设置文件", text);
                Ini ini = new Ini();
                // Assert.Equal compares arrays element by element, so sections and keys must also
                // come back in this order.
                Assert.Equal(new[] { "FormTitle", "StartupSettings", "Version information" }, ini.ReadSections(file));
                Assert.Equal(new[] { "Title0=Controller升级工具", "Title1=头盔升级工具" }, ini.ReadKeyValues("FormTitle", file));
                Assert.Equal(new[] { "IsCheckVersion=True", "VersionAPP=0503", "VersionBNO=11002", "TitleSet=Title0" }, ini.ReadKeyValues("StartupSettings", file));
                Assert.Equal("V1.02", ini.ReadValue("Version information", "Version"));
            }
        }

        [Fact]
        public void EditedSettingsAreReadBack()
        {
            App.Bin(560);
            using (App app = new App())
            {
                // Lower-case false must still parse, and the spaces around the title do not
                // matter, because WaitText checks that the label contains the text.
                app.Settings("IsCheckVersion=false VersionAPP=0503 VersionBNO=11002 TitleSet=Title1", " 新头盔 ");
                app.Start();
                app.WaitText("label1", "新头盔");
                Assert.False(app.Field<bool>("fromSet.IsCheckVersion"));
                Assert.Equal("11002", app.Field<string>("fromSet.VersionBNO"));
            }
        }

        [Fact]
        public void UnacceptedValueShowsErrorAndKeepsTheCurrentOne()
        {
            App.Bin(560);
            using (App app = new App())
            {
                // maybe is not a bool, so an error dialog is expected first. IsCheckVersion must
                // then keep True, the default seen in FirstStartWritesTheSettingsFile.
                app.Settings("IsCheckVersion=maybe VersionAPP=0503 VersionBNO=11002 TitleSet=Title0");
                app.Start();
                Assert.StartsWith("读取配置错误", app.Dialog());
                app.WaitText("label1", "Controller升级工具");
                Assert.True(app.Field<bool>("fromSet.IsCheckVersion"));
            }
        }
    }
}
