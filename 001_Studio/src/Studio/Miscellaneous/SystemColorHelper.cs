/*
 * Decides whether the Windows taskbar is dark through a fixed order of checks. A high-contrast
 * theme answers first. Otherwise the personalization registry values choose between the
 * light-theme flag and sampling one screen pixel. Registry reads go through ReadRegistry under
 * HKEY_CURRENT_USER, and pixel sampling chains GetTaskbarPosition, GetColorAt and the luma test in
 * IsDarkColor. All methods are static and keep no state, so each call rereads the registry and the
 * screen.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace Studio.Miscellaneous
{
    internal class SystemColorHelper
    {
        #region DLL imports
        /// <summary>
        /// Mirrors the native shell structure passed to SHAppBarMessage; sequential layout keeps
        /// the fields in declared order so the native side finds each one at the expected offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uCallbackMessage;
            public int uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        /// <summary>
        /// Edges are in screen pixels; only left and top are read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        private const int ABM_GETTASKBARPOS = 5;

        [DllImport("shell32.dll")]
        private static extern IntPtr SHAppBarMessage(int msg, ref APPBARDATA data);

        [DllImport("gdi32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int BitBlt(IntPtr hDC, int x, int y, int nWidth, int nHeight, IntPtr hSrcDC, int xSrc, int ySrc, int dwRop);
        #endregion

        #region Public methods
        public static bool GetTaskbarPosition(out Point location)
        {
            // Get the current taskbar position.
            // Returns true if a position is retrieved and false in the event that there is no actionbar found.

            APPBARDATA data = new APPBARDATA();
            // The shell checks cbSize against the structure size, so it must be set before the
            // call.
            data.cbSize = Marshal.SizeOf(data);
            // On success the call fills data.rc with the taskbar's bounds; a zero result means no
            // rectangle was returned, and location is then the origin point.
            IntPtr result = SHAppBarMessage(ABM_GETTASKBARPOS, ref data);

            if (result == IntPtr.Zero)
            {
                // No action bar found
                location = new Point();
                return false;
            }

            // Get and return the position of the upper left corner of the action bar.
            location = new Point(data.rc.left, data.rc.top);
            return true;
        }

        /// <summary>
        /// Copies the single screen pixel at location, in screen coordinates, into a 1x1 ARGB
        /// bitmap with BitBlt, then reads that pixel back.
        /// </summary>
        public static Color GetColorAt(Point location)
        {
            // Initialize new 1x1 bitmap image and get location
            using (Bitmap screenPixel = new Bitmap(1, 1, PixelFormat.Format32bppArgb))
            using (Graphics gdest = Graphics.FromImage(screenPixel))
            using (Graphics gsrc = Graphics.FromHwnd(IntPtr.Zero))
            {
                // Graphics.FromHwnd(IntPtr.Zero) gives the whole-screen surface, so its device
                // context is the BitBlt source and the bitmap's is the target.
                IntPtr hSrcDC = gsrc.GetHdc();
                IntPtr hDC = gdest.GetHdc();
                int retval = BitBlt(hDC, 0, 0, 1, 1, hSrcDC, location.X, location.Y, (int)CopyPixelOperation.SourceCopy);
                // Both handles from GetHdc are handed back before GetPixel, because GDI+ cannot
                // use a Graphics while its device context is checked out.
                gdest.ReleaseHdc();
                gsrc.ReleaseHdc();
                return screenPixel.GetPixel(0, 0);
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Splits keyPath at the last backslash into a subkey under HKEY_CURRENT_USER and a value
        /// name; for example, A\B\C opens subkey A\B and reads value C. It returns true with the
        /// value's ToString text. It returns false, with result null, when the path is empty, the
        /// subkey is missing or the value is absent. DWORD values come back as decimal text.
        /// </summary>
        private static bool ReadRegistry(string keyPath, out string result)
        {
            result = null;
            if (keyPath.Length == 0)
                return false;

            string registryPath = keyPath.Substring(0, keyPath.LastIndexOf('\\'));
            string valueKeyName = keyPath.Substring(keyPath.LastIndexOf('\\') + 1);
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(registryPath))
            {

                if (key != null)
                {
                    object val = key.GetValue(valueKeyName);
                    if (val != null)
                    {
                        result = val.ToString();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Weighted brightness runs from 0 to 255: white (255,255,255) gives 255 and is light,
        /// while pure red (255,0,0) gives 76.2 and counts as dark. Alpha is ignored.
        /// </summary>
        private static bool IsDarkColor(Color color)
        {
            // W3C standard
            double luma = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
            return luma < 128;
        }

        /// <summary>
        /// Returns true only when the current theme path lies in the Ease of Access themes folder.
        /// Then isDarkContrastMode is false for hcwhite.theme and true for any other theme there.
        /// Both matches are case-sensitive substring tests.
        /// </summary>
        private static bool IsWindowsInHighContrastTheme(out bool isDarkContrastMode)
        {
            isDarkContrastMode = false;
            string strResult;
            //read registry for current theme path
            if (ReadRegistry(@"Software\Microsoft\Windows\CurrentVersion\Themes\CurrentTheme", out strResult))
            {
                // determine if it is an Ease of Access theme
                if (strResult.Contains(@"C:\WINDOWS\resources\Ease of Access Themes"))
                {
                    // determined by any of the 4 known Ease of Access themes
                    if (strResult.Contains("hcwhite.theme"))
                        isDarkContrastMode = false;
                    else
                        isDarkContrastMode = true;
                }
                else
                {
                    // no more processing needed
                    return false;
                }
            }
            else
            {
                // no more processing needed
                return false;
            }

            return true;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// A high-contrast theme decides alone. Otherwise ColorPrevalence, when present, chooses
        /// sampling (value 1) or the light-theme flag (any other value). When ColorPrevalence is
        /// absent, sampling is used only if SystemUsesLightTheme is missing too. Example:
        /// SystemUsesLightTheme 1 with ColorPrevalence 0 returns false; both missing samples the
        /// taskbar pixel.
        /// </summary>
        public static bool IsSystemTaskbarInDarkColor()
        {
            bool isDarkContrastMode = false;
            if (IsWindowsInHighContrastTheme(out isDarkContrastMode))
                return isDarkContrastMode;

            bool useAutoColor = false;
            int iSystemUsesLightTheme = 0;
            string strResult;
            // check if personalization has automatic color skip from registry HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize\SystemUsesLightTheme == 0
            if (ReadRegistry(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize\SystemUsesLightTheme", out strResult))
                      
            {
                // A value that fails to parse leaves 0, which later reads as dark.
                Int32.TryParse(strResult, out iSystemUsesLightTheme);
            }
            else
            {
                useAutoColor = true;
            }

            // check automatic color skip from: HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize\ColorPrevalence else use SystemUsesLightTheme
            if (ReadRegistry(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize\ColorPrevalence", out strResult))
            {
                int iAutoColorSkip = 0;
                Int32.TryParse(strResult, out iAutoColorSkip);
                // Overrides the choice made above, so ColorPrevalence wins over a missing
                // SystemUsesLightTheme.
                useAutoColor = iAutoColorSkip == 1;
            }

            // Stays true when sampling is chosen but no taskbar position is found.
            bool isDarkColor = true;
            if (useAutoColor)
            {
                // get color evaluation from color located at upper left corner of action bar
                Point topLeftCorner;
                if (GetTaskbarPosition(out topLeftCorner))
                {
                    System.Drawing.Color topLeftColor = GetColorAt(topLeftCorner);
                    isDarkColor = IsDarkColor(topLeftColor);
                }
            }
            else
            {
                // dark color if not light theme
                isDarkColor = iSystemUsesLightTheme == 0;
            }

            return isDarkColor;
        }
        #endregion
    }
}
