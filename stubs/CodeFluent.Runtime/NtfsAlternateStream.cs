// Replacement for CodeFluent.Runtime's NtfsAlternateStream: the stream "file:name" is the file of that name.
using System.IO;

namespace CodeFluent.Runtime.BinaryServices
{
	public static class NtfsAlternateStream
	{
		public static bool Exists(string path)
		{
			return File.Exists(path);
		}

		public static FileStream OpenRead(string path)
		{
			return File.OpenRead(path);
		}

		public static FileStream OpenWrite(string path)
		{
			return File.OpenWrite(path);
		}

		public static void Delete(string path)
		{
			File.Delete(path);
		}
	}
}
