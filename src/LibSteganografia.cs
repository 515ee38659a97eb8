using System;
using System.Runtime.InteropServices;

namespace LibSteganografia
{
	/// <summary>
	/// Modalità di accesso allo stream.
	/// </summary>
	[Serializable]
	[ComVisible(true)]
	public enum SteganoStreamMode { Read, Write };
}
