/*
 * A front end for element capture. Create builds the main window and swaps the system arrow cursor
 * for one embedded in the assembly. HightLight shows scaled highlight rectangles, creating the
 * window if needed, and ShowTimer shows a countdown window. Destroy restores the system cursors
 * and closes the main window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using EltaRen;

namespace WpfGui
{
	public class ELMGuiWindow
	{
		private const string CLASS_NAME = "ELMGuiWindow";
		
		private ELMMain _main;
		
		private CapTimer _timer;
		
		private const uint OCR_NORMAL = 32512U;
		
		private const uint SPIF_SENDWININICHANGE = 2U;
		
		private const uint SPI_SETCURSORS = 87U;

		[DllImport("user32.dll")]
		private static extern bool SetSystemCursor(IntPtr hcur, uint id);

		[DllImport("user32.dll")]
		private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

		[DllImport("user32.dll")]
		private static extern IntPtr LoadCursorFromFile(string fileName);

		public string Info { get; set; }

		public string Warn { get; set; }

		public void Create(string curName)
		{
			this._main = new ELMMain(this, true);
			this.SetCursor(curName);
			this.Info = "";
			this.Warn = "";
		}

		public void HightLight(Rect highlight, Rect selected)
		{
			if (this._main == null)
			{
				// Creates the window if HightLight is called before Create, passing false where
				// Create passes true.
				this._main = new ELMMain(this, false);
			}
			// Converts physical pixels to device-independent units. At 144 dpi the factor is
			// 96/144, so a 300-pixel width becomes 200.
			highlight.Scale(96.0 / EltaRen.Common.dpiX, 96.0 / EltaRen.Common.dpiY);
			selected.Scale(96.0 / EltaRen.Common.dpiX, 96.0 / EltaRen.Common.dpiY);
			this._main.HightLight(highlight, selected);
			this._main.Show();
		}

		public void Cancel()
		{
			ELMMain main = this._main;
			if (main ==  null)
			{
				return;
			}
			main.Cancel();
		}

		public void Destroy()
		{
			this.ResetCursor();
			ELMMain main = this._main;
			if (main != null)
			{
				main.Close();
			}
			this._main = null;
		}

		public void SwitchMode(string fwName)
		{
			ELMMain main = this._main;
			if (main == null)
			{
				return;
			}
			main.SwitchMode(fwName);
		}

		public void ShowTimer(int ms, Action callback)
		{
			// Each call creates a new timer window and replaces the reference to the previous one.
			this._timer = new CapTimer(ms, callback);
			this._timer.Show();
		}

		private void SetCursor(string curName)
		{
			try
			{
				using Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("WpfGui.res.{0}.cur", curName));
				// LoadCursorFromFile takes only a file path, so the embedded cursor is written to
				// a temporary file, loaded, and the file deleted.
				byte[] bytes = new byte[manifestResourceStream.Length];
				manifestResourceStream.Read(bytes, 0, (int)manifestResourceStream.Length);
				string tempFileName = Path.GetTempFileName();
				File.WriteAllBytes(tempFileName, bytes);
                IntPtr hcur = LoadCursorFromFile(tempFileName);
                File.Delete(tempFileName);
                // Replaces the system's normal arrow cursor, so it applies outside this process
                // until ResetCursor runs.
                ELMGuiWindow.SetSystemCursor(hcur, OCR_NORMAL);
			}
			catch (Exception ex)
			{
				// Any failure is logged and the default cursor stays as it was.
				Logger.Instance.E(CLASS_NAME, ex.ToString());
			}
		}

		private void ResetCursor()
		{
			// SPI_SETCURSORS reloads the system cursors, which undoes SetSystemCursor.
			// SPIF_SENDWININICHANGE broadcasts the change to other windows.
			ELMGuiWindow.SystemParametersInfo(SPI_SETCURSORS, 0U, IntPtr.Zero, SPIF_SENDWININICHANGE);
		}
	}
}
