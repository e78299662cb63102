/*
 * Icons of running programs, taken from their executables once and kept by path until Clear.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PelsaNex.Client.Infrastructure
{
    public static class ProcIconCache
    {
        /// <summary>
        /// Paths compare case-insensitively, so "C:\Game.exe" and "c:\game.exe" share one entry.
        /// </summary>
        private static readonly Dictionary<string, ImageSource?> _icons = new(StringComparer.OrdinalIgnoreCase);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr ExtractAssociatedIcon(IntPtr hInst, string lpIconPath, out ushort lpiIcon);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>程序文件的图标；路径为空、文件不存在或取不到图标时为 null（同样缓存）。</summary>
        public static ImageSource? Get(string exePath)
        {
            // The existence check runs before the cache lookup. A cached path whose file has since
            // been removed returns null, and that null is not stored.
            if (string.IsNullOrEmpty(exePath) || !System.IO.File.Exists(exePath)) return null;
            // The lock is not held during extraction, so two threads asking for the same new path
            // may both extract. The later write at the end wins.
            lock (_icons)
            {
                if (_icons.TryGetValue(exePath, out var cached)) return cached;
            }

            ImageSource? icon = null;
            try
            {
                // The icon index out value is not used. A zero handle leaves icon null.
                IntPtr hIcon = ExtractAssociatedIcon(IntPtr.Zero, exePath, out _);
                if (hIcon != IntPtr.Zero)
                {
                    try
                    {
                        var source = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        // A frozen WPF bitmap is read-only and can be used from threads other than
                        // the one that built it.
                        source.Freeze();
                        icon = source;
                    }
                    finally { DestroyIcon(hIcon); }
                }
            }
            catch { }

            // Failures and zero handles are stored as null too, so the shell call is not repeated
            // for that path until Clear.
            lock (_icons) _icons[exePath] = icon;
            return icon;
        }

        public static void Clear()
        {
            // After this, the next Get for each path extracts the icon again.
            lock (_icons) _icons.Clear();
        }
    }
}
