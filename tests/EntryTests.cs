using MIRIVO.Bg.CommonHelper.Wallpaper;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Cross.CommonHelper.Wallpaper;
using MIRIVO.Example;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using Windows.Storage;
using Xunit;

namespace MIRIVO.Tests
{
    public class FileCommandTests
    {
        private readonly Host _host = new Host();
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// Serialises a CopyFileRequestInfo with both paths rooted in the test folder, so
        /// CopyRequest("a.txt", "b.txt") gives SourcePath &lt;folder&gt;/a.txt and DestinationPath
        /// &lt;folder&gt;/b.txt.
        /// </summary>
        private string CopyRequest(string source, string destination)
        {
            return JsonConvert.SerializeObject(new CopyFileRequestInfo { SourcePath = Path.Combine(_folder, source), DestinationPath = Path.Combine(_folder, destination) });
        }

        [Fact]
        public void CheckIfFileExistAnswersWhetherTheFileIsThere()
        {
            File.WriteAllText(Path.Combine(_folder, "a.txt"), "a");
            // The answer is the response key, a space and .NET's bool text, so "True" and "False"
            // are capitalised.
            Assert.Equal("CheckIfFileExistResponse True", _host.Send(BGProtoKey.CheckIfFileExistRequest, Path.Combine(_folder, "a.txt")));
            Assert.Equal("CheckIfFileExistResponse False", _host.Send(BGProtoKey.CheckIfFileExistRequest, Path.Combine(_folder, "b.txt")));
        }

        [Fact]
        public void CopyFileOverwritesAndAnswersFalseForAMissingSource()
        {
            File.WriteAllText(Path.Combine(_folder, "a.txt"), "a");
            File.WriteAllText(Path.Combine(_folder, "b.txt"), "b");
            // b.txt already exists, so True here means the copy overwrites it; the answer carries
            // the request key, not a response key.
            Assert.Equal("CopyFileRequest True", _host.Send(BGProtoKey.CopyFileRequest, CopyRequest("a.txt", "b.txt")));
            Assert.Equal("a", File.ReadAllText(Path.Combine(_folder, "b.txt")));
            // A missing source gives a False answer rather than an exception reaching the test.
            Assert.Equal("CopyFileRequest False", _host.Send(BGProtoKey.CopyFileRequest, CopyRequest("missing.txt", "c.txt")));
        }

        [Fact]
        public void UnknownCommandGetsNoAnswer()
        {
            // An unrecognised key yields null, meaning no answer at all rather than an error
            // answer.
            Assert.Null(_host.Send("UnknownRequest", "x"));
        }

        [Fact]
        public void CommandEncryptedForAnotherKeyIsNotRun()
        {
            File.WriteAllText(Path.Combine(_folder, "a.txt"), "a");
            // ToXmlString(false) exports only the public half of this freshly generated key.
            string otherKey = new RSACryptoServiceProvider(2048).ToXmlString(false);
            var response = _host.Connection.SendMessageAsync(CryptographyHelper.EncryptCommand(BGProtoKey.CopyFileRequest, CopyRequest("a.txt", "b.txt"), otherKey)).GetResults();
            Assert.Null(response.Message);
            Assert.False(File.Exists(Path.Combine(_folder, "b.txt")));
        }
    }

    public class WallpaperCommandTests
    {
        private readonly Host _host = new Host();

        /// <summary>
        /// Sums the absolute channel differences and allows up to 40 for JPEG loss; red read back
        /// as (250, 10, 5) differs by 5 + 10 + 5 = 20 and passes.
        /// </summary>
        private static void AssertNear(Color expected, Color actual)
        {
            Assert.InRange(Math.Abs(expected.R - actual.R) + Math.Abs(expected.G - actual.G) + Math.Abs(expected.B - actual.B), 0, 40);
        }

        [Fact]
        public void SetWallpaperPutsTheFileOnTheSecondDisplayOnly()
        {
            // The PRIMARY wallpaper is captured first so the SPAN request can be shown to leave it
            // unchanged.
            string primary = _host.Send(BGProtoKey.GetWallpaperRequest, "\"PRIMARY\"");
            _host.Send(BGProtoKey.SetWallpaperRequest, "{\"ImageFilePath\":\"/pictures/sea.jpg\",\"WallpaperId\":\"SPAN\",\"WallPaperFitOption\":\"NotScale\"}");
            Assert.Equal("SendWallpaperResponse /pictures/sea.jpg", _host.Send(BGProtoKey.GetWallpaperRequest, "\"SPAN\""));
            Assert.Equal(primary, _host.Send(BGProtoKey.GetWallpaperRequest, "\"PRIMARY\""));
        }

        [Fact]
        public void SolidColorSavesAJpegOfThatColourAndShowsIt()
        {
            _host.Send(BGProtoKey.SetWallpaperSolidColorRequest, "{\"WallpaperSolidColor\":\"#FF0000\",\"WallpaperId\":\"PRIMARY\",\"WallPaperFitOption\":\"NotScale\"}");
            // The expected file is "SolidColor" plus the WallpaperId plus ".jpg", joined to the
            // local folder with a backslash, and the answer must name exactly that path.
            string path = ApplicationData.Current.LocalFolder.Path + "\\SolidColorPRIMARY.jpg";
            Assert.Equal("SendWallpaperResponse " + path, _host.Send(BGProtoKey.GetWallpaperRequest, "\"PRIMARY\""));
            using (var image = new Bitmap(path))
            {
                Assert.Equal(new Size(1920, 1080), image.Size);
                AssertNear(Color.Red, image.GetPixel(960, 540));
            }
        }

        /// <summary>
        /// The source is 100x400 with 100-pixel bands red, lime, blue and white from the top;
        /// mirrored, the second image shows white above red, while the other option shows the lower
        /// half, blue above white.
        /// </summary>
        [Theory]
        [InlineData(ReflectionOptions.SecondDisplayMirror, "White", "Red")]
        [InlineData(ReflectionOptions.TwoDisplaysDifContent, "Blue", "White")]
        public void ReflectionSecondDisplayWallpaperIsTheImageFlippedOrItsLowerHalf(ReflectionOptions option, string top, string bottom)
        {
            string source = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
            using (var image = new Bitmap(100, 400))
            using (Graphics g = Graphics.FromImage(image))
            {
                string[] bands = { "Red", "Lime", "Blue", "White" };
                for (int i = 0; i < bands.Length; i++)
                {
                    // Color.FromName("Lime") is pure green (0, 255, 0), whereas "Green" would be
                    // (0, 128, 0); band i fills rows i*100 to i*100+99.
                    g.FillRectangle(new SolidBrush(Color.FromName(bands[i])), 0, i * 100, 100, 100);
                }
                image.Save(source, ImageFormat.Jpeg);
            }
            // WallpaperHelper is called directly rather than through Host and writes
            // ReflectionSecond.jpg into the local folder.
            WallpaperHelper.GenerateReflectionSecondDisplayWallpaper(option, new WallpaperSettings { ImageFilePath = source });
            using (var second = new Bitmap(ApplicationData.Current.LocalFolder.Path + "\\ReflectionSecond.jpg"))
            {
                Assert.Equal(new Size(3840, 1080), second.Size);
                // Both samples sit at the horizontal centre of the 3840x1080 result, 50 pixels
                // from its top and bottom edges, well inside one band each.
                AssertNear(Color.FromName(top), second.GetPixel(1920, 50));
                AssertNear(Color.FromName(bottom), second.GetPixel(1920, 1030));
            }
        }
    }
}
