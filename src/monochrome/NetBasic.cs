/*
 * Console output for debugging, and the MD5 of a string's UTF-8 bytes as a 16-byte array.
 */
using System;

namespace monochrome
{
	class Debug
	{
		public static void WriteLine(string line)
		{
			Console.WriteLine(line);
		}
	}

	class PlatformMethods
	{
		public static byte[] StringMD5(string str)
		{
			using(var md5 = System.Security.Cryptography.MD5.Create())
			{
				return md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(str));
			}
		}
	}
}
