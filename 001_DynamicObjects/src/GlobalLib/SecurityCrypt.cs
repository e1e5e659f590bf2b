using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace GlobalLib
{
	public class SecurityCrypt
	{
		/// <summary>
		/// Shared key for EncryptText, DecryptText and the system streams; changing it leaves every
		/// value already encrypted with it unreadable.
		/// </summary>
		const string eKey = "KEY-HERE";
		
		#region MD5

		public static string MD5(string input)
		{

			System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
			byte[] plainBytes = utf8.GetBytes(input);

			System.Security.Cryptography.MD5CryptoServiceProvider md5 = new
				System.Security.Cryptography.MD5CryptoServiceProvider();
			byte[] hashBytes = md5.ComputeHash(plainBytes);

			string result = "";
			for (int i = 0; i < hashBytes.Length; i++)
			{
				// PadLeft keeps a leading zero per byte, so 0x0A gives "0a" and the 16-byte hash
				// gives 32 lowercase hex digits.
				result += System.Convert.ToString(hashBytes[i], 16).PadLeft(2, '0');
			}
			
			return result.PadLeft(32, '0');

		}
		#endregion
		#region Password

		public static string EncryptText(string text)
		{
			return Encrypt(text, eKey);
		}
		public static string DecryptText(string text)
		{
			return Decrypt(text, eKey);
		}

		/// <summary>
		/// Compares the plain text password entered by user at login with the encrypted password from 
		/// the database
		/// </summary>
		/// <param name="hashedPassword">Encrypted password from database</param>
		/// <param name="plainPassword">Password entered by user</param>
		/// <returns>true if equal</returns>
		public static bool CheckPassword(string hashedPassword, string plainPassword)
		{
			// Works only because the fixed key and IV make encryption deterministic, so the same
			// password always yields the same Base64 text; the comparison is case-sensitive.
			return EncryptText(plainPassword).Equals(hashedPassword);
		}
		#endregion
		#region DES
		/// <summary>
		/// DES and IV are predefined. Dont modify or pass as paramters. Else, it wont work with other applications.
		/// </summary>
		static byte[] eIV = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

		/// <summary>
		/// Encoding the string
		/// </summary>
		/// <param name="text">plain string</param>
		/// <param name="key">Key to encrypt the string</param>
		/// <returns>Encoded string</returns>
		public static string Encrypt(string text, string key)
		{

			// Only the first 8 characters are used; a shorter key throws in Substring, and their
			// UTF-8 bytes must come to exactly 8 for DES.
			byte[] bKey = Encoding.UTF8.GetBytes(key.Substring(0, 8));
			byte[] inputByteArray = Encoding.UTF8.GetBytes(text);
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();
			MemoryStream ms = new MemoryStream();
			CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(bKey, eIV), CryptoStreamMode.Write);
			cs.Write(inputByteArray, 0, inputByteArray.Length);
			// FlushFinalBlock pads and writes the last block; output is a multiple of 8 bytes, so
			// 5 text bytes give 8 bytes and 12 Base64 characters.
			cs.FlushFinalBlock();

			return Convert.ToBase64String(ms.ToArray());
		}
		/// <summary>
		/// Decrypte the string
		/// </summary>
		/// <param name="text">encoded text</param>
		/// <param name="key">key to decrypt</param>
		/// <returns>decoded string</returns>
		public static string Decrypt(string text, string key)
		{
			byte[] bKey = Encoding.UTF8.GetBytes(key.Substring(0, 8));
			// Input must be Base64 text produced by Encrypt with a key sharing the same first 8
			// characters.
			byte[] inputByteArray = Convert.FromBase64String(text);
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();
			MemoryStream ms = new MemoryStream();
			CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(bKey, eIV), CryptoStreamMode.Write);
			cs.Write(inputByteArray, 0, inputByteArray.Length);
			cs.FlushFinalBlock();
			return Encoding.UTF8.GetString(ms.ToArray());
		}

		/// <summary>
		/// Creates a DES encryption stream from the destination stream
		/// </summary>
		/// <param name="dest">destination stream</param>
		/// <param name="key">key</param>
		/// <returns>CryptoSream</returns>
		public static CryptoStream GetEncryptStream(Stream dest, string key)
		{
			byte[] bKey = Encoding.UTF8.GetBytes(key.Substring(0, 8));
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();
			// Callers must flush the final block or dispose the returned stream, or the last block
			// is never written.
			return new CryptoStream(dest, des.CreateEncryptor(bKey, eIV), CryptoStreamMode.Write);

		}
		/// <summary>
		/// Creates a DES decryption stream
		/// </summary>
		/// <param name="source">Source stream</param>
		/// <param name="key">key to decript the stream</param>
		/// <returns>CryptoSream</returns>
		public static CryptoStream GetDecryptStream(Stream source, string key)
		{
			byte[] bKey = Encoding.UTF8.GetBytes(key.Substring(0, 8));
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();
			return new CryptoStream(source, des.CreateDecryptor(bKey, eIV), CryptoStreamMode.Read);
		}
		/// <summary>
		/// Creates a DES encryption stream from the destination stream
		/// </summary>
		/// <param name="dest">destination stream</param>		
		/// <returns>CryptoSream</returns>
		public static CryptoStream GetSystemEncryptStream(Stream dest)
		{
			return GetEncryptStream(dest, eKey);

		}
		/// <summary>
		/// Creates a DES decryption stream
		/// </summary>
		/// <param name="source">Source stream</param>
		/// <returns>CryptoSream</returns>
		public static CryptoStream GetSystemDecryptStream(Stream source)
		{
			return GetDecryptStream(source, eKey);
		}


		#endregion
		#region RC4

		private static int ord(char ch)
		{
			return System.Text.Encoding.GetEncoding(1252).GetBytes(ch.ToString())[0];
		}
		private static char chr(int i)
		{
			byte[] b = new byte[1];
			b[0] = (byte)i;
			return System.Text.Encoding.GetEncoding(1252).GetString(b)[0];
		}

		private static string pack(string packtype, string datastring)
		{
			int i, j;
			//hex2bin
			int DataLength = datastring.Length;
			// Odd-length input pads the last digit with '0': "abc" gives bytes 0xAB, 0xC0.
			int ResultBinaryLength = DataLength / 2 + DataLength % 2; // = ceil(DataLength/2);
			byte[] ResultBinary = new byte[ResultBinaryLength];
			char[] two = new char[2];
			i = j = 0;
			while (i < DataLength)
			{
				two[0] = datastring[i];
				if ((DataLength - i) == 1)
					two[1] = '0';
				else
					two[1] = datastring[i + 1];

				string nextresult = new string(two, 0, 2);
				try
				{
					// j advances before Parse runs, so an invalid pair leaves a zero byte in
					// place: "zz41" gives 0x00, 0x41.
					ResultBinary[j++] = byte.Parse(nextresult, System.Globalization.NumberStyles.HexNumber);
				}
				catch
				{
					// Ignore invalid characters
				}
				i += 2;
			}
			// Code page 1252 is used throughout so each byte becomes one char that ord can read
			// back.
			return System.Text.Encoding.GetEncoding(1252).GetString(ResultBinary);
		}

		public static string bin2hex(string bindata)
		{
			int i;
			byte[] bytes = System.Text.Encoding.GetEncoding(1252).GetBytes(bindata);
			string result = "";
			for (i = 0; i < bytes.Length; i++)
			{
				result += bytes[i].ToString("x2");
			}
			return result;
		}



		public static string EncryptRC4(string pwd, string data, bool ispwdHex)
		{
			if (ispwdHex) pwd = pack("H*", pwd); // valid input, please!

			int a, i, j, k, tmp;
			// An empty pwd makes pwd_length zero, and the modulo below then throws
			// DivideByZeroException.
			int pwd_length = pwd.Length;
			int data_length = data.Length;
			int[] key = new int[256];
			int[] box = new int[256];
			byte[] cipher = new byte[data.Length];

			for (i = 0; i < 256; i++)
			{
				key[i] = ord(pwd[i % pwd_length]);
				box[i] = i;
			}

			j = i = 0;
			for (; i < 256; i++)
			{
				j = (j + box[i] + key[i]) % 256;
				tmp = box[i];
				box[i] = box[j];
				box[j] = tmp;
			}

			a = j = i = 0;
			// Output is raw bytes carried as 1252 chars; use bin2hex for a printable form.
			for (; i < data_length; i++)
			{
				a = (a + 1) % 256;
				j = (j + box[a]) % 256;
				tmp = box[a];
				box[a] = box[j];
				box[j] = tmp;
				k = box[((box[a] + box[j]) % 256)];
				cipher[i] = (byte)(ord(data[i]) ^ k);
			}
			return System.Text.Encoding.GetEncoding(1252).GetString(cipher);
		}
		public static string DecryptRC4(string pwd, string data, bool ispwdHex)
		{
			// XOR with the same keystream undoes itself, so running the ciphertext through again
			// with the same pwd restores data.
			return EncryptRC4(pwd, data, ispwdHex);
		}
		#endregion
		#region Misc

		private static int NextRandom(RandomNumberGenerator rng, int minValue, int maxValue)
		{
			// Result lies in [minValue, maxValue); an empty or inverted range returns minValue.
			if (maxValue <= minValue) return minValue;
			byte[] buffer = new byte[4];
			rng.GetBytes(buffer);
			uint value = BitConverter.ToUInt32(buffer, 0);
			return minValue + (int)(value % (uint)(maxValue - minValue));
		}

		public static string GetRandomPassword(int length, bool upperChars, bool numbers)
		{
			RandomNumberGenerator r = RandomNumberGenerator.Create();
			string res = "";
			// Each character is drawn from 'a' through 'z'.
			for (int i = 0; i < length; i++) res += ((char)(NextRandom(r, 97, 123))).ToString();

			// add randomised numbers and upperchars
			if ((upperChars || numbers) && length > 3)
			{
				int upperPos = NextRandom(r, 0, length - 1);
				int numPos = NextRandom(r, 0, length - 1);
				while (numPos == upperPos) numPos = NextRandom(r, 0, length - 1);

				string s = res;
				res = "";
				for (int i = 0; i < length; i++)
				{
					// upperPos and numPos always differ, so a digit and a capital never compete
					// for one position.
					if (i == numPos && numbers)
					{
						res += NextRandom(r, 0, 10).ToString();
					}
					else if (i == upperPos && upperChars)
					{
						res += s[i].ToString().ToUpper();
					}
					else res += s[i].ToString();
				}
			}
			return res;
		}
		#endregion
	}

}
