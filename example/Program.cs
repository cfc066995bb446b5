/*
 * Runs a command-line demo of the LorveDex library. It packs the files at the top of an input
 * folder into one gzip archive, reads that archive back and exports every entry to an output
 * folder, then round-trips one file and one string through gzip. All intermediate files go into a
 * uniquely named temporary working folder, which is deleted at the end. The optional third
 * argument is used as the password for both the archive and the string file.
 */
using System;
using System.IO;

namespace LorveDex.Exemple
{
	class Program
	{
		// Exemple : Exemple.exe DossierEntree DossierSortie [MotDePasse]
		static int Main(string[] args)
		{
			// With fewer than two arguments it prints the usage line and exits with code 1 before
			// touching the disk.
			if (args.Length < 2)
			{
				Console.WriteLine("Usage : Exemple.exe DossierEntree DossierSortie [MotDePasse]");
				return 1;
			}
			// Trimming every trailing separator and then adding exactly one means "C:\in" and
			// "C:\in\" both become "C:\in\".
			string Entree = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string Sortie = Path.GetFullPath(args[1]);
			// Without a third argument an empty string is passed as the password.
			string MotDePasse = args.Length > 2 ? args[2] : "";
			// The "N" format gives 32 hex digits with no dashes, so each run gets its own folder
			// under the temp path.
			string Travail = Path.Combine(Path.GetTempPath(), "LorveDexExemple_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Travail);
			string Archive = Path.Combine(Travail, "archive.gz");

			//on archive les fichiers du dossier d'entree
			LorveDexMultiFiles Ecriture = new LorveDexMultiFiles();
			Ecriture.BasePath = Entree;
			// GetFiles is not recursive, so files in subfolders are left out of the archive.
			string[] Fichiers = Directory.GetFiles(Entree);
			foreach (string Fichier in Fichiers)
				Ecriture.AddFile(Fichier);
			Ecriture.WriteToGz(Archive, MotDePasse);
			Console.WriteLine("WriteToGz : " + Fichiers.Length + " fichier(s) dans " + Archive + " (" + new FileInfo(Archive).Length + " octets)");

			//on relit l'archive et on exporte tout
			LorveDexMultiFiles Lecture = new LorveDexMultiFiles();
			Lecture.ReadFromGz(Archive, MotDePasse);
			Lecture.ExportAllFiles(Sortie);
			Console.WriteLine("ReadFromGz + ExportAllFiles : " + Directory.GetFiles(Sortie).Length + " fichier(s) dans " + Sortie);

			//compression et decompression d'un fichier
			if (Fichiers.Length > 0)
			{
				// This step only runs when at least one input file exists, because it reads
				// Fichiers[0].
				string Compresse = Path.Combine(Travail, "fichier.gz");
				string Decompresse = Path.Combine(Travail, "fichier");
				LorveDex.FileCompress(Fichiers[0], Compresse);
				LorveDex.FileDecompress(Compresse, Decompresse);
				Console.WriteLine("FileCompress + FileDecompress : " + Fichiers[0] + " " + new FileInfo(Fichiers[0]).Length + " -> " + new FileInfo(Compresse).Length + " -> " + new FileInfo(Decompresse).Length + " octets");
			}

			//une chaine sauvee puis relue
			string Texte = "Bonjour de LorveDex";
			string FichierTexte = Path.Combine(Travail, "texte.gz");
			LorveDex.StrToGzFile(ref Texte, FichierTexte, MotDePasse);
			Console.WriteLine("StrToGzFile + GzFileToStr : " + LorveDex.GzFileToStr(FichierTexte, MotDePasse));

			// The recursive delete removes the working folder and everything in it, while the
			// output folder stays.
			Directory.Delete(Travail, true);
			return 0;
		}
	}
}
