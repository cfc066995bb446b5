/*
 * Moves data between files, byte arrays or UTF-16 strings and gzip files, optionally wrapping the
 * gzip bytes in TripleDES encryption keyed from a password. Writing compresses first and then
 * encrypts. Reading reverses that, decrypting into memory before decompressing, so both sides must
 * use the same password and the same fixed IV. Every decompression path hands its GZipStream to
 * ReadAllBytesFromStream, which grows a buffer until the stream is exhausted and trims it to the
 * exact length.
 */
using System;
using System.IO.Compression;
using System.IO;

namespace LorveDex
{
	public class LorveDex
	{
		/// <summary>
		/// Reads the whole source file into memory, then writes it gzip-compressed to a new file.
		/// CreateNew makes the call throw IOException when the destination already exists, and a
		/// source longer than int.MaxValue bytes makes Convert.ToInt32 throw OverflowException.
		/// </summary>
		public static void FileCompress(string NomFichierACompresser, string NomFichierCompresse)
		{
			byte[] Buffer = null;
			FileStream FichierAcompresser = null;
			GZipStream FichierCompresse = null;
			FichierAcompresser = new FileStream(NomFichierACompresser, FileMode.Open, FileAccess.Read, FileShare.Read);
			Buffer = new byte[ Convert.ToInt32(FichierAcompresser.Length)];
			FichierAcompresser.Read(Buffer, 0, Buffer.Length);
			FichierAcompresser.Close();

			FileStream OutputStream = new FileStream(NomFichierCompresse , FileMode.CreateNew, FileAccess.Write, FileShare.Read);
			FichierCompresse = new GZipStream(OutputStream, CompressionMode.Compress);
			FichierCompresse.Write(Buffer, 0, Buffer.Length);
			if (FichierAcompresser != null)
				FichierAcompresser.Close();

			// Closing the GZipStream before its FileStream writes the final compressed block and
			// the gzip trailer; it also closes OutputStream, so the later Close has no further
			// effect.
			if (FichierCompresse != null)
				FichierCompresse.Close();

			if (OutputStream != null)
				OutputStream.Close();
		}

		public static void FileDecompress(string sArchiveFile, string sDecompressedFile)
		{
			GZipStream uzipStream = null;
			FileStream inputStream = null;
			FileStream outputStream = null;
			inputStream = new FileStream(sArchiveFile, FileMode.Open, FileAccess.Read, FileShare.Read);
			uzipStream = new GZipStream(inputStream, CompressionMode.Decompress);
			System.IO.FileInfo FF = new FileInfo(sArchiveFile);
			// The starting size is only a guess: compressed length times 20, plus one.
			// ReadAllBytesFromStream enlarges and trims it and returns the real count, so a
			// 1000-byte archive starts with a 20001-byte buffer whatever its real content.
			byte[] Buffer = new byte[Convert.ToInt32(FF.Length) * 20 + 1];
			   int nbByte = ReadAllBytesFromStream(uzipStream, ref Buffer);
			uzipStream.Close();
				
			outputStream = new FileStream(sDecompressedFile, FileMode.CreateNew, FileAccess.Write, FileShare.Read);								
				
			outputStream.Write(Buffer, 0, nbByte);




			if (inputStream != null)
				inputStream.Close();

			if (uzipStream != null)
				uzipStream.Close();

			if (outputStream != null)
				outputStream.Close();
		}

		/// <summary>
		/// Encodes the string as UTF-16 little-endian without a byte-order mark, the same encoding
		/// GzFileToStr decodes with; pStr is passed by reference but not modified.
		/// </summary>
		public static void StrToGzFile(ref string pStr, string pDestinationFile, string EncryptPassword = "")
		{
			System.Text.UnicodeEncoding conv = new System.Text.UnicodeEncoding();
			byte[] Buffer = conv.GetBytes(pStr);
			BytesToGzFile(ref Buffer, pDestinationFile, EncryptPassword);
		}

		/// <summary>
		/// An empty password writes plain gzip; any other password writes TripleDES over the gzip
		/// bytes, which GzFileToBytes reads back only with the same password. FileMode.Create
		/// overwrites an existing destination.
		/// </summary>
		public static void BytesToGzFile(ref byte[] pBytes, string pDestinationFile, string EncryptPassword = "")
		{
			GZipStream FF = null;
			byte[] bytes = pBytes;
			System.Text.Encoding conv = System.Text.Encoding.GetEncoding("ISO-8859-1");
			if (EncryptPassword == "")
			{
				FileStream OutputStream = null;
				OutputStream = new FileStream(pDestinationFile, FileMode.Create, FileAccess.Write, FileShare.Read);
				FF = new GZipStream(OutputStream, CompressionMode.Compress);
				FF.Write(bytes, 0, bytes.Length);

				if (FF != null)
					FF.Close();

				if (OutputStream != null)
					OutputStream.Close();
			}
			else
			{
				//On Va Zipper les fihciers avub la clef cryptage.
				// La clef de 256bits est déduite du mot de passe
				string MotDePasse = IXVINOR_ClassLib.Objets.MD5("¨$" + EncryptPassword + "¤ ");
				// TripleDES works on 8-byte blocks, so the IV is 8 bytes; it is fixed and must
				// match the one used when decrypting.
				byte[] IV = new byte[] { 0x04, 0x08, 0x2d, 0x36, 0x1b, 0xc0, 0x63, 0x1c };
				//vecteur d'initialisation (pour renforcer la sécurité du cryptage,
				// mais à stocker pour pouvoir décrypter

				// conversion en byte[]
				MemoryStream ms = new MemoryStream();
				// Compression happens fully in memory first: closing the GZipStream flushes the
				// gzip trailer into ms, and ToArray still works on the closed MemoryStream.
				FF = new GZipStream(ms, CompressionMode.Compress);
				FF.Write(bytes, 0, bytes.Length);
				FF.Flush();
				FF.Close();
				bytes = ms.ToArray();

				// The key is the derived password string encoded as ISO-8859-1, one byte per
				// character; GzFileToBytes builds its key the same way.
				byte[] key = conv.GetBytes(MotDePasse);
				System.Security.Cryptography.TripleDESCryptoServiceProvider des = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
				// on crée en flux de cryptage
				System.Security.Cryptography.ICryptoTransform encryptor = des.CreateEncryptor(key, IV);
				FileStream FS = new FileStream(pDestinationFile, FileMode.Create, FileAccess.Write, FileShare.Read);
				System.Security.Cryptography.CryptoStream CS = new System.Security.Cryptography.CryptoStream(FS, encryptor, System.Security.Cryptography.CryptoStreamMode.Write);
				CS.Write(bytes, 0, bytes.Length);
				// FlushFinalBlock pads and writes the last block (PKCS7 by default); the encrypted
				// file is complete only after it.
				CS.FlushFinalBlock();


				FS.Close();
				CS.Close();
				ms.Close();
			}
		}


