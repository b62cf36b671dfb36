/*
 * Produces System.Drawing icons and bitmaps, either from Windows shell calls (an icon taken from
 * shell32 or the icon the shell shows for a path) or by drawing one image onto another. The Icon
 * objects are built by Icon.FromHandle over unmanaged handles. ImageToIcon scales a picture onto a
 * square canvas before turning it into an icon.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Daldevel.Utils
{
	public static class ImageUtils
	{
		static public Icon DesktopIcon
		{
			get
			{
				IntPtr[] resIds = new IntPtr[1];
				const string library = "shell32.dll";
				const int iconIndex = 34;
				// Only the small icon is extracted: no large-icon array is passed.
				WinAPI.ExtractIconEx(System.Environment.SystemDirectory + @"\" + library, iconIndex, null, resIds, 1);

				return Icon.FromHandle(resIds[0]);
			}
		}

		/// <summary>
		/// SHGFI_ICON is always requested, the open variant is added when selected is true, and
		/// small chooses between the small and large size; SHGetFileInfo fills info.hIcon with the
		/// handle.
		/// </summary>
		public static Icon GetIcon(string path, bool selected, bool small)
		{
			WinAPI.SHFILEINFO info = new WinAPI.SHFILEINFO();
			int structSize = System.Runtime.InteropServices.Marshal.SizeOf(info);
			WinAPI.SHGFI flags = WinAPI.SHGFI.SHGFI_ICON;

			if (selected)
			{
				flags |= WinAPI.SHGFI.SHGFI_OPENICON;
			}

			if (small)
			{
				flags |= WinAPI.SHGFI.SHGFI_SMALLICON;
			}
			else
			{
				flags |= WinAPI.SHGFI.SHGFI_LARGEICON;
			}

			WinAPI.SHGetFileInfo(path, 0, out info, (uint)structSize, flags);

			return Icon.FromHandle(info.hIcon);
		}

		public static Bitmap IconToBitmap(Icon icon)
		{
			if (icon == null)
			{
				return null;
			}

			Bitmap bitmap = new Bitmap(icon.Size.Width, icon.Size.Height);
			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				graphics.DrawIcon(icon, 0, 0);
			}

			return bitmap;
		}

		public static Icon ImageToIcon(Image img, int size, bool keepAspectRatio)
		{
			Bitmap squareImage = new Bitmap(size, size);
			Graphics g = Graphics.FromImage(squareImage);
			int x, y, w, h;

			// A 200x100 image at size 32 gives ratio 2, so w=32, h=16, x=0 and y=8, which centres
			// it vertically; a 100x200 image gives w=16 and x=8. Without keepAspectRatio the image
			// is stretched to fill the whole square.
			if (!keepAspectRatio || img.Height == img.Width)
			{
				// use the whole image
				x = y = 0;
				w = h = size;
			}
			else
			{
				float ratio = (float)img.Width / (float)img.Height;

				if (ratio > 1)
				{
					// landscape
					w = size;
					h = (int)((float)size / ratio);
					x = 0;
					y = (size - h) / 2;
				}
				else
				{
					// portrait
					h = size;
					w = (int)((float)size * ratio);
					y = 0;
					x = (size - w) / 2;
				}
			}

			g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
			g.DrawImage(img, x, y, w, h);
			g.Flush();
			g.Dispose();

			// GetHicon creates an unmanaged handle of its own, which Icon.FromHandle does not free.
			IntPtr iconHandle = squareImage.GetHicon();
			squareImage.Dispose();
			return Icon.FromHandle(iconHandle);
		}
	}
}
