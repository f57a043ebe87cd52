/*
 * Post-processes captured image files, either in place or into new files. It crops fixed margins
 * and uniform-color borders, splits a page image into left and right halves, and converts images
 * to grayscale or bilevel color. The trim path loads a Bitmap and may clone a fixed inner
 * rectangle. It may then clone the rectangle GetCropRect finds by scanning raw 32-bit pixels for
 * rows and columns that differ from the top-left pixel. It rewrites the file as PNG only when the
 * size changed. Color conversion goes through Magick.NET rather than System.Drawing.
 */
using System;
using System.Drawing;
using ImageMagick;

namespace reader_capture
{
	class ImageUtil
	{
		/// <summary>
		/// Clones the inner rectangle left after removing the margins; e.g. a 100x80 bitmap with
		/// top 5, left 10, bottom 5, right 10 yields Rectangle(10, 5, 80, 70). Margins are not
		/// checked here, so their sums must stay below the width and height for the rectangle to
		/// fit inside the bitmap.
		/// </summary>
		private static Bitmap TrimBitmap(Bitmap bitmap, int trimWidthTop, int trimWidthLeft, int trimWidthBottom, int trimWidthRight) {
			// トリミング範囲取得
			Rectangle trimmingArea = new Rectangle(
				trimWidthLeft,
				trimWidthTop,
				bitmap.Width - (trimWidthLeft + trimWidthRight),
				bitmap.Height - (trimWidthTop + trimWidthBottom));

			// トリミング
			return bitmap.Clone(trimmingArea, bitmap.PixelFormat);
		}

		// 上下左右をトリミング
		public static void TrimImageFile(
			String filePath, bool enablesFixedTrim, bool enablesAutoTrim,
			int trimWidthTop, int trimWidthLeft, int trimWidthBottom, int trimWidthRight) {

			// With both modes off, the file is never opened or rewritten.
			if (!enablesFixedTrim && !enablesAutoTrim)
			{
				return;
			}

			// The variable is reassigned to each trimmed clone and the replaced bitmap is disposed
			// right after cloning, so the finally block disposes whichever bitmap is current.
			Bitmap bitmap = Image.FromFile(filePath) as Bitmap;
			try
			{
				// トリミング前サイズ保存
				Size originalSize = new Size(bitmap.Width, bitmap.Height);

				// 指定サイズトリミング
				if (enablesFixedTrim)
				{
					// All-zero margins skip the clone, so an unchanged image is not rewritten.
					if (trimWidthTop != 0 || trimWidthLeft != 0 || trimWidthBottom != 0 || trimWidthRight != 0)
					{
						Bitmap trimmed = ImageUtil.TrimBitmap(bitmap, trimWidthTop, trimWidthLeft, trimWidthBottom, trimWidthRight);
						bitmap.Dispose();
						bitmap = trimmed;
					}
				}

				// 背景色トリミング
				if (enablesAutoTrim)
				{
					// 余白色取得
					Color bgColor = bitmap.GetPixel(0, 0);
					// GetCropRect throws unless the bitmap is 32bpp ARGB, so other formats end
					// this call with an exception before any save.
					Rectangle r = GetCropRect(bitmap, bgColor);

					// 余白削除
					Bitmap trimmed = bitmap.Clone(r, bitmap.PixelFormat);
					bitmap.Dispose();
					bitmap = trimmed;
				}

				// Comparing with the pre-trim size keeps the original bytes and format when
				// nothing was removed; otherwise the file is overwritten as PNG whatever its
				// extension.
				if (originalSize.Width != bitmap.Width || originalSize.Height != bitmap.Height)
				{
					bitmap.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);
				}
			}
			finally
			{
				bitmap.Dispose();
			}
		}


		// 左右に分割
		public static void SplitImageFileIntoLeftAndRight(String filePath, String leftFilePath, String rightFilePath) {
			// Both outputs are PNG; for odd widths the right half takes the extra column, e.g.
			// width 101 gives a left half of 50 columns and a right half of 51 starting at x = 50.
			using (Bitmap bitmap = Image.FromFile(filePath) as Bitmap)
			{
				// Halving a width of 1 would give a zero-width left rectangle, so the whole image
				// is written to both outputs instead.
				if (bitmap.Width == 1)
				{
					// 幅1px以下の時は分割しない
					bitmap.Save(leftFilePath, System.Drawing.Imaging.ImageFormat.Png);
					bitmap.Save(rightFilePath, System.Drawing.Imaging.ImageFormat.Png);
				}
				else {
					// 左側画像保存
					using (Bitmap leftPageBitmap = bitmap.Clone(
						new Rectangle(0, 0, bitmap.Width / 2, bitmap.Height), bitmap.PixelFormat))
					{
						leftPageBitmap.Save(leftFilePath, System.Drawing.Imaging.ImageFormat.Png);
					}

					// 右側画像保存
					using (Bitmap rightPageBitmap = bitmap.Clone(new Rectangle(
						bitmap.Width / 2, 0, bitmap.Width - bitmap.Width / 2, bitmap.Height), bitmap.PixelFormat))
					{
						rightPageBitmap.Save(rightFilePath, System.Drawing.Imaging.ImageFormat.Png);
					}
				}
			}
		}


