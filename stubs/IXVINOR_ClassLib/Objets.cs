// Remplaçant (stub) de la bibliothèque de classes IXVINOR_ClassLib de l'éditeur, qui n'est servie par aucun registre :
// seul le membre appelé par LorveDex y figure.
using System;
using System.Text;

namespace IXVINOR_ClassLib
{
	public class Objets
	{
		// Empreinte MD5 de la chaîne (octets UTF-8) en Base64 : 24 caractères ASCII, soit une clef TripleDES de 24 octets
		public static string MD5(string pStr)
		{
			using (System.Security.Cryptography.MD5 Hash = System.Security.Cryptography.MD5.Create())
			{
				return Convert.ToBase64String(Hash.ComputeHash(Encoding.UTF8.GetBytes(pStr)));
			}
		}
	}
}
