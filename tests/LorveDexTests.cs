/*
 * Tests the LorveDex gzip helpers and the LorveDexMultiFiles archive with xUnit. Each test gets a
 * fresh instance whose constructor builds its own temp folder holding in/a.txt (the ASCII bytes of
 * "Bonjour") and in/b.bin (5000 random bytes), and Dispose removes that folder, so no files are
 * shared between tests. Gunzip decompresses with a plain GZipStream. This checks that output
 * written without a password is standard gzip and that output written with one is not.
 */
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace LorveDex.Tests
{
	public class LorveDexTests : IDisposable
	{
		private readonly string Dossier = Path.Combine(Path.GetTempPath(), "LorveDexTests_" + Guid.NewGuid().ToString("N"));
		private readonly byte[] Texte = System.Text.Encoding.ASCII.GetBytes("Bonjour");
		private readonly byte[] Binaire = new byte[5000];

		public LorveDexTests()
		{
			Directory.CreateDirectory(Path.Combine(Dossier, "in"));
			// The fixed seed 1 yields the same 5000 bytes on every run, so failures can be
			// reproduced.
			new Random(1).NextBytes(Binaire);
			System.IO.File.WriteAllBytes(Chemin("in", "a.txt"), Texte);
			System.IO.File.WriteAllBytes(Chemin("in", "b.bin"), Binaire);
		}

		public void Dispose()
		{
			Directory.Delete(Dossier, true);
		}

		private string Chemin(params string[] Parties)
		{
			return Path.Combine(Dossier, Path.Combine(Parties));
		}

		private static byte[] Gunzip(string Fichier)
		{
			using (GZipStream Gz = new GZipStream(System.IO.File.OpenRead(Fichier), CompressionMode.Decompress))
			using (MemoryStream Ms = new MemoryStream())
			{
				Gz.CopyTo(Ms);
				return Ms.ToArray();
			}
		}

		/// <summary>
		/// Adds a.txt by full path and b.bin by a name relative to BasePath, so the tests cover
		/// both ways of adding a file. Later tests still look up both entries by bare name.
		/// </summary>
		private LorveDexMultiFiles Archive()
		{
			LorveDexMultiFiles Archive = new LorveDexMultiFiles();
			Archive.BasePath = Chemin("in") + Path.DirectorySeparatorChar;
			Archive.AddFile(Chemin("in", "a.txt"));
			Archive.AddFile("b.bin");
			return Archive;
		}

		[Fact]
		public void FileCompress_ecrit_un_gzip_des_octets_exacts()
		{
			LorveDex.FileCompress(Chemin("in", "a.txt"), Chemin("a.gz"));
			LorveDex.FileCompress(Chemin("in", "b.bin"), Chemin("b.gz"));
			Assert.Equal(Texte, Gunzip(Chemin("a.gz")));
			Assert.Equal(Binaire, Gunzip(Chemin("b.gz")));
			// Compressing again onto the existing a.gz must throw IOException instead of
			// overwriting it.
			Assert.Throws<IOException>(() => LorveDex.FileCompress(Chemin("in", "a.txt"), Chemin("a.gz")));
		}

		[Fact]
		public void FileDecompress_rend_les_octets_originaux()
		{
			using (GZipStream Gz = new GZipStream(System.IO.File.Create(Chemin("b.gz")), CompressionMode.Compress))
				Gz.Write(Binaire, 0, Binaire.Length);
			LorveDex.FileDecompress(Chemin("b.gz"), Chemin("b.out"));
			Assert.Equal(Binaire, System.IO.File.ReadAllBytes(Chemin("b.out")));
		}

		[Fact]
		public void StrToGzFile_et_BytesToGzFile_ecrivent_du_gzip_chiffre_avec_un_mot_de_passe()
		{
			string Chaine = "Données à garder";
			byte[] Octets = Binaire;
			LorveDex.StrToGzFile(ref Chaine, Chemin("s.gz"));
			LorveDex.BytesToGzFile(ref Octets, Chemin("o.gz"));
			// The string is read back by decoding the gunzipped bytes with UnicodeEncoding, so
			// StrToGzFile must store it as UTF-16.
			Assert.Equal(Chaine, new System.Text.UnicodeEncoding().GetString(Gunzip(Chemin("s.gz"))));
			Assert.Equal(Binaire, Gunzip(Chemin("o.gz")));

			LorveDex.BytesToGzFile(ref Octets, Chemin("c.gz"), "secret");
			// With a password the file is no longer plain gzip, so a bare GZipStream read must
			// fail.
			Assert.ThrowsAny<Exception>(() => Gunzip(Chemin("c.gz")));
		}

		[Fact]
		public void GzFileToStr_et_GzFileToBytes_relisent_ce_qui_a_ete_sauve()
		{
			string Chaine = "Données à garder";
			byte[] Octets = Binaire;
			LorveDex.StrToGzFile(ref Chaine, Chemin("s.gz"), "secret");
			LorveDex.BytesToGzFile(ref Octets, Chemin("o.gz"), "secret");
			// p.gz is written without a password, so the last assertion checks that GzFileToBytes
			// also reads unencrypted files.
			LorveDex.BytesToGzFile(ref Octets, Chemin("p.gz"));
			Assert.Equal(Chaine, LorveDex.GzFileToStr(Chemin("s.gz"), "secret"));
			Assert.Equal(Binaire, LorveDex.GzFileToBytes(Chemin("o.gz"), "secret"));
			Assert.Equal(Binaire, LorveDex.GzFileToBytes(Chemin("p.gz")));
		}

		[Fact]
		public void Un_mauvais_mot_de_passe_echoue()
		{
			string Chaine = "Données à garder";
			LorveDex.StrToGzFile(ref Chaine, Chemin("s.gz"), "secret");
			Assert.ThrowsAny<Exception>(() => LorveDex.GzFileToStr(Chemin("s.gz"), "autre"));
			Archive().WriteToGz(Chemin("archive.gz"), "secret");
			Assert.ThrowsAny<Exception>(() => new LorveDexMultiFiles().ReadFromGz(Chemin("archive.gz"), "autre"));
		}

		[Fact]
		public void WriteToGz_sans_mot_de_passe_ecrit_une_archive_relisible()
		{
			Archive().WriteToGz(Chemin("archive.gz"));
			LorveDexMultiFiles Lecture = new LorveDexMultiFiles();
			Lecture.ReadFromGz(Chemin("archive.gz"));
			// Entries are read at indexes 1 and 2 in the order they were added, with a.txt first
			// and b.bin second.
			Assert.Equal(2, Lecture.Files.Count);
			Assert.Equal("a.txt", ((LorveDexMultiFiles.File)Lecture.Files[1]).FileName);
			Assert.Equal(Binaire, ((LorveDexMultiFiles.File)Lecture.Files[2]).Data);

			//une archive qui tient autre chose que des fichiers est refusee
			LorveDexMultiFiles Autre = Archive();
			// An ArrayList is not a LorveDexMultiFiles.File, so reading back an archive that holds
			// one must throw SerializationException.
			Autre.Files.Add(new System.Collections.ArrayList());
			Autre.WriteToGz(Chemin("autre.gz"));
			Assert.Throws<System.Runtime.Serialization.SerializationException>(() => Lecture.ReadFromGz(Chemin("autre.gz")));
		}

		[Fact]
		public void AddFile_par_chemin_complet_puis_relatif_garde_une_entree()
		{
			LorveDexMultiFiles Archive = this.Archive();
			// Adding a.txt again by relative name and b.bin again by full path must keep the count
			// at 2, because each pair names the same entry.
			Archive.AddFile("a.txt");
			Archive.AddFile(Chemin("in", "b.bin"));
			Assert.Equal(2, Archive.Files.Count);
		}

		[Fact]
		public void ReadFromGz_avec_mot_de_passe_puis_ExportFile_rend_les_octets()
		{
			Archive().WriteToGz(Chemin("archive.gz"), "secret");
			LorveDexMultiFiles Lecture = new LorveDexMultiFiles();
			Lecture.ReadFromGz(Chemin("archive.gz"), "secret");
			Lecture.ExportFile("a.txt", Chemin("a.out"));
			Lecture.ExportFile("b.bin", Chemin("b.out"));
			Assert.Equal(Texte, System.IO.File.ReadAllBytes(Chemin("a.out")));
			Assert.Equal(Binaire, System.IO.File.ReadAllBytes(Chemin("b.out")));
		}

		[Fact]
		public void ExportFile_d_un_nom_absent_leve_introuvable()
		{
			// The message must match exactly, including the missing name, c.txt.
			Exception Erreur = Assert.Throws<Exception>(() => Archive().ExportFile("c.txt", Chemin("c.out")));
			Assert.Equal("Fichier c.txt introuvable dans l'archive LorveDexMultiFiles", Erreur.Message);
		}

		[Fact]
		public void ExportAllFiles_cree_le_dossier_et_ecrit_chaque_fichier()
		{
			Archive().ExportAllFiles(Chemin("out", "sous"));
			Assert.Equal(Texte, System.IO.File.ReadAllBytes(Chemin("out", "sous", "a.txt")));
			Assert.Equal(Binaire, System.IO.File.ReadAllBytes(Chemin("out", "sous", "b.bin")));

			//un nom qui sort du dossier de destination n'est pas ecrit
			System.IO.File.WriteAllBytes(Chemin("c.txt"), Texte);
			LorveDexMultiFiles Hors = Archive();
			// Relative to in, "..\c.txt" points at the c.txt written just above. Export must throw
			// rather than write it to out/c.txt, outside the destination folder.
			Hors.AddFile(Path.Combine("..", "c.txt"));
			Assert.Throws<Exception>(() => Hors.ExportAllFiles(Chemin("out", "sous")));
			Assert.False(System.IO.File.Exists(Chemin("out", "c.txt")));
		}
	}
}
