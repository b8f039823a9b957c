/*
 * Serves the host's commands. Entry decrypts each incoming request with the private key and
 * dispatches it by key through two tables: one for commands that reply through the request args,
 * and one for commands that only act. Replies are encrypted with the public key. Wallpaper
 * commands deserialize JSON settings, render helper images into the app's local folder and apply
 * them per monitor. The static helpers read BIOS WMI bytes, turn them into shutter-door and
 * notebook-shape states, and publish changes through static delegate fields.
 */
using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Bg.CommonHelper.Wallpaper;
using MIRIVO.Cross.Logging;
using Windows.ApplicationModel.AppService;
using Windows.Storage;
using MIRIVO.Bg.CommonHelper.UWP;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Drawing;
using MIRIVO.Cross.CommonHelper.UWP;
using MIRIVO.Cross.CommonHelper.Wallpaper;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Drawing.Imaging;
using MIRIVO.Bg.CommonLib;
using MIRIVO.Cross.CommonLib.Device;
using Ixvevo.Bridge.Client.SDKs.WMISDK;
using System.Threading.Tasks;
using Ixvevo.Bridge.Client.Exceptions;
using System.Linq;
using MIRIVO.Cross.SystemControl.Edna;

namespace MIRIVO.Bg.CommonHelper
{
    /// <summary>
    /// Handlers in the first table must send the reply themselves. A key present in both tables
    /// would only ever reach the first.
    /// </summary>
    public class Entry : BaseEntry
    {
        /// <summary>
        /// Keyed by the plain protocol names from BGProtoKey. Lookups use the default comparer, so
        /// they are ordinal and case-sensitive.
        /// </summary>
        private readonly Dictionary<string, Action<AppServiceRequestReceivedEventArgs, string>> _retCmdsMap;
        private readonly Dictionary<string, Action<string>> _noRetCmdsMap;

        public Entry(object initObj)
            : base(initObj)
        {
            BgLoggingHelper.Log("CommonHelper.Entry Loading");

            _retCmdsMap = new Dictionary<string, Action<AppServiceRequestReceivedEventArgs, string>> {
                    {BGProtoKey.GetWallpaperRequest, GetWallpaperCmd},
                    {BGProtoKey.CopyFileRequest, CopyFileCmd},
                    {BGProtoKey.CheckIfFileExistRequest, CheckIfFileExistCmd},
                    {BGProtoKey.CheckUWPExistRequest, CheckUWPExistCmd},

            };

            _noRetCmdsMap = new Dictionary<string, Action<string>> {
                    {BGProtoKey.SetWallpaperSolidColorRequest, SetWallpaperSolidColorCmd},
                    {BGProtoKey.SetWallpaperReflectionRequest, SetWallpaperReflectionCmd},
                    {BGProtoKey.SetWallpaperCrossRequest, SetWallpaperCrossCmd},
                    {BGProtoKey.SetWallpaperRequest, SetWallpaperCmd},
                    {BGProtoKey.LaunchUWPApp, LaunchUWPAppCmd},

            };

            // Subscription comes only after both tables exist, because ReceivedRequestHandler
            // reads them on the first request.
            _connection.AddCloseConnectionHandler(ConnectionCloseHandler);
            _connection.AddRequestHandler(ReceivedRequestHandler);

            BgLoggingHelper.Log("CommonHelper.Entry Loaded");
        }

        /*#############################################Color Conversion#############################################*/
        private Color ConvertColorFromHexString(string hex)
        {
            try
            {
                // Every '#' is removed, then the first six characters are read as RR GG BB. For
                // example, "#1E90FF" gives r 30, g 144 and b 255, with alpha always 255.
                // Characters past the sixth are ignored, and fewer than six make Substring throw,
                // which yields Transparent.
                hex = hex.Replace("#", string.Empty);
                byte r = (byte)Convert.ToUInt32(hex.Substring(0, 2), 16);
                byte g = (byte)Convert.ToUInt32(hex.Substring(2, 2), 16);
                byte b = (byte)Convert.ToUInt32(hex.Substring(4, 2), 16);
                return Color.FromArgb(255, r, g, b);
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"\nCommonHelper.ConvertColorFromHexString Error: {ex}", LoggingLevel.Error);
                return Color.Transparent;
            }
        }