		public static void ChangeImageFileColorType(String filePath, ColorType colorType)
		{
			// NONE returns before the file is opened; GRAYSCALE and MONOCHROME each load, convert
			// and overwrite the same path.
			if (colorType == ColorType.NONE)
			{
				return;
			}

			if (colorType == ColorType.GRAYSCALE)
			{
				using (MagickImage image = new MagickImage(filePath))
				{
					image.Grayscale(PixelIntensityMethod.Undefined);
					image.Write(filePath);
				}
			}
			else if (colorType == ColorType.MONOCHROME)
			{
				using (MagickImage image = new MagickImage(filePath))
				{
					// The fully qualified name selects the library's enum rather than the
					// ColorType parameter type; Bilevel makes the write produce a two-level image.
					image.ColorType = ImageMagick.ColorType.Bilevel;
					image.Write(filePath);
				}
			}
		}



		/// <summary>
		/// Returns the smallest rectangle holding every pixel that differs from trimColor. Four
		/// scans run over a byte copy of the locked bits: rows from the top, rows from the bottom,
		/// then columns from each side, each stopping at the first row or column with a differing
		/// pixel.
		/// </summary>
		private static Rectangle GetCropRect(Bitmap bitmap, Color trimColor)
		{
			if (bitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb)
				throw new Exception("未対応のPixelFormat");

			Rectangle r = new Rectangle(0, 0, bitmap.Width, bitmap.Height);

			var pf = System.Drawing.Imaging.PixelFormat.Format32bppArgb;
			int pixelSize = 4;

			//画像をロックする
			System.Drawing.Imaging.BitmapData bmpData =
				bitmap.LockBits(
					new Rectangle(0, 0, bitmap.Width, bitmap.Height),
					System.Drawing.Imaging.ImageLockMode.ReadOnly, pf);

			if (bmpData.Stride < 0)
			{
				//Strideが負の場合はここでは扱わない
				bitmap.UnlockBits(bmpData);
				throw new Exception();
			}

			//1行ごとに転送
			IntPtr pixelBase = bmpData.Scan0;
			// Rows may be padded beyond Width * 4 bytes, so whole strided rows are copied and
			// offsets below step by Stride per row and 4 bytes per pixel.
			byte[] imageBuffer = new byte[bmpData.Stride * bitmap.Height];
			System.Runtime.InteropServices.Marshal.Copy(pixelBase, imageBuffer, 0, imageBuffer.Length);

			// Format32bppArgb stores each pixel as B, G, R, A in memory, so the reference value is
			// built in that order; alpha is fixed at 0xFF, so only fully opaque pixels of that
			// color count as background.
			int trimColorValue = BitConverter.ToInt32(new byte[] { trimColor.B, trimColor.G, trimColor.R, 0xFF }, 0);

			// 上
			for (int y = 0; y < bmpData.Height; y++)
			{
				bool isTrim = true;
				for (int x = 0; x < bmpData.Width; x++)
				{
					int offset = (y * bmpData.Stride) + x * pixelSize;
					if (BitConverter.ToInt32(imageBuffer, offset) != trimColorValue)
					{
						isTrim = false;
						// E.g. the first differing pixel in row 3 of a 100-high image gives Y = 3
						// and Height = 97.
						r = new Rectangle(r.X, y, r.Width, r.Height - y);
						break;
					}
				}

				if (isTrim == false)
				{
					break;
				}
			}

			// 下
			for (int y = bmpData.Height - 1; y >= 0; y--)
			{
				bool isTrim = true;
				for (int x = 0; x < bmpData.Width; x++)
				{
					int offset = (y * bmpData.Stride) + x * pixelSize;
					if (BitConverter.ToInt32(imageBuffer, offset) != trimColorValue)
					{
						isTrim = false;
						// Drops the rows below y; continuing the example, last differing row 89
						// removes 100 - 89 - 1 = 10 rows, giving Height 87 (rows 3 to 89).
						r = new Rectangle(r.X, r.Y, r.Width, r.Height - (bmpData.Height - y - 1));
						break;
					}
				}

				if (isTrim == false)
				{
					break;
				}
			}

			// 左
			for (int x = 0; x < bmpData.Width; x++)
			{
				bool isTrim = true;
				for (int y = 0; y < bmpData.Height; y++)
				{
					int offset = (y * bmpData.Stride) + x * pixelSize;
					if (BitConverter.ToInt32(imageBuffer, offset) != trimColorValue)
					{
						isTrim = false;
						// Column scans check every row, including rows already cut, which holds no
						// differing pixels and so does not change the result.
						r = new Rectangle(x, r.Y, r.Width - x, r.Height);
						break;
					}
				}

				if (isTrim == false)
				{
					break;
				}
			}

			// 右
			for (int x = bmpData.Width - 1; x >= 0; x--)
			{
				bool isTrim = true;
				for (int y = 0; y < bmpData.Height; y++)
				{
					int offset = (y * bmpData.Stride) + x * pixelSize;
					if (BitConverter.ToInt32(imageBuffer, offset) != trimColorValue)
					{
						isTrim = false;
						r = new Rectangle(r.X, r.Y, r.Width - (bmpData.Width - x - 1), r.Height);
						break;
					}
				}

				if (isTrim == false)
				{
					break;
				}
			}


			//ロック解除
			bitmap.UnlockBits(bmpData);

			// 左右もしくは上下が0のとき、トリミングをなしにする
			if (r.Width * r.Height == 0)
			{
				// When every pixel matches, no scan changes r, so the full rectangle is returned;
				// a zero-area result also falls back to the full bitmap.
				r = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
			}

			return r;
		}
	}
}
