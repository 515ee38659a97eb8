using System;
using System.IO;
using System.Text;
using LibSteganografia;

/// <summary>
/// Esempio: con un testo lo nasconde nell'immagine, senza stampa il testo nascosto.
/// </summary>
static class Program
{
	static int Main(string[] args)
	{
		if (args.Length == 0)
		{
			Console.Error.WriteLine("Uso: Example.exe <immagine> [testo]");
			// Exit code 2 marks a usage error; 1 marks an image that could not be read or is not
			// supported.
			return 2;
		}
		try
		{
			if (args.Length > 1)
				using (SteganoStream stream = new SteganoStream(args[0], SteganoStreamMode.Write))
				{
					byte[] text = Encoding.UTF8.GetBytes(args[1]);
					// The text reaches the image only when the using block disposes the stream.
					stream.Write(text, 0, text.Length);
				}
			else
				using (StreamReader reader = new StreamReader(new SteganoStream(args[0], SteganoStreamMode.Read), Encoding.UTF8))
					Console.WriteLine(reader.ReadToEnd());
			return 0;
		}
		catch (Exception e) when (e is IOException || e is ArgumentException)
		{
			Console.Error.WriteLine(e.Message);
			return 1;
		}
	}
}
