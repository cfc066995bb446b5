/*
 * Keeps a set of named files in memory as File structs inside a one-based VisualBasic Collection,
 * and saves or loads the whole set as a single archive. AddFile and ExportFile map names through
 * BasePath, storing them relative to it. WriteToGz serializes the collection with BinaryFormatter,
 * gzips it and, given a password, encrypts it with TripleDES. ReadFromGz undoes those steps,
 * deserializes through LecteurArchive, which admits only the collection, File and globalization
 * types, and then replaces Files with the result.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic;
using System.IO;
using System.IO.Compression;

namespace LorveDex
{
	public class LorveDexMultiFiles
	{
		/// <summary>
		/// One archive entry: FileName is the path relative to BasePath and Data the whole file
		/// content; it must stay serializable for BinaryFormatter.
		/// </summary>
		[Serializable()]
		public struct File
		{
			public string FileName;
			public byte[] Data;
		}

		/// <summary>
		/// Collection indexes from 1, which the lookup loops in AddFile and ExportFile follow.
		/// </summary>
		public Microsoft.VisualBasic.Collection Files = new Microsoft.VisualBasic.Collection();
		public string BasePath = "";



		/// <summary>
		/// Names starting with BasePath are stored without that prefix; other names are treated as
		/// relative and read from BasePath + name. Example: with BasePath C:\data\, both
		/// C:\data\a.txt and a.txt store a.txt. An empty BasePath stores and reads the name
		/// unchanged.
		/// </summary>
		public void AddFile(string pFileName)
		{
			string VFile = null;
			string VraiFile = null;
			int i = 0;
			if (pFileName.StartsWith(BasePath))
			{
				VFile = pFileName.Substring(BasePath.Length);
				VraiFile = pFileName;
			}
			else
			{
				VFile = pFileName;
				VraiFile = BasePath + pFileName;
			}

			//on verifie qu'il n'est pas present dans la collection
			for (i = 1; i < Files.Count; i++)
			{
				if (((File)Files[i]).FileName == VFile)
					break;
			}

			// After the loop i is either the matching index or Count, so this test also covers the
			// last item; with an empty collection i is 1 and the test is skipped. A name already
			// present returns without rereading the file.
			if (i <= Files.Count)
				if (((File)Files[i]).FileName == VFile)
					return;

			File MonFF = new File();
			MonFF.FileName = VFile;
			// Reads the whole file into Data; a length above int.MaxValue throws OverflowException
			// in Convert.ToInt32.
			FileStream objFS = new FileStream(VraiFile, FileMode.Open, FileAccess.Read, FileShare.Read);
			MonFF.Data = new byte[Convert.ToInt32(objFS.Length)];
			objFS.Read(MonFF.Data, 0, Convert.ToInt32(objFS.Length));
			objFS.Close();
			Files.Add(MonFF);
		}


		/// <summary>
		/// Looks the name up the same way as AddFile and writes its Data to pDestination,
		/// overwriting any existing file; an unknown name throws.
		/// </summary>
		public void ExportFile(string pFileName, string pDestination)
		{
			int i = 0;

			string VFile = null;
			if (pFileName.StartsWith(BasePath))
			{
				VFile = pFileName.Substring(BasePath.Length);
			}
			else
			{
				VFile = pFileName;
			}

			for (i = 1; i < Files.Count; i++)
			{
				if (((File)Files[i]).FileName == VFile)
					break;
			}
			if (i <= Files.Count && ((File)Files[i]).FileName == VFile)
			{
				FileStream OutputStream = new FileStream(pDestination, FileMode.Create);
				OutputStream.Write(((File)Files[i]).Data, 0, ((File)Files[i]).Data.Length);
				OutputStream.Close();
			}
			else
			{
				throw new Exception("Fichier " + pFileName + " introuvable dans l'archive LorveDexMultiFiles");
			}
		}

		/// <summary>
		/// Writes every entry under pDestinationPath, creating the folder if needed and overwriting
		/// existing files.
		/// </summary>
		public void ExportAllFiles(string pDestinationPath)
		{
			if (!My.MyProject.Computer.FileSystem.DirectoryExists(pDestinationPath))
				My.MyProject.Computer.FileSystem.CreateDirectory(pDestinationPath);

			// The trailing separator makes the prefix test below match only paths inside the
			// folder, not a sibling such as C:\out2 for C:\out.
			string Dossier = System.IO.Path.GetFullPath(pDestinationPath + "\\");
			foreach (File element in Files)
			{
				//le fichier doit rester dans le dossier de destination
				string Chemin = pDestinationPath + "\\" + element.FileName;
				// GetFullPath resolves .. segments, so an entry named ..\x.txt under C:\out
				// resolves to C:\x.txt and throws; entries written before the throw stay on disk.
				if (!System.IO.Path.GetFullPath(Chemin).StartsWith(Dossier))
					throw new Exception("Fichier " + element.FileName + " hors du dossier " + pDestinationPath);
				FileStream objFS = new FileStream(Chemin, FileMode.Create);
				objFS.Write(element.Data, 0, element.Data.Length);
				objFS.Close();
			}


		}

		/// <summary>
		/// Layout: BinaryFormatter output of Files, gzipped, then encrypted with TripleDES when
		/// EncryptPassword is not empty; ReadFromGz needs the same password. FileMode.Create
		/// overwrites pGzFileName.
		/// </summary>
		public void WriteToGz(string pGzFileName, string EncryptPassword = "")
		{
			byte[] bytes = null;
			MemoryStream msIn = new MemoryStream();

			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter Formatteur = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			//on serialise
			Formatteur.Serialize(msIn, Files);
			//on recupere les donnees
			bytes = msIn.GetBuffer();

			//On Zippe les données
			MemoryStream ms = new MemoryStream();
			GZipStream objGzip = new GZipStream(ms, CompressionMode.Compress);

			objGzip.Write(bytes, 0, bytes.Length);
			objGzip.Flush();
			objGzip.Close();
			// Closing the GZipStream writes the gzip trailer into ms before ToArray copies it.
			bytes = ms.ToArray();


			//on crypte si besoin
			if (EncryptPassword != "")
			{
				//On Va Zipper les fihciers avub la clef cryptage.
				// La clef de 256bits est déduite du mot de passe
				string MotDePasse = IXVINOR_ClassLib.Objets.MD5("¨$" + EncryptPassword + "¤ ");
				byte[] IV = new byte[] { 0x04, 0x08, 0x2d, 0x36, 0x1b, 0xc0, 0x63, 0x1c };
				//vecteur d'initialisation (pour renforcer la sécurité du cryptage,
				// mais à stocker pour pouvoir décrypter

				// conversion en byte[]
				byte[] key = new System.Text.UTF8Encoding().GetBytes(MotDePasse);
				// Here the derived string becomes the key through UTF-8, and ReadFromGz uses UTF-8
				// too; LorveDex uses ISO-8859-1 instead, so keys from the two classes agree only
				// when both encodings give the same bytes.
				System.Security.Cryptography.TripleDESCryptoServiceProvider des = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
				// on crée en flux de cryptage
				System.Security.Cryptography.ICryptoTransform encryptor = des.CreateEncryptor(key, IV);
				FileStream PermanentZipFileStream = new FileStream(pGzFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
				System.Security.Cryptography.CryptoStream CS = new System.Security.Cryptography.CryptoStream(PermanentZipFileStream, encryptor, System.Security.Cryptography.CryptoStreamMode.Write);
				CS.Write(bytes, 0, bytes.Length);
				// FlushFinalBlock writes the padded last block; the archive is complete only after
				// it.
				CS.FlushFinalBlock();


				PermanentZipFileStream.Close();
				CS.Close();
				ms.Close();

			}
			else
			{
				FileStream OutputStream = new FileStream(pGzFileName, FileMode.Create);
				OutputStream.Write(bytes, 0, bytes.Length);
				OutputStream.Close();
			}
		}

		/// <summary>
		/// Any exception along the way leaves Files unchanged, since it is assigned only at the
		/// end.
		/// </summary>
		public void ReadFromGz(string pGzFileName, string DecryptPassword = "")
		{
			byte[] bytes = null;
			GZipStream uzipStream = null;
			FileStream FF = new FileStream(pGzFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
			if (DecryptPassword != "")
			{

				string MotDePasse = IXVINOR_ClassLib.Objets.MD5("¨$" + DecryptPassword + "¤ ");
				byte[] IV = new byte[] { 0x04, 0x08, 0x2d, 0x36, 0x1b, 0xc0, 0x63, 0x1c };
				byte[] key = new System.Text.UTF8Encoding().GetBytes(MotDePasse);
				// One spare byte is allocated and excluded again by Length - 1 when decrypting, so
				// exactly FF.Length bytes are decrypted.
				bytes = new byte[Convert.ToInt32(FF.Length + 1)];
				FF.Read(bytes, 0, Convert.ToInt32(FF.Length));
				FF.Close();

				System.Security.Cryptography.TripleDESCryptoServiceProvider des = new System.Security.Cryptography.TripleDESCryptoServiceProvider();
				System.Security.Cryptography.ICryptoTransform decryptor = des.CreateDecryptor(key, IV);
				MemoryStream ms = new MemoryStream();
				System.Security.Cryptography.CryptoStream CS = new System.Security.Cryptography.CryptoStream(ms, decryptor, System.Security.Cryptography.CryptoStreamMode.Write);
				CS.Write(bytes, 0, bytes.Length - 1);
				CS.FlushFinalBlock();
				ms.Position = 0;

				uzipStream = new GZipStream(ms, CompressionMode.Decompress);
				// The starting size is 20 times the ciphertext length plus one;
				// ReadAllBytesFromStream grows it and trims it to the decompressed length.
				bytes = new byte[bytes.Length * 20 + 1];
				LorveDex.ReadAllBytesFromStream(uzipStream, ref bytes);
				CS.Close();
				uzipStream.Close();
			}
			else
			{
				uzipStream = new GZipStream(FF, CompressionMode.Decompress);
				bytes = new byte[Convert.ToInt32((FF.Length * 20) + 1)];
				LorveDex.ReadAllBytesFromStream(uzipStream, ref bytes);
				uzipStream.Close();
			}
			// In the encrypted branch FF is already closed, and a second Close has no further
			// effect.
			FF.Close();



			//on deserialise
			MemoryStream msOut = new MemoryStream();
			msOut.Write(bytes, 0, bytes.Length);
			System.Runtime.Serialization.Formatters.Binary.BinaryFormatter Formatteur = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			// The binder limits which types the stored data may instantiate; any other type stops
			// deserialization with a SerializationException.
			Formatteur.Binder = new LecteurArchive();
			// Rewinding after the write is needed, otherwise Deserialize would start at the end of
			// the stream.
			msOut.Position = 0;
			this.Files = (Microsoft.VisualBasic.Collection)Formatteur.Deserialize(msOut);

		}

		//on ne relit d'une archive que la collection, ses fichiers et la culture de la collection
		private class LecteurArchive : System.Runtime.Serialization.SerializationBinder
		{
			/// <summary>
			/// The first two matches go by full type name alone, whatever assembly is recorded.
			/// Globalization types are accepted only when the recorded assembly name starts with
			/// mscorlib, and they are loaded from that recorded name.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(Microsoft.VisualBasic.Collection).FullName)
					return typeof(Microsoft.VisualBasic.Collection);
				if (typeName == typeof(File).FullName)
					return typeof(File);
				if (assemblyName.StartsWith("mscorlib,") && typeName.StartsWith("System.Globalization."))
					return Type.GetType(typeName + ", " + assemblyName);
				throw new System.Runtime.Serialization.SerializationException("Type " + typeName + " refusé dans l'archive LorveDexMultiFiles");
			}
		}
	}
}
