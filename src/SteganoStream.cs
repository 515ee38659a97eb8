using System;
using System.IO;

namespace LibSteganografia
{
	/// <summary>
	/// Stream che legge o scrive il contenuto nascosto in un'immagine BMP o PNG.
	/// In scrittura il contenuto viene salvato nell'immagine alla chiusura dello stream.
	/// </summary>
	public class SteganoStream : Stream
	{
		/// <summary>
		/// Immagine aperta.
		/// </summary>
		private BitmapHelper _helper;

		/// <summary>
		/// Modalità di accesso allo stream.
		/// </summary>
		private SteganoStreamMode _mode;

		/// <summary>
		/// Contenuto in memoria.
		/// </summary>
		private MemoryStream _content;

		/// <summary>
		/// Apertura dello stream su un'immagine.
		/// </summary>
		/// <param name="path">Percorso del file immagine in formato BMP o PNG</param>
		/// <param name="mode">Modalità di accesso allo stream</param>
		public SteganoStream(string path, SteganoStreamMode mode)
		{
			_mode = mode;
			_helper = new BitmapHelper(path, mode == SteganoStreamMode.Read ? FileAccess.Read : FileAccess.Write);
			// In read mode the whole hidden content is loaded here, once, into a non-writable
			// buffer, so MemoryStream itself rejects Write and SetLength.
			_content = mode == SteganoStreamMode.Read ? new MemoryStream(_helper.getContent(), false) : new MemoryStream();
		}

		public override bool CanRead { get { return _mode == SteganoStreamMode.Read; } }
		public override bool CanWrite { get { return _mode == SteganoStreamMode.Write; } }
		/// <summary>
		/// Seeking is always allowed because all content lives in memory.
		/// </summary>
		public override bool CanSeek { get { return true; } }
		public override long Length { get { return _content.Length; } }
		public override long Position { get { return _content.Position; } set { _content.Position = value; } }

		/// <summary>
		/// Nothing to flush: content reaches the image only on Dispose.
		/// </summary>
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) { return _content.Seek(offset, origin); }
		public override void SetLength(long value) { _content.SetLength(value); }
		public override void Write(byte[] buffer, int offset, int count) { _content.Write(buffer, offset, count); }

		public override int Read(byte[] buffer, int offset, int count)
		{
			// The read-mode check is explicit because the write-mode buffer is readable too.
			if (!CanRead)
				throw new NotSupportedException("Lo stream è aperto in scrittura");
			return _content.Read(buffer, offset, count);
		}

		/// <summary>
		/// Chiusura dello stream: in scrittura il contenuto viene nascosto nell'immagine e salvato.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			BitmapHelper helper = _helper;
			// Clearing the field first makes a second Dispose a no-op, so the content is never
			// written twice.
			_helper = null;
			// From a finalizer nothing is saved.
			if (disposing && helper != null)
				using (helper)
					if (_mode == SteganoStreamMode.Write)
						helper.putContent(_content.ToArray());
			base.Dispose(disposing);
		}
	}
}
