/*
 * Checks that the request's host matches the host stored in an encrypted license file. Verify maps
 * the file path, decrypts the file's contents with Rijndael, and decodes them as UTF-16 text. It
 * then compares the last two dot-separated labels of both names. It returns "" on a match and an
 * error message otherwise.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using System.Web;
using System.Text;

namespace milaVan.Configuration
{
	internal class License
	{
		public string LicenceFile="";
		public License()
		{}

		public License(string File)
		{ 
			this.LicenceFile=File;
		}

		public string Verify()
		{
			string HostInfo="####";
			// LicenceFile is resolved relative to the web application, e.g. "~/lic.dat".
			string FilePath=HttpContext.Current.Server.MapPath(LicenceFile);
			HttpContext Web=HttpContext.Current;
			Uri url=Web.Request.Url;
			// Authority includes a non-default port, so "example.com:8080" is compared differently
			// from "example.com".
			string Authority=url.Authority;

			try
			{
				// Create a new UnicodeEncoding instance to translate between
				// Unicode byte arrays and native C# strings.
				UnicodeEncoding ByteConverter = new UnicodeEncoding();

				// Create byte arrays to hold original, encrypted, and decrypted data.
				byte[] dataToEncrypt = ByteConverter.GetBytes(Authority);
				// Placeholder key
				byte[] Key={(byte)0,(byte)0,(byte)0,(byte)0,(byte)0,(byte)0,(byte)0,(byte)0,(byte)0,(byte)0,(byte)0,(byte)0,(byte)0,(byte)0,(byte)0,(byte)0};


				RijndaelManaged myRijndael=new RijndaelManaged();

				if (File.Exists(FilePath)) 
				{
					Console.WriteLine("{0} already exists!", FilePath);
					Console.WriteLine("Verifying", FilePath);
					
					// retrieve it from the file system
					FileStream fsDecrypt = new FileStream(FilePath, FileMode.Open);
					byte[] plaintext=new byte[fsDecrypt.Length];

					// The same byte array is passed as both the key and the IV.
					CryptoStream csDecrypt = new CryptoStream(fsDecrypt,myRijndael.CreateDecryptor(Key,Key), CryptoStreamMode.Read);
					csDecrypt.Read(plaintext, 0,(int)fsDecrypt.Length);
					csDecrypt.Close();

					fsDecrypt.Close();
					// plaintext is sized to the encrypted file length, so unused tail bytes stay
					// zero and are later removed by Trim('\0').
					HostInfo=ByteConverter.GetString(plaintext);
					HostInfo=HostInfo.Trim();
					HostInfo=HostInfo.Trim(' ');
				}
				else return("License file " +FilePath +" does not exist.");
			}
			catch (Exception e) 
			{ return e.Message; }

			HostInfo=HostInfo.Trim();
			Authority=Authority.Trim();
			HostInfo=HostInfo.Trim('\0');
			Authority=Authority.Trim('\0');
			
			string[] s1=Authority.Split(new Char[]{'.'});
			string[] s2=HostInfo.Split(new Char[]{'.'});

			// Distinct defaults ensure that a failed extraction on either side cannot produce a
			// match.
			string ls1="A";
			string ls2="B";
			try
			{
				if (s1.Length>1) ls1=s1[s1.Length-1] +s1[s1.Length -2];
				else ls1=s1[s1.Length-1];
			}
			catch
			{ ls1="A";}

			try
			{ 
				if (s2.Length>1) ls2=s2[s2.Length-1] +s2[s2.Length -2];
				else ls2=s2[s2.Length-1];
			}
			catch 
			{ ls2="B";}

			if (ls2.CompareTo(ls1)==0) 
				return "";
			else
				return "This product is not licensed to use on url " +Authority +" " +HostInfo;
		}
	}
}
