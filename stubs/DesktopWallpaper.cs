// Stand-in for the Windows desktop wallpaper object (the shell's IDesktopWallpaper): two monitors,
// each monitor's wallpaper path and the position kept in memory; only the members WallpaperHelper calls.
using System.Collections.Generic;

namespace MIRIVO.Bg.CommonHelper.Wallpaper
{
    public enum DesktopWallpaperPosition
    {
        Center,
        Tile,
        Stretch,
        Fit,
        Fill,
        Span
    }

    public class DesktopWallpaper
    {
        private static readonly string[] _monitorIds = { "\\\\?\\DISPLAY#1", "\\\\?\\DISPLAY#2" };
        /// <summary>
        /// Wallpapers and the position are kept only in static memory shared by every instance,
        /// whereas the Windows object changes the actual desktop.
        /// </summary>
        private static readonly Dictionary<string, string> _wallpapers = new Dictionary<string, string>();
        private static DesktopWallpaperPosition _position;

        public string GetMonitorDevicePathAt(uint monitorIndex)
        {
            return _monitorIds[monitorIndex];
        }

        public void SetPosition(DesktopWallpaperPosition position)
        {
            _position = position;
        }

        public void SetWallpaper(string monitorId, string wallpaper)
        {
            _wallpapers[monitorId] = wallpaper;
        }

        public string GetWallpaper(string monitorId)
        {
            return _wallpapers.TryGetValue(monitorId, out string wallpaper) ? wallpaper : string.Empty;
        }
    }
}
