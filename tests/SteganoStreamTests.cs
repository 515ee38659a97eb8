using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using LibSteganografia;
using Xunit;

public class SteganoStreamTests
{
	/// <summary>
	/// Crea in una cartella temporanea un'immagine opaca nel formato indicato.
	/// </summary>
	static string Immagine(int size, PixelFormat pixels, ImageFormat format)
	{
		// A unique name in the temp folder keeps tests from sharing files.
		string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + format);
		using (Bitmap bmp = new Bitmap(size, size, pixels))
		{
			// Graphics.FromImage does not accept indexed pixel formats, so the 8-bit image is left
			// uncleared.
			if (pixels != PixelFormat.Format8bppIndexed)
				using (Graphics g = Graphics.FromImage(bmp))
					g.Clear(Color.SteelBlue);
			bmp.Save(path, format);
		}
		return path;
	}

	static void Scrivi(string path, byte[] content)
	{
		using (SteganoStream stream = new SteganoStream(path, SteganoStreamMode.Write))
			stream.Write(content, 0, content.Length);
	}

	[Theory]
	[InlineData(PixelFormat.Format24bppRgb, "Bmp")]
	[InlineData(PixelFormat.Format32bppArgb, "Png")]
	[InlineData(PixelFormat.Format32bppRgb, "Bmp")]
	public void NascondeERivelaIlContenuto(PixelFormat pixels, string format)
	{
		// Due immagini uguali con contenuti diversi: ciascuna restituisce il proprio.
		ImageFormat imageFormat = format == "Bmp" ? ImageFormat.Bmp : ImageFormat.Png;
		// Two identical images, so each read proves the content comes from its own file.
		string[] paths = { Immagine(15, pixels, imageFormat), Immagine(15, pixels, imageFormat) };
		byte[][] contents = { new byte[60], new byte[60] };
		// A fixed seed keeps the content reproducible.
		Random random = new Random(7);
		for (int n = 0; n < 2; n++)
		{
			random.NextBytes(contents[n]);
			Scrivi(paths[n], contents[n]);
		}

		for (int n = 0; n < 2; n++)
		{
			using (Image image = Image.FromFile(paths[n]))
				Assert.Equal(imageFormat.Guid, image.RawFormat.Guid);
			using (SteganoStream stream = new SteganoStream(paths[n], SteganoStreamMode.Read))
			{
				// The buffer is larger than the content to show that Read stops at the stored
				// length.
				byte[] read = new byte[100];
				Assert.Equal(60, stream.Read(read, 0, read.Length));
				Assert.Equal(contents[n], new ArraySegment<byte>(read, 0, 60));
			}
		}
	}

	[Fact]
	public void ContenutoAssenteOTroppoGrande()
	{
		string path = Immagine(15, PixelFormat.Format32bppArgb, ImageFormat.Png);
		// A fresh image with no hidden content already fails on opening.
		IOException e = Assert.Throws<IOException>(() => new SteganoStream(path, SteganoStreamMode.Read));
		Assert.Equal("Rappresentazione interna del contenuto non valida.", e.Message);

		// 15x15 pixel a 32 bit contengono 225 * 3 / 8 - 9 = 75 byte.
		e = Assert.Throws<IOException>(() => Scrivi(path, new byte[76]));
		// Opening and writing succeed; the capacity error comes from Dispose, when the content is
		// put into the image.
		Assert.Equal("Spazio insufficiente all'interno dell'immagine", e.Message);
	}

	[Fact]
	public void ImmagineNonSupportata()
	{
		string path = Immagine(16, PixelFormat.Format8bppIndexed, ImageFormat.Bmp);
		// Unsupported depths are rejected on opening, before any content is given.
		ArgumentException e = Assert.Throws<ArgumentException>(() => new SteganoStream(path, SteganoStreamMode.Write));
		Assert.Equal("La profondità di colore di 8 bit non è supportata", e.Message);

		path = Immagine(4, PixelFormat.Format24bppRgb, ImageFormat.Bmp);
		e = Assert.Throws<ArgumentException>(() => new SteganoStream(path, SteganoStreamMode.Write));
		Assert.Equal("Spazio insufficiente all'interno del file", e.Message);
	}
}
