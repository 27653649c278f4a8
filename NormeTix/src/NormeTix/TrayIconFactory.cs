/*
 * Renders tray icons from the app image, adding an amber or red badge for warning levels. The
 * drawing is rasterised to PNG and wrapped in a one-image in-memory .ico so System.Drawing can
 * load it.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ixveren.Licensing.Net48.Agent;
using Ixveren.Licensing.Ui;

namespace NormeTix
{
	internal static class AppIcon
	{
		/// <summary>
		/// Built once, at 64 px, and shared by the tray and every themed window.
		/// </summary>
		public static readonly ImageSource Current = IxverenLogo.Create(64);
	}

	// The tray icon: the app icon, marked amber for Warn and red for Danger.
	internal static class TrayIconFactory
	{
		public static System.Drawing.Icon Create(ImageSource icon, TrayLevel level, int size)
		{
			var visual = new DrawingVisual();
			using (var dc = visual.RenderOpen())
			{
				dc.DrawImage(icon, new Rect(0, 0, size, size));
				// At size 32 the badge centre is at 23.04, its radius 8.32 and its white outline 2
				// px wide.
				if (level != TrayLevel.Ok)
					dc.DrawEllipse(level == TrayLevel.Warn ? Brushes.Orange : Brushes.Red, new Pen(Brushes.White, size / 16.0),
						new Point(size * 0.72, size * 0.72), size * 0.26, size * 0.26);
			}
			// 96 DPI makes one drawing unit one pixel.
			var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
			bitmap.Render(visual);
			var encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(bitmap));
			var png = new MemoryStream();
			encoder.Save(png);

			// An .ico holding the one PNG image, so the Icon owns its handle.
			var ico = new MemoryStream();
			var writer = new BinaryWriter(ico);
			// ICO header fields: reserved, type, and an image count of one.
			writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
			writer.Write((byte)size); writer.Write((byte)size); writer.Write((short)0);
			// 22 is the number of bytes written before the PNG (6 header + 16 entry), so it is the
			// offset where the image data starts.
			writer.Write((short)1); writer.Write((short)32); writer.Write((int)png.Length); writer.Write(22);
			png.WriteTo(ico);
			// Rewound so the Icon reads from the start of the stream.
			ico.Position = 0;
			return new System.Drawing.Icon(ico, size, size);
		}
	}
}