		/// <summary>
		/// Returns the decompressed bytes trimmed to their exact length. On any exception the open
		/// file and gzip streams are closed and the exception is rethrown with its original stack.
		/// </summary>
		public static byte[] GzFileToBytes(string pSourceFile, string DecryptPassword = "")
		{
			GZipStream objGzip = null;
			System.IO.FileStream Fs = null;
			System.Text.Encoding conv = System.Text.Encoding.GetEncoding("ISO-8859-1");
			try
			{
				if (DecryptPassword == "")
				{
					Fs = new FileStream(pSourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);
					objGzip = new GZipStream(Fs, CompressionMode.Decompress);
					System.IO.FileInfo FF = new FileInfo(pSourceFile);
					byte[] Buffer = new byte[Convert.ToInt32(FF.Length) * 20 + 1];
					ReadAllBytesFromStream(objGzip, ref Buffer);
					if (Fs != null)
						Fs.Close();
					if (objGzip != null)
						objGzip.Close();

					return Buffer;
				}
				else
				{
					string MotDePasse = IXVINOR_ClassLib.Objets.MD5("¨$" + DecryptPassword + "¤ ");
					byte[] IV = new byte[] { 0x04, 0x08, 0x2d, 0x36, 0x1b, 0xc0, 0x63, 0x1c };
					byte[] key = null;
					key = conv.GetBytes(MotDePasse);
					Fs = new System.IO.FileStream(pSourceFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);


					// One spare byte is allocated and excluded again by Length - 1 below, so
					// exactly Fs.Length ciphertext bytes are decrypted.
					byte[] Buffer = new byte[Convert.ToInt32(Fs.Length + 1)];
					Fs.Read(Buffer, 0, Convert.ToInt32(Fs.Length));

					System.Security.Cryptography.TripleDESCryptoServiceProvider des = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
					System.Security.Cryptography.ICryptoTransform decryptor = des.CreateDecryptor(key, IV);
					MemoryStream ms = new MemoryStream();
					System.Security.Cryptography.CryptoStream CS = new System.Security.Cryptography.CryptoStream(ms, decryptor, System.Security.Cryptography.CryptoStreamMode.Write);
					CS.Write(Buffer, 0, Buffer.Length - 1);
					CS.FlushFinalBlock();
					// The decrypted gzip data is rewound so the GZipStream reads it from the
					// start.
					ms.Position = 0;

					objGzip = new GZipStream(ms, CompressionMode.Decompress);
					// The two-byte array is only a seed; ReadAllBytesFromStream enlarges it to
					// 4096 before the first read.
					Buffer = new byte[2];
					ReadAllBytesFromStream(objGzip, ref Buffer);
					CS.Close();
					objGzip.Close();

					if (Fs != null)
						Fs.Close();



					return Buffer;
				}
			}
			catch (Exception)
			{
				if (Fs != null)
					Fs.Close();

				if (objGzip != null)
					objGzip.Close();
				throw;
			}
		}

		public static string GzFileToStr(string pSourceFile, string DecryptPassword = "")
		{
			System.Text.UnicodeEncoding conv = new System.Text.UnicodeEncoding();
			return conv.GetString(GzFileToBytes(pSourceFile, DecryptPassword));
		}


		/// <summary>
		/// Reads until Read returns 0, each time asking for 4096 bytes at offset bytesRead; the
		/// buffer is kept at least bytesRead + 4096 long so every read fits. Returns the total and
		/// leaves buffer resized to exactly that many bytes, so an empty stream yields an empty
		/// array.
		/// </summary>
		internal static int ReadAllBytesFromStream(GZipStream stream, ref byte[] buffer)
		{
			// Read bytes from the stream
			int bytesRead = 0;
			int size = 0;
			int totalSize = 0;
			if (buffer.Length < 4096)
			{
				Array.Resize(ref buffer, 4096);
			}
			while (true)
			{
				size = stream.Read(buffer, bytesRead, 4096);
				if (size == 0)
				{
					break;
				}
				bytesRead += size;
				totalSize += size;
				// Resize when the buffer is full
				if (buffer.Length < (bytesRead + 4096))
				{
					// Doubling keeps reallocations few. Example: a 20001-byte buffer after reads
					// totalling 16384 bytes is shorter than 20480, so it grows to 40002.
					Array.Resize(ref buffer, 2 * buffer.Length);
				}
			}

			Array.Resize(ref buffer, totalSize);
			return totalSize;
		}

	}
}
