using System;
using System.Security.Cryptography;
using System.Text;

namespace milaVan.Security
{
	/// <summary>
	/// Turns the DPAPI-protected values of the configuration back into their text.
	/// A value is stored as the Base64 text of the UTF-8 bytes protected with
	/// ProtectedData.Protect (no entropy, LocalMachine scope).
	/// </summary>
	public class SymEncr
	{
		/// <summary>
		/// Throws on text that is not Base64 or was protected on another machine. Callers catch
		/// this and treat the value as missing.
		/// </summary>
		public string DPAPIDecrypt(string Data)
		{
			byte[] b = ProtectedData.Unprotect(Convert.FromBase64String(Data), null, DataProtectionScope.LocalMachine);
			return Encoding.UTF8.GetString(b);
		}
	}
}