        private void CheckIfFileExistCmd(AppServiceRequestReceivedEventArgs args, string value)
        {
            try
            {
                // File.Exists gives false rather than throwing for null, empty or malformed paths
                // and for unreadable ones, so the reply is always "True" or "False".
                bool fileExist = File.Exists(value);
                var result = args.Request.SendResponseAsync(CryptographyHelper.EncryptCommand(BGProtoKey.CheckIfFileExistResponse, fileExist.ToString(), _publicKey));
                // The reply is not awaited and this handler does nothing, so the method returns
                // while the answer may still be in transit.
                result.Completed += delegate { return; };
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"\nCommonHelper.CheckIfFileExistCmd Error: {ex}", LoggingLevel.Error);
            }
        }
        private void CopyFileCmd(AppServiceRequestReceivedEventArgs args, string value)
        {
            try
            {
                // Value is JSON with SourcePath and DestinationPath. The copy overwrites an
                // existing destination file.
                CopyFileRequestInfo copyFileRequestInfo = JsonConvert.DeserializeObject<CopyFileRequestInfo>(value);
                File.Copy(copyFileRequestInfo.SourcePath, copyFileRequestInfo.DestinationPath, true);
                // The reply reuses the request's own key, carrying "True" here and "False" from
                // the catch.
                var result = args.Request.SendResponseAsync(CryptographyHelper.EncryptCommand(BGProtoKey.CopyFileRequest, bool.TrueString, _publicKey));
                result.Completed += delegate { return; };
            }
            catch (Exception ex)
            {
                // Any failure is answered with "False" before it is logged, whether it is bad
                // JSON, a "null" value that leaves copyFileRequestInfo null, or a missing source
                // file.
                var result = args.Request.SendResponseAsync(CryptographyHelper.EncryptCommand(BGProtoKey.CopyFileRequest, bool.FalseString, _publicKey));
                result.Completed += delegate { return; };
                BgLoggingHelper.Log($"\nCommonHelper.CopyFileCmd Error: {ex}", LoggingLevel.Error);
            }
        }

        private void CheckUWPExistCmd(AppServiceRequestReceivedEventArgs args, string value)
        {
            try
            {
                // Value is a bare package family name, not JSON. A lookup error is only logged,
                // and the request then gets no reply.
                bool isExist = UWPHelper.CheckUWPExist(value);
                var result = args.Request.SendResponseAsync(CryptographyHelper.EncryptCommand(BGProtoKey.CheckUWPExistResponse, isExist.ToString(), _publicKey));
                result.Completed += delegate { return; };
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"\nCommonHelper.CheckUWPExistCmd Error: {ex}", LoggingLevel.Error);
            }
        }

        private void GetWallpaperCmd(AppServiceRequestReceivedEventArgs args, string value)
        {
            // Value is JSON for a WallpaperId: either its number, such as 1, or its quoted name,
            // such as "SPAN". There is no catch here, so a failure falls to
            // ReceivedRequestHandler's catch and no reply is sent.
            WallpaperId wallpaperId = JsonConvert.DeserializeObject<WallpaperId>(value);
            string wallpaper = WallpaperHelper.GetCurrentWallpaper(wallpaperId);
            var result = args.Request.SendResponseAsync(CryptographyHelper.EncryptCommand(BGProtoKey.SendWallpaperResponse, wallpaper, _publicKey));
            result.Completed += delegate { return; };
        }

        private void SetWallpaperSolidColorCmd(string value)
        {
            try
            {
                string localPath = ApplicationData.Current.LocalFolder.Path;
                WallpaperSettings wallpaperSetting = JsonConvert.DeserializeObject<WallpaperSettings>(value);
                string solidColor = wallpaperSetting.WallpaperSolidColor;
                // The canvas is always 1920 by 1080 whatever the display. The request's fit option
                // decides how it is shown, and an unparsable color is painted as Transparent
                // instead of stopping the method.
                using (Bitmap bmp = new Bitmap(1920, 1080))
                using (Graphics g = Graphics.FromImage(bmp))
                using (Brush b = new SolidBrush(ConvertColorFromHexString(solidColor)))
                {
                    g.FillRectangle(b, 0, 0, 1920, 1080);
                    // The file name carries the enum name, as in SolidColorPRIMARY.jpg, so each
                    // monitor keeps its own file and a repeated request overwrites it.
                    bmp.Save($"{localPath}\\SolidColor{wallpaperSetting.WallpaperId}.jpg", ImageFormat.Jpeg);
                }
                WallpaperHelper.SetWallpaper(new WallpaperSettings
                {
                    ImageFilePath = $"{localPath}\\SolidColor{wallpaperSetting.WallpaperId}.jpg",
                    WallpaperId = wallpaperSetting.WallpaperId,
                    WallPaperFitOption = wallpaperSetting.WallPaperFitOption
                });
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"\nCommonHelper.SetWallpaperSolidColorCmd Error: {ex}", LoggingLevel.Error);
            }
        }

        private void SetWallpaperReflectionCmd(string value)
        {
            try
            {
                WallpaperSettings wallpaperSetting = JsonConvert.DeserializeObject<WallpaperSettings>(value);
                // The original image is applied first with the request's own settings. The switch
                // below then sets a generated image on SPAN; a ReflectionOption outside the three
                // cases leaves only this first step.
                WallpaperHelper.SetWallpaper(wallpaperSetting);
                string localPath = ApplicationData.Current.LocalFolder.Path;
                // ImageFilePath must be absolute, because new Uri rejects a relative path with
                // UriFormatException, which the catch logs.
                BitmapImage bitmapImage = new BitmapImage(new Uri(wallpaperSetting.ImageFilePath));
                Bitmap wallpaperImage = WallpaperHelper.GetBitmap(bitmapImage);
                // Takes the bottom half. For a 1920x1080 image the box starts at y 540 and is 540
                // high. For a height of 1081 it is also 540 high from 540, so the last row is left
                // out.
                Bitmap cropFlip = wallpaperImage.Clone(new Rectangle(0, wallpaperImage.Height / 2, wallpaperImage.Width, wallpaperImage.Height / 2), wallpaperImage.PixelFormat);
                // Rotate180FlipX amounts to a vertical flip, so the half reads upside down like a
                // reflection.
                cropFlip.RotateFlip(RotateFlipType.Rotate180FlipX);
                cropFlip.Save(localPath + "\\CropFlip.jpg", ImageFormat.Jpeg);
                // Image.FromFile keeps CropFlip.jpg locked until image1 is disposed below. That
                // disposal is what lets the next request save over the file.
                Image image1 = Image.FromFile(localPath + "\\CropFlip.jpg");
                // Stretched to 3840x1080 regardless of the crop's aspect ratio. A 1920x540 half,
                // for example, is doubled in both directions.
                Bitmap reflectionFlipBmp = WallpaperHelper.ResizeImage(image1, 3840, 1080);
                reflectionFlipBmp.Save(localPath + "\\ReflectionFlip.jpg", ImageFormat.Jpeg);
                wallpaperImage.Dispose();
                cropFlip.Dispose();
                image1.Dispose();
                reflectionFlipBmp.Dispose();

                // Only BothMirror sets ReflectionFlip.jpg. The other two cases build
                // ReflectionSecond.jpg from the original file.
                switch (wallpaperSetting.ReflectionOption)
                {
                    case ReflectionOptions.BothMirror:
                        WallpaperHelper.SetWallpaper(new WallpaperSettings
                        {
                            ImageFilePath = localPath + "\\ReflectionFlip.jpg",
                            WallpaperId = WallpaperId.SPAN,
                            WallPaperFitOption = WallPaperFitOption.NotScale
                        });
                        break;
                    case ReflectionOptions.SecondDisplayMirror:
                        // This must run before SetWallpaper, because it writes the
                        // ReflectionSecond.jpg that is set right after.
                        WallpaperHelper.GenerateReflectionSecondDisplayWallpaper(ReflectionOptions.SecondDisplayMirror, wallpaperSetting);
                        WallpaperHelper.SetWallpaper(new WallpaperSettings
                        {
                            ImageFilePath = localPath + "\\ReflectionSecond.jpg",
                            WallpaperId = WallpaperId.SPAN,
                            WallPaperFitOption = WallPaperFitOption.NotScale
                        });
                        break;
                    case ReflectionOptions.TwoDisplaysDifContent:
                        WallpaperHelper.GenerateReflectionSecondDisplayWallpaper(ReflectionOptions.TwoDisplaysDifContent, wallpaperSetting);
                        WallpaperHelper.SetWallpaper(new WallpaperSettings
                        {
                            ImageFilePath = localPath + "\\ReflectionSecond.jpg",
                            WallpaperId = WallpaperId.SPAN,
                            WallPaperFitOption = WallPaperFitOption.NotScale
                        });
                        break;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"\nCommonHelper.SetWallpaperCmd Error: {ex}", LoggingLevel.Error);
            }
        }

        private void SetWallpaperCrossCmd(string value)
        {
            try
            {
                WallpaperSettings wallpaperSetting = JsonConvert.DeserializeObject<WallpaperSettings>(value);
                // Opened only to read the pixel size, and disposed before the same file is loaded
                // again through BitmapImage.
                Image image = Image.FromFile(wallpaperSetting.ImageFilePath);
                // Ratios are fractions of the image. For a 4000x3000 image with x1 0.25, x2 0.75,
                // y1 0.1 and y2 0.7, this gives width 2000, height 1800, cropX 1000 and cropY 300.
                // Convert.ToInt32 rounds halves to even, so 2.5 becomes 2.
                int width = Convert.ToInt32(image.Width * (wallpaperSetting.WallpaperCrossRatio.x2Ratio - wallpaperSetting.WallpaperCrossRatio.x1Ratio));
                int height = Convert.ToInt32(image.Height * (wallpaperSetting.WallpaperCrossRatio.y2Ratio - wallpaperSetting.WallpaperCrossRatio.y1Ratio));
                int cropX = Convert.ToInt32(image.Width * wallpaperSetting.WallpaperCrossRatio.x1Ratio);
                int cropY = Convert.ToInt32(image.Height * wallpaperSetting.WallpaperCrossRatio.y1Ratio);

                image.Dispose();
                // The box is cut into its top two thirds and bottom third by integer division. In
                // the example, main covers rows 300 to 1499 (1200 high) and second starts at 1500
                // with 600. For a height of 1801 the pieces are still 1200 and 600, so one row is
                // dropped.
                int cropY2 = cropY + ((height * 2) / 3);
                BitmapImage bitmapImage = new BitmapImage(new Uri(wallpaperSetting.ImageFilePath));
                Bitmap wallpaperImage = WallpaperHelper.GetBitmap(bitmapImage);
                // A box reaching past the image, or ratios with x2 not above x1 or y2 not above
                // y1, gives an invalid rectangle. Clone then throws and the catch logs it.
                Bitmap mainWallpaperBmp = wallpaperImage.Clone(new Rectangle(cropX, cropY, width, (height*2)/3), wallpaperImage.PixelFormat);
                Bitmap secondWallpaperBmp = wallpaperImage.Clone(new Rectangle(cropX, cropY2, width, height/3), wallpaperImage.PixelFormat);
                string localPath = ApplicationData.Current.LocalFolder.Path;
                mainWallpaperBmp.Save(localPath + "\\CrossWallpaperMain.jpg", ImageFormat.Jpeg);
                secondWallpaperBmp.Save(localPath + "\\CrossWallpaperSecond.jpg", ImageFormat.Jpeg);

                wallpaperImage.Dispose();
                mainWallpaperBmp.Dispose();
                secondWallpaperBmp.Dispose();

                // The upper two thirds go to monitor index 0 (PRIMARY) and the lower third to
                // index 1 (SPAN), both unscaled.
                WallpaperHelper.SetWallpaper(new WallpaperSettings
                {
                    ImageFilePath = localPath + "\\CrossWallpaperMain.jpg",
                    WallpaperId = WallpaperId.PRIMARY,
                    WallPaperFitOption = WallPaperFitOption.NotScale
                });
                WallpaperHelper.SetWallpaper(new WallpaperSettings
                {
                    ImageFilePath = localPath + "\\CrossWallpaperSecond.jpg",
                    WallpaperId = WallpaperId.SPAN,
                    WallPaperFitOption = WallPaperFitOption.NotScale
                });
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"\nCommonHelper.SetWallpaperCrossCmd Error: {ex}", LoggingLevel.Error);
            }
        }

        private void SetWallpaperCmd(string value)
        {
            try
            {
                WallpaperSettings wallpaperSetting = JsonConvert.DeserializeObject<WallpaperSettings>(value);
                // The deserialized settings are passed on unchanged. A "null" value gives null
                // settings, the helper then throws, and the catch logs it.
                WallpaperHelper.SetWallpaper(wallpaperSetting);
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"\nCommonHelper.SetWallpaperCmd Error: {ex}", LoggingLevel.Error);
            }
        }

        private void LaunchUWPAppCmd(string value)
        {
            try
            {
                var uwpSettings = JsonConvert.DeserializeObject<UWPSettings>(value);
                // A package that is not installed is only logged inside LaunchUWP. Exceptions from
                // the lookup or the launch are logged here.
                UWPHelper.LaunchUWP(uwpSettings);
            }
            catch(Exception ex)
            {
                BgLoggingHelper.Log($"\nCommonHelper.LaunchUWPAppCmd Error: {ex}", LoggingLevel.Error);
            }
        }

        private void ReceivedRequestHandler(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            try
            {
                // Decryption failures land in the catch below, and nothing is sent back. Examples
                // are a message sealed for another key, or one missing its SealedKey or Data
                // entry.
                var deCommand = CryptographyHelper.DecryptCommand(args.Request.Message, _privateKey);
                var key = deCommand.Key;
                var value = deCommand.Value;

                // The replying table is checked first. A key found in neither table is dropped
                // with no reply and no log.
                if (_retCmdsMap.ContainsKey(key))
                {
                    // The decrypted value is written to the log in full, including any paths or
                    // JSON it carries.
                    BgLoggingHelper.Log("Received message '" + key + "' with value '" + value + "'", LoggingLevel.Error);
                    _retCmdsMap[key]?.Invoke(args, value);
                }
                else if (_noRetCmdsMap.ContainsKey(key))
                {
                    _noRetCmdsMap[key]?.Invoke(value);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, without the stack trace that the
                // command handlers log.
                BgLoggingHelper.Log($"ReceivedRequestHandler error {ex.Message}", MIRIVO.Cross.Logging.LoggingLevel.Fatal);
            }
        }

        private void ConnectionCloseHandler(AppServiceConnectionStatus status)
        {
            // BgAppServiceConnection always passes AppServiceUnavailable, so after any close this
            // field holds that value.
            _connectionStatus = status;
        }

    }

    public static class GetBiosWmiHelper
    {
        private const string ReturnDataJsonName = "returnData";
        /// <summary>
        /// Takes inputData before inputDataSize but passes them to ExecuteBiosWmiCommandAsync in
        /// the opposite order. It returns null on any failure, so callers must expect null.
        /// </summary>
        public static async Task<byte[]> GetBiosWmi(int command, int commandType, byte[] inputData, int inputDataSize, int returnDataSize)
        {
            byte[] resultData = null;
            try
            {
                var wmiResult = await WMIHelper.ExecuteBiosWmiCommandAsync(command, commandType, inputDataSize, inputData, returnDataSize);
                // The reply bytes come from the returnData property. A result without it gives
                // null from the indexer, ToObject then throws, and the general catch handles it.
                resultData = wmiResult[ReturnDataJsonName].ToObject<byte[]>();
            }
            catch (HsaClientException ex)
            {
                BgLoggingHelper.Log($"{ex}", LoggingLevel.Fatal);
                // Only bridge exceptions close the WMI connection; any other exception is just
                // logged.
                WMIHelper.CloseWMIConnection();
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"{ex.Message}", LoggingLevel.Fatal);
            }

            return resultData;
        }
    }

    public static class ShutterDoorObserver
    {
        private const int _cameraShutterDoorOpen = 0xFE;
        private const int _cameraShutterDoorClose = 0xFF;
        /// <summary>
        /// A public static delegate field. Subscribers combine with +=, and Publish calls them all
        /// with a null sender.
        /// </summary>
        public static EventHandler<ShutterDoorStatus> ShutterDoorEveneHandler;
        public static void Publish(ShutterDoorStatus status)
        {
            ShutterDoorEveneHandler?.Invoke(null, status);
        }

        public static async Task<ShutterDoorStatus> GetStatus()
        {
            try
            {
                // A null result makes Count throw ArgumentNullException, which the catch turns
                // into Opened. A result shorter than two bytes also gives Opened.
                var result = await GetBiosWmiHelper.GetBiosWmi(1, 77, null, 0, 4);
                if (result.Count() > 1)
                {
                    // Only the first byte is read, and only 0xFF means Closed. 0xFE and every
                    // other value both give Opened, though only 0xFE is logged.
                    if (result[0] == _cameraShutterDoorClose)
                    {
                        BgLoggingHelper.Log($"Get shutter door status => {ShutterDoorStatus.Closed}");

                        return ShutterDoorStatus.Closed;
                    }
                    else if (result[0] == _cameraShutterDoorOpen)
                    {
                        BgLoggingHelper.Log($"Get shutter door status => {ShutterDoorStatus.Opened}");

                        return ShutterDoorStatus.Opened;
                    }
                    else
                    {
                        return ShutterDoorStatus.Opened;
                    }
                }
                else
                {
                    return ShutterDoorStatus.Opened;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"{ex}", LoggingLevel.Fatal);
                return ShutterDoorStatus.Opened;
            }
        }
    }

    public class NotebookShapeObserver
    {
        /// <summary>
        /// Same publish pattern as ShutterDoorObserver, on a class that holds only static members.
        /// </summary>
        public static EventHandler<NotebookShape> ShapeChangedEventHandler;
        public static void Publish(NotebookShape shape)
        {
            ShapeChangedEventHandler?.Invoke(null, shape);
        }
        public static async Task<NotebookShape> GetShapeAsync()
        {
            try
            {
                var result = await GetBiosWmiHelper.GetBiosWmi(1, 76, null, 0, 4);
                // Here null and wrong lengths are checked before indexing, and only a four-byte
                // answer is used.
                if (result != null && result.Length == 4)
                {
                    // The third byte is cast without a range check, so any value from 0 to 255
                    // comes out whether NotebookShape defines it or not. Only 0 is Unknown.
                    return (NotebookShape)result[2];
                }
                else
                {
                    return NotebookShape.Unknown;
                }
            }
            catch (Exception ex)
            {
                BgLoggingHelper.Log($"{ex}", LoggingLevel.Fatal);
                return NotebookShape.Unknown;
            }
            
        }
    }
}

namespace MIRIVO.Bg.CommonHelper.Wallpaper
{
    public class PlatformDisplayMap
    {
        public Platform PlatformName { get; set; }
        public List<string> SecondaryDisplayId { get; set; }
    }
}
