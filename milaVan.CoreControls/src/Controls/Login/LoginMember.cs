using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Web;
using milaVan.Security;

namespace milaVan.CoreControls
{
	// The rest of the partial class Login: its start, and the members looked up in the member database
	public partial class Login
	{
		public Login()
		{
			Ctx = HttpContext.Current;
			FirstPass = true;
			ApplnId = "";
			BgColor = "";
			BgImgUrl = "";
			EnLogin = true;
			EnMenu = true;
		}

		// The member's Access, or "" when the user is unknown or the password does not match
		private string ValidateUserSqlClient(string DataSource, string User, string Password, ref int MemberId)
		{
			// SqlClient binds parameters by name, so the placeholder must match the "@UserId"
			// parameter that ValidateUserDb adds.
			return ValidateUserDb(new SqlConnection(DataSource), "@UserId", User, Password, ref MemberId);
		}

		private string ValidateUserOleDb(string DataSource, string User, string Password, ref int MemberId)
		{
			// OleDb placeholders are positional "?", so the parameter name is ignored and only its
			// order counts.
			return ValidateUserDb(new OleDbConnection(DataSource), "?", User, Password, ref MemberId);
		}

		// FILE databases: "" when the user may sign in (with the member's Access), else the reason
		private string ValidateUser(string DataSource, string User, string Password, ref string Access)
		{
			int MemberId;

			MemberId = 0;
			try
			{
				Access = ValidateUserOleDb(DataSource, User, Password, ref MemberId);
			}
			catch(Exception e)
			{
				return e.Message;
			}

			// True for both null and "": either way the user is refused with the same message, so
			// an unknown user and a wrong password look alike.
			if(Access + "x" == "x") return "Invalid UserID or Password";
			// Ignores case and surrounding spaces, so " inactive" still matches an InactiveId of
			// "Inactive".
			if(Access.ToUpper().Trim() == cc.GetConfigItem("InactiveId").ToUpper().Trim()) return "Inactive user";
			return "";
		}

		private string ValidateUserDb(IDbConnection cn, string Param, string User, string Password, ref int MemberId)
		{
			String Access;
			Access = "";

			try
			{
				cn.Open();

				IDbCommand cmd = cn.CreateCommand();
				cmd.CommandText = "select MemberId, Password, Access from Members where UserId = " + Param;
				IDbDataParameter p = cmd.CreateParameter();
				p.ParameterName = "@UserId";
				p.Value = User;
				cmd.Parameters.Add(p);

				IDataReader reader = cmd.ExecuteReader();
				if(reader.Read())
				{
					String Stored;
					// A NULL password is read as "".
					Stored = reader.IsDBNull(1) ? "" : reader.GetString(1);
					if(cc.EncryptPassword) Stored = new SymEncr().DPAPIDecrypt(Stored);

					if(Stored == Password)
					{
						// MemberId and Access are set only on a match; otherwise MemberId keeps
						// the caller's value and Access stays "".
						MemberId = reader.GetInt32(0);
						// A NULL Access comes back as "", which ValidateUser refuses like a wrong
						// password.
						Access = reader.IsDBNull(2) ? "" : reader.GetString(2);
					}
				}
				reader.Close();
			}
			finally
			{
				// Runs even when Open or the query throws; the exception still reaches the caller,
				// and ValidateUser returns its message.
				cn.Close();
			}
			return Access;
		}
	}
}
