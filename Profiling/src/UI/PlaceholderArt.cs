using System;
using System.Drawing;

namespace Brareza.Profiling.UI
{
	/// <summary>
	/// Blank images and icons that stand in for the forms' missing art (no resource files ship).
	/// </summary>
	internal static class PlaceholderArt
	{
		/// <summary>
		/// A fully transparent image of the given size.
		/// </summary>
		public static Image CreateImage(int width, int height)
		{
			return new Bitmap(width, height);
		}

		/// <summary>
		/// Transparent images for an image list, one per index the designer names.
		/// </summary>
		public static Image[] CreateImages(int count, Size size)
		{
			Image[] images = new Image[count];
			for (int i = 0; i < count; i++)
				images[i] = CreateImage(size.Width, size.Height);
			return images;
		}

		/// <summary>
		/// A transparent 16x16 window icon.
		/// </summary>
		public static Icon CreateIcon()
		{
			using (Bitmap bitmap = new Bitmap(16, 16))
			{
				return Icon.FromHandle(bitmap.GetHicon());
			}
		}
	}
}
