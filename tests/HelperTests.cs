using MIRIVO.Bg.CommonHelper;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Cross.CommonLib.Device;
using MIRIVO.Cross.SystemControl.Edna;
using MIRIVO.Example;
using Ixvevo.Bridge.Client.SDKs.WMISDK;
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace MIRIVO.Tests
{
    public class UWPCommandTests
    {
        private readonly Host _host = new Host();
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens; appending "x" in the tests gives a
        /// name that has no folder.
        /// </summary>
        private readonly string _installed = "Contoso.Test_" + Guid.NewGuid().ToString("N");

        public UWPCommandTests()
        {
            // The folder is created before each test, so the name counts as installed.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages", _installed));
        }

        [Fact]
        public void CheckUWPExistAnswersWhetherTheAppIsInstalled()
        {
            Assert.Equal("CheckUWPExistResponse True", _host.Send(BGProtoKey.CheckUWPExistRequest, _installed));
            Assert.Equal("CheckUWPExistResponse False", _host.Send(BGProtoKey.CheckUWPExistRequest, _installed + "x"));
        }

        [Fact]
        public void LaunchUWPAppLaunchesOnlyAnInstalledApp()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            // Even a successful launch gives no answer.
            Assert.Null(_host.Send(BGProtoKey.LaunchUWPApp, $"{{\"PackageFamilyName\":\"{_installed}\"}}"));
            _host.Send(BGProtoKey.LaunchUWPApp, $"{{\"PackageFamilyName\":\"{_installed}x\"}}");
            // Only one line is expected, so the name ending in "x", with no folder, launched
            // nothing.
            Assert.Equal($"Launched {_installed}{Environment.NewLine}", output.ToString());
        }
    }

    public class BiosTests
    {
        [Fact]
        public async Task ShutterDoorIsClosedFor0xFFAndOpenedWhenTheBridgeFails()
        {
            WMIHelper.BiosAnswers[77] = new byte[] { 0xFF, 0, 0, 0 };
            Assert.Equal(ShutterDoorStatus.Closed, await ShutterDoorObserver.GetStatus());
            WMIHelper.BiosAnswers.Remove(77);
            // With entry 77 removed, status falls back to Opened and WMIHelper.IsConnected reads
            // false afterwards.
            Assert.Equal(ShutterDoorStatus.Opened, await ShutterDoorObserver.GetStatus());
            Assert.False(WMIHelper.IsConnected);
        }

        [Fact]
        public async Task NotebookShapeIsTheThirdByteOfAFourByteAnswer()
        {
            WMIHelper.BiosAnswers[76] = new byte[] { 0, 0, 3, 0 };
            Assert.Equal((NotebookShape)3, await NotebookShapeObserver.GetShapeAsync());
            WMIHelper.BiosAnswers[76] = new byte[] { 0, 0, 3 };
            // The same value in a three-byte answer gives Unknown, so the shape is read only from
            // a four-byte answer.
            Assert.Equal(NotebookShape.Unknown, await NotebookShapeObserver.GetShapeAsync());
        }
    }
}
