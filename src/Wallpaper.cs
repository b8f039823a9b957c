/*
 * Defines the wallpaper settings the host sends as JSON, and helpers that apply them through the
 * desktop wallpaper API. The helpers also convert WPF images to GDI+ bitmaps, stretch images and
 * build the second-display reflection image. Enum values are cast straight to API values, so their
 * order matters.
 */
using MIRIVO.Cross.CommonHelper.Wallpaper;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;
using Windows.Storage;

namespace MIRIVO.Cross.CommonHelper.Wallpaper
{
    /// <summary>
    /// The value is cast to a monitor index: PRIMARY is monitor 0 and SPAN is monitor 1.
    /// </summary>
    public enum WallpaperId
    {
        PRIMARY,
        SPAN
    }

    public enum ReflectionOptions
    {
        BothMirror,
        SecondDisplayMirror,
        TwoDisplaysDifContent
    }

    // In the order of the desktop's own positions, which SetWallpaper casts it to.
    public enum WallPaperFitOption
    {
        NotScale,
        Tile,
        Stretch,
        Fit,
        Fill,
        Span
    }

    // The crop box as fractions of the image's width and height.
    public class WallpaperCrossRatio
    {
        public double x1Ratio { get; set; }
        public double x2Ratio { get; set; }
        public double y1Ratio { get; set; }
        public double y2Ratio { get; set; }
    }

    /// <summary>
    /// Each command reads only its own extra field: solid color uses WallpaperSolidColor,
    /// reflection uses ReflectionOption and cross uses WallpaperCrossRatio.
    /// </summary>
    public class WallpaperSettings
    {
        public string ImageFilePath { get; set; }
        public WallpaperId WallpaperId { get; set; }
        public WallPaperFitOption WallPaperFitOption { get; set; }
        public string WallpaperSolidColor { get; set; }
        public ReflectionOptions ReflectionOption { get; set; }
        public WallpaperCrossRatio WallpaperCrossRatio { get; set; }
    }
}

namespace MIRIVO.Bg.CommonHelper.Wallpaper
{
    public static class WallpaperHelper
    {
        public static void SetWallpaper(WallpaperSettings wallpaperSettings)
        {
            var desktopWallpaper = new DesktopWallpaper();
            // The position is set first, then the image is set on the monitor at index
            // (uint)WallpaperId.
            desktopWallpaper.SetPosition((DesktopWallpaperPosition)wallpaperSettings.WallPaperFitOption);
            desktopWallpaper.SetWallpaper(desktopWallpaper.GetMonitorDevicePathAt((uint)wallpaperSettings.WallpaperId), wallpaperSettings.ImageFilePath);
        }

        public static string GetCurrentWallpaper(WallpaperId wallpaperId)
        {
            var desktopWallpaper = new DesktopWallpaper();
            return desktopWallpaper.GetWallpaper(desktopWallpaper.GetMonitorDevicePathAt((uint)wallpaperId));
        }

        public static Bitmap GetBitmap(BitmapImage bitmapImage)
        {
            using (var outStream = new MemoryStream())
            {
                BitmapEncoder encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
                encoder.Save(outStream);
                using (var bitmap = new Bitmap(outStream))
                {
                    // The copy is needed because a GDI+ bitmap read from a stream depends on that
                    // stream for its whole life, and this stream is disposed on return.
                    return new Bitmap(bitmap);
                }
            }
        }

        public static Bitmap ResizeImage(Image image, int width, int height)
        {
            // Stretches to exactly width by height, ignoring aspect ratio. The caller disposes
            // both the input and the result.
            var resized = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(resized))
            {
                g.DrawImage(image, 0, 0, width, height);
            }
            return resized;
        }

        public static void GenerateReflectionSecondDisplayWallpaper(ReflectionOptions reflectionOption, WallpaperSettings wallpaperSettings)
        {
            string localPath = ApplicationData.Current.LocalFolder.Path;
            using (var image = new Bitmap(wallpaperSettings.ImageFilePath))
            {
                // TwoDisplaysDifContent takes the lower H - H/2 rows (541 of 1081) unflipped.
                // SecondDisplayMirror takes the whole image and flips it vertically. Any other
                // option copies the whole image unflipped.
                int top = reflectionOption == ReflectionOptions.TwoDisplaysDifContent ? image.Height / 2 : 0;
                Bitmap second = image.Clone(new Rectangle(0, top, image.Width, image.Height - top), image.PixelFormat);
                if (reflectionOption == ReflectionOptions.SecondDisplayMirror)
                {
                    second.RotateFlip(RotateFlipType.Rotate180FlipX);
                }
                using (Bitmap secondBmp = ResizeImage(second, 3840, 1080))
                {
                    // Overwrites ReflectionSecond.jpg, which the caller sets as the SPAN wallpaper
                    // right after.
                    secondBmp.Save(localPath + "\\ReflectionSecond.jpg", ImageFormat.Jpeg);
                }
                second.Dispose();
            }
        }
    }
}
