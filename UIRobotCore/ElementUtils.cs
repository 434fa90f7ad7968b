/*
 * Helpers for a UI automation layer that turn an element's bounding rectangle into a click point,
 * raise a window's root ancestor in the z-order, send a message-based left click, find the Nth
 * text match in a string, and save a screen region to an image file. Every method is static and
 * they share no state. TextMatchPosition takes its occurrence counter by reference, so a variable
 * reused across calls keeps counting.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Drawing;
using EltaRen;
using static EltaRen.Common;
using Point = System.Windows.Point;

namespace UIRobotCore 
{
    internal class ElementUtils
    {
        #region TextMatchIndex
        /// <summary>
        /// The corner named by sCursorPosition is used, and any other value means the center.
        /// Coordinates are truncated to int before the offsets are added. For example, a rect with
        /// X=10, Y=20, W=101, H=50 and zero offsets gives the center (10+50, 20+25) = (60, 45).
        /// </summary>
        public static Point  CalcPointOffset(Rect baseRect, OptionalArgs optArgs) 
        {
            int nClickX = 0, nClickY = 0;
            //Handle mouse point offset
            switch (optArgs.sCursorPosition)
            {
                case MouseCursorPosition.TopLeft:
                    nClickX = (int)baseRect.TopLeft.X + optArgs.iCursorOffsetX;
                    nClickY = (int)baseRect.TopLeft.Y + optArgs.iCursorOffsetY;
                    break;
                case MouseCursorPosition.TopRight:
                    nClickX = (int)baseRect.TopRight.X + optArgs.iCursorOffsetX;
                    nClickY = (int)baseRect.TopRight.Y + optArgs.iCursorOffsetY;
                    break;
                case MouseCursorPosition.BottomLeft:
                    nClickX = (int)baseRect.BottomLeft.X + optArgs.iCursorOffsetX;
                    nClickY = (int)baseRect.BottomLeft.Y + optArgs.iCursorOffsetY;
                    break;
                case MouseCursorPosition.BottomRight:
                    nClickX = (int)baseRect.BottomRight.X + optArgs.iCursorOffsetX;
                    nClickY = (int)baseRect.BottomRight.Y + optArgs.iCursorOffsetY;
                    break;
                default: //center
                    nClickX = (int)baseRect.X + (int)baseRect.Width / 2 + optArgs.iCursorOffsetX;
                    nClickY = (int)baseRect.Y + (int)baseRect.Height / 2 + optArgs.iCursorOffsetY;
                    break;
            }
            return new Point(nClickX, nClickY);
        }
        /// <summary>
        /// Nothing happens when hWnd or its root is already in the foreground. Otherwise the root
        /// window is made topmost and then not-topmost, which lifts it above other windows without
        /// moving or resizing it. SetForegroundWindow is not called.
        /// </summary>
        public static void SetForeground(IntPtr hWnd)
        {
            IntPtr hwndOwner = User32.GetAncestor(hWnd, (uint)GetAncestorFlags.GetRoot);
            IntPtr hwndForeGround = User32.GetForegroundWindow();
            if ((hwndForeGround != hWnd) && (hwndForeGround != hwndOwner))
            {

                IntPtr HWND_TOPMOST = new IntPtr(-1);
                IntPtr HWND_NOTOPMOST = new IntPtr(-2);
                long lStyl = (long)User32.GetWindowLongPtr(hwndOwner, (int)GetWindowLongFlags.GWLP_EXSTYLE);
                User32.SetWindowPos(hwndOwner, HWND_TOPMOST, 0, 0, 0, 0, (uint)(SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOMOVE));
                User32.SetWindowPos(hwndOwner, HWND_NOTOPMOST, 0, 0, 0, 0, (uint)(SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOMOVE));
            }
        }
        /// <summary>
        /// The JSON option selects the message mode of MouseSimulateOrMessage for this single left
        /// click at pt.
        /// </summary>
        public static void ClickBeforeInput(IntPtr hWnd, Point pt)
        {
            string strOption = "{\"sSimulate\":\"message\"}";
            OptionalArgs optArgs = new OptionalArgs(strOption);
            UIRobot.MouseSimulateOrMessage(
                    hWnd, (int)pt.X, (int)pt.Y,
                    MouseButtonType.left,
                    MouseActionType.click,
                    optArgs
                );
        }

        /// <summary>
        /// With instr, sText is found by IndexOf. With any other rule, sText is a case-insensitive
        /// regex pattern, and an invalid pattern makes the Regex constructor throw. Each match
        /// increments iOccCur, and the search stops once iOccCur equals iOccDest. If that count is
        /// never reached, the last match found is returned, or start -1 and length 0 when there is
        /// none. For example, "abcabc" and "bc" with iOccCur 0 and iOccDest 2 gives start 4, length
        /// 2.
        /// </summary>
        public static Range TextMatchPosition(string txt, string sText, TextMatchRule iRule, ref int iOccCur, int iOccDest)
        {
            int nStartPos = -1;
            int nLength = 0;
            //
            if (iRule == TextMatchRule.instr)
            {
                int iFrom = 0;
                // An empty sText matches at every index up to txt.Length, one step apart, as the
                // pattern match does.
                while ((nStartPos = iFrom <= txt.Length ? txt.IndexOf(sText, iFrom) : -1) >= 0)
                {
                    nLength = sText.Length;
                    iOccCur += 1;
                    if (iOccCur == iOccDest) break;
                    // The search resumes after the whole match, so matches never overlap. "aaaa"
                    // searched for "aa" counts 2 occurrences, not 3.
                    iFrom = nStartPos + Math.Max(sText.Length, 1);
                }
            }
            else
            {
                Regex r = new Regex(sText, RegexOptions.IgnoreCase);
                for (Match m = r.Match(txt); m.Success; m = m.NextMatch())
                {
                    nStartPos = m.Index;
                    nLength = m.Length;
                    //Occurrence
                    iOccCur += 1;
                    if (iOccCur == iOccDest) break;
                }
            }
            //
            return new Range(nStartPos, nLength);
        }
        /// <summary>
        /// A missing folder is created first. A path without a file name falls back to "0.png". A
        /// bare file name has an empty folder, so it is saved relative to the current directory.
        /// </summary>
        public static void ShotRegion(string sFile, Rect boundingRect)
        {
            //Folder
            String sFolder = Path.GetDirectoryName(sFile);
            if ((sFolder != null) && (sFolder.Length > 0) && (!Directory.Exists(sFolder)))
            {
                Directory.CreateDirectory(sFolder);
            }
            //
            String sName = Path.GetFileName(sFile);
            if ((sName == null) || (sName.Length == 0))
            {
                sName = "0.png";
            }
            //
            using Bitmap bitmap = new Bitmap((int)boundingRect.Width, (int)boundingRect.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graph = System.Drawing.Graphics.FromImage(bitmap))
            {
                graph.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                using System.Drawing.Graphics src = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
                IntPtr hSrc = src.GetHdc();
                IntPtr hDec = graph.GetHdc();
                bool res = Gdi32.BitBlt(hDec, 0, 0, (int)boundingRect.Width, (int)boundingRect.Height, hSrc, (int)boundingRect.Left, (int)boundingRect.Top, TernaryRasterOperations.SRCCOPY | TernaryRasterOperations.CAPTUREBLT);
                graph.ReleaseHdc();
                src.ReleaseHdc();
            }
            //
            bitmap.Save(Path.Combine(sFolder, sName), GuessImageFormat(sName));

        }
        /// <summary>
        /// The extension is compared in lower case, so "shot.JPG" gives Jpeg. Unlisted extensions
        /// such as ".tif", and names with no extension, fall back to PNG.
        /// </summary>
        static System.Drawing.Imaging.ImageFormat GuessImageFormat(string imageName)
        {
            string extension = Path.GetExtension(imageName).ToLower();
            switch (extension)
            {
                case ".bmp":
                    return System.Drawing.Imaging.ImageFormat.Bmp;
                case ".jpg":
                case ".jpeg":
                    return System.Drawing.Imaging.ImageFormat.Jpeg;
                case ".tiff":
                    return System.Drawing.Imaging.ImageFormat.Tiff;
                case ".gif":
                    return System.Drawing.Imaging.ImageFormat.Gif;
                default:
                    return System.Drawing.Imaging.ImageFormat.Png;
            }

        }
        #endregion

    }
}
