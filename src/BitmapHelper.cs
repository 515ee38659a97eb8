using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace LibSteganografia
{
	/// <summary>
	/// http://www.codeproject.com/Articles/23814/Simple-Steganography-in-C
	/// Classe che fornisce l'accesso in RW alle informazioni contenute in BitMap.
	/// </summary>
	internal class BitmapHelper : IDisposable
	{
		/// <summary>
		/// Dimendione del campo count del dato nell'immagine.
		/// </summary>
		private const int CountSize = 4;

		/// <summary>
		/// Dimendione del campo hash del dato nell'immagine.
		/// </summary>
		private const int HashSize = 5;

		/// <summary>
		/// Lunghezza massima del dato che può essere contenuto nell'immagine.
		/// </summary>
		public int MaxContentLength { get; private set; }

		/// <summary>
		/// Percorso del file immagine.
		/// </summary>
		private string _path = null;

		/// <summary>
		/// Immagine aperta.
		/// </summary>
		private Bitmap _bmp = null;

		/// <summary>
		/// Puntatore al buffer RGB in memoria nativa.
		/// </summary>
		private IntPtr _Iptr = IntPtr.Zero;

		/// <summary>
		/// Buffer RGB in memoria nativa.
		/// </summary>
		private BitmapData _data = null;

		/// <summary>
		/// Buffer RGB in memoria .NET.
		/// </summary>
		private byte[] _pixels = null;

		/// <summary>
		/// Profondità di colore in BIT dei canali RGB.
		/// </summary>
		private int _depth;

		/// <summary>
		/// Flag di avvenuta scrittura during la fase di dispose().
		/// </summary>
		private bool _dirty = false;

		/// <summary>
		/// Apertura di un'immagine
		/// </summary>
		/// <param name="path">Percorso del file immagine in formato BMP o PNG</param>
		/// <param name="access">Modalità di accesso alla risorsa</param>
		public BitmapHelper(string path, FileAccess access)
		{
			// Salva il percorso del file immagine.
			_path = path;

			// Apertura dell'immagine da una copia in memoria, che resta aperta per tutta la vita del bitmap.
			_bmp = new Bitmap(new MemoryStream(File.ReadAllBytes(path)));

			// Determinazione del formato dell'immagine.
			_depth = Image.GetPixelFormatSize(_bmp.PixelFormat);
			if (_depth != 24 && _depth != 32)
				throw new ArgumentException(String.Format("La profondità di colore di {0} bit non è supportata", _depth));

			// Calcolo della lunghezza massima dei contenuti.
			int depthBytes = _depth / 8;
			int bufferLength = _bmp.Width * _bmp.Height * depthBytes;
			// Each pixel hides one bit in each of its three colour bytes, so a 100x100 image holds
			// 30000 bits, 3750 bytes, minus the 9 header bytes: 3741.
			MaxContentLength = _bmp.Width * _bmp.Height * 3 / 8 - (CountSize + HashSize);
			if (MaxContentLength < 0)
				throw new ArgumentException("Spazio insufficiente all'interno del file");

			// Lock del buffer immagine.
			Rectangle rectangle = new Rectangle(0, 0, _bmp.Width, _bmp.Height);
			// Locking in the bitmap's own format keeps the buffer layout at _depth/8 bytes per
			// pixel.
			_data = _bmp.LockBits(rectangle, ImageLockMode.ReadWrite, _bmp.PixelFormat);

			// Copia in memoria managed.
			_pixels = new byte[bufferLength];
			_Iptr = _data.Scan0;
			// Stride can exceed the pixel bytes of a row, as with 24 bit and width 5 (15 bytes,
			// stride 16), so rows are copied one by one to leave out the padding.
			int row = _bmp.Width * depthBytes;
			for (int y = 0; y < _bmp.Height; y++)
				Marshal.Copy(_Iptr + y * _data.Stride, _pixels, y * row, row);
		}

		/// <summary>
		/// Inserisce nell'immagine i byte del buffer passato come argomento.
		/// Al buffer vengono anteposti count ed hash.
		/// </summary>
		/// <param name="buffer">Buffer contenente dati da nascondere.</param>
		public void putContent(byte[] buffer)
		{
			// Controllo della dimensione.
			if (buffer.Length > MaxContentLength)
				throw new IOException("Spazio insufficiente all'interno dell'immagine");

			// Calcolo del tag.
			MD5 md5 = MD5.Create();
			// The count is stored in machine byte order and read back with BitConverter.ToInt32 in
			// the same order.
			byte[] count = BitConverter.GetBytes(buffer.Length);
			byte[] hash = md5.ComputeHash(count);

			// Buffer da inserire nell'immagine.
			byte[] sealedBuffer = new byte[CountSize + HashSize + buffer.Length];

			// Riempimento sealedBuffer.
			Array.Copy(count, 0, sealedBuffer, 0, CountSize);
			// Only the first 5 of the 16 MD5 bytes are kept, as a check on the count field.
			Array.Copy(hash, 0, sealedBuffer, CountSize, HashSize);
			Array.Copy(buffer, 0, sealedBuffer, CountSize + HashSize, buffer.Length);

			rawPutContent(sealedBuffer);
		}

		/// <summary>
		/// Inserisce nell'immagine i byte del buffer passato come argomento.
		/// </summary>
		/// <param name="rawBuffer">Buffer contenente dati da nascondere.</param>
		/// <param name="skipBytes">Numero di byte raw da saltare prima di iniziare la scrittura.</param>
		private void rawPutContent(byte[] rawBuffer, int skipBytes=0)
		{
			int bytes = _depth / 8;
			int start_bit = skipBytes * 8;
			int i = start_bit / 3 * bytes;
			start_bit = start_bit / 3;
			i += start_bit;

			for (int n = 0; n < rawBuffer.Length; n++)
			{
				byte b = rawBuffer[n];
				for (int m = 0; m < 8; m++)
				{
					// At 32 bit the fourth byte of each pixel is never used, so capacity matches
					// the 24 bit case.
					if (_depth == 32 && i % 4 == 3)
						i++;
					// Only the lowest bit of a colour byte changes, so each byte moves by at most
					// 1; bits go in lowest first.
					int px = (_pixels[i] & 254) | (b & 1);
					_pixels[i++] = (byte)px;
					b >>= 1;
				}
			}
			_dirty = true;
		}

		/// <summary>
		/// Estrae dall'immagine il contenuto precedentemente inserito.
		/// Il formato del buffer è: [counter(4b), hash(5b), content(count)].
		/// </summary>
		/// <returns>Stream di dati estratto dall'immagine.</returns>
		public byte[] getContent()
		{
			// Estrazione di tag e counter.
			byte[] counter = rawGetContent(0,       CountSize);
			byte[] hash    = rawGetContent(CountSize, HashSize);

			// Calcolo del tag.
			MD5 md5 = MD5.Create();
			byte[] computed_hash = md5.ComputeHash(counter);

			// Verifica del tag.
			for (int n = 0; n < HashSize; n++)
				if (hash[n] != computed_hash[n])
					throw new IOException("Rappresentazione interna del contenuto non valida.");

			int content_length = BitConverter.ToInt32(counter, 0);
			// The hash check passes by chance about once in 2^40, so the length is still bounded
			// before it sizes the buffer.
			if (content_length < 0 || content_length > MaxContentLength)
				throw new IOException("Rappresentazione interna del contenuto non valida.");
			return rawGetContent(CountSize + HashSize, content_length);
		}

		/// <summary>
		/// Estrae dall'immagine il contenuto precedentemente inserito.
		/// </summary>
		/// <param name="skipBytes">Numero di byte raw da saltare prima di iniziare la lettura.</param>
		/// <param name="count">Numero di byte da estrarre nel buffer.</param>
		/// <returns>Buffer di dati estratto dall'immagine.</returns>
		private byte[] rawGetContent(int skipBytes, int count)
		{
			int bytes = _depth / 8;
			int startBit = skipBytes * 8;
			// Skipping the 9 header bytes gives 72 bits, that is pixel 24, channel 0: index 72 at
			// 24 bit, 96 at 32 bit.
			int i = startBit / 3 * bytes;
			startBit %= 3;
			i += startBit;

			byte[] buffer = new byte[count];
			for (int n=0; n < count; n++)
			{
				byte b = 0;
				for (int m = 0; m < 8; m++)
				{
					// Shifting before each OR leaves the first bit read in bit 0, matching the
					// write order.
					b >>= 1;
					if (_depth == 32 && i % 4 == 3)
						i++;                                      
					if ((_pixels[i++] & 1) != 0)
						b |= 128;
				}
				buffer[n] = b;
			}
			return buffer;
		}

		/// <summary>
		/// Rilascio delle risorse e salvataggio delle modifiche dell'immagine.
		/// </summary>
		public void Dispose()
		{
			if (_dirty)
			{
				int row = _bmp.Width * _depth / 8;
				for (int y = 0; y < _bmp.Height; y++)
					Marshal.Copy(_pixels, y * row, _Iptr + y * _data.Stride, row);
				// The bitmap is unlocked before Save, and the file can be overwritten because it
				// was read into memory when opened.
				_bmp.UnlockBits(_data);
				_bmp.Save(_path);
				_dirty = false;
			}
		}
	}
}
