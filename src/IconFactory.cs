/*
 * Builds the tray icons: a 32-pixel base icon from icon.ico beside the executable, or the system
 * application icon, plus variants with a colored status dot in the bottom-right corner.
 * MakeStatusIcon draws onto a bitmap, turns it into a native icon handle, returns a managed clone
 * and then destroys the handle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;

namespace DrameZo
{
    internal static class IconFactory
    {
        [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public static Icon LoadBaseIcon()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string icoPath = Path.Combine(baseDir, "icon.ico");
                if (File.Exists(icoPath))
                {
                    // A missing or unreadable file falls through to the system icon, and null is
                    // the last resort that callers must handle.
                    return new Icon(icoPath, 32, 32);
                }
            }
            catch { }

            try
            {
                return SystemIcons.Application;
            }
            catch
            {
                return null;
            }
        }

        public static Icon MakeStatusIcon(Icon baseIcon, System.Drawing.Color dot)
        {
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.Transparent);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // With a null base icon only the dot is drawn on a transparent background; a
                    // DrawIcon failure is ignored the same way.
                    if (baseIcon != null)
                    {
                        try
                        {
                            g.DrawIcon(baseIcon, new Rectangle(0, 0, 32, 32));
                        }
                        catch { }
                    }
                    // The 13-pixel dot starts at 32-13-1 = 18 on both axes and covers pixels 18 to
                    // 30, leaving one pixel of margin; the white ring behind it spans 16 to 32 and
                    // is clipped at the bitmap edge.
                    int size = 13;
                    int x = 32 - size - 1;
                    int y = 32 - size - 1;
                    using (SolidBrush white = new SolidBrush(System.Drawing.Color.White))
                    {
                        g.FillEllipse(white, x - 2, y - 2, size + 4, size + 4);
                    }
                    using (SolidBrush brush = new SolidBrush(dot))
                    {
                        g.FillEllipse(brush, x, y, size, size);
                    }
                }

                // Icon.FromHandle does not take ownership of the handle from GetHicon, so a clone
                // is returned and the handle is destroyed in finally.
                IntPtr hIcon = bmp.GetHicon();
                try
                {
                    using (Icon created = Icon.FromHandle(hIcon))
                    {
                        return (Icon)created.Clone();
                    }
                }
                finally
                {
                    DestroyIcon(hIcon);
                }
            }
        }
    }
}
