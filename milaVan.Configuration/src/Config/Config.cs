/*
 * Loads an application's milaVan settings for an ASP.NET request, building every setting name from
 * an application id prefix. Each constructor runs Init. Init resolves the license file, config
 * database type and connection string from HttpApplicationState first and from web.config
 * AppSettings second, caches what it finds back into application state, and then verifies the
 * license. It then reads the member, log and database type settings from the Login table through
 * GetConfigItem, which loads that table once per instance into LoginConfig with an SqlClient or
 * OleDb reader. A missing or failing setting writes an HTML message and ends the response.
 */
using System;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data;
using System.Web;
using System.Security;
using System.Security.Cryptography; 
using System.Text;
using milaVan.Security;

namespace milaVan.Configuration
{
	/// <summary>
	/// Configuration class to read the milaVan configuration 
	/// out from the configuration database
	/// </summary>
	/// 
	public class Config
	{

		#region Class Members

		/// <summary>
		/// Path of the license file, mapped to a physical path by License.Verify and cached in
		/// application state under AppId plus "LICFILE".
		/// </summary>
		public string  LicenseFile="";
    
		/// <summary>
		/// Upper-cased provider name that ReadConfigInfo switches on; only "SQLCLIENT" and "OLEDB"
		/// load the Login table.
		/// </summary>
		public string CfgDbType="";
		/// <summary>
		/// Connection string to the config database; AppSettings holds it DPAPI-encrypted, while
		/// application state holds the decrypted copy.
		/// </summary>
		public string CfgDbString="";
		
		public string MbrDbString="";
		public string LogDbString="";
		public string DbType="";

		/// <summary>
		/// True when the Login table's EncryptDb item is "yes", in which case MbrDbString and
		/// LogDbString were DPAPI-decrypted before being stored.
		/// </summary>
		public bool IsEncrypted=false;

		private string _AppDir="";

		//Columns of the login table
		private ConfigItems[] LoginConfig=null;

		//Application identifier
		private string AppId="";

		/// <summary>
		/// Backing field; it stays null until EncryptionKey is first read.
		/// </summary>
		private string _EncryptionKey;

		/// <summary>
		/// Set from the Login table's EncryptPassword item, where "yes" in any letter case means
		/// true.
		/// </summary>
		public bool EncryptPassword=false;

		#endregion



		#region Constructors

		/// <summary>
		/// Uses an empty AppId, so keys are read without a prefix, e.g. "CFGDB" and "LicFile".
		/// </summary>
		public Config()
		{
			AppId="";
      Init();
		}

		/// <summary>
		/// ApplnId is trimmed in Init and prefixed to every key, so "shop" reads "shopLicFile",
		/// "shopCFGDBTYPE" and "shopCFGDB".
		/// </summary>
		public Config(string ApplnId)	// Overload Constructor
		{
			AppId=ApplnId;
      Init();
		}
		#endregion


		#region Encrypted fields

		/// <summary>
		/// Reads AppId plus "EncryptionKey" from AppSettings and DPAPI-decrypts it through SymEncr;
		/// any failure, including a missing key, is swallowed and the previous value is returned.
		/// </summary>
		public string EncryptionKey {
			get {
				try {
					if (_EncryptionKey != "")
					{
						string e_data;
						e_data=System.Configuration.ConfigurationSettings.AppSettings[AppId
							+"EncryptionKey"].ToString();
						SymEncr E= new SymEncr();
						_EncryptionKey=E.DPAPIDecrypt(e_data);
					}
				}
				catch {}
				return _EncryptionKey;
			}
		}
	

		#endregion

		#region AppDir

		/// <summary>
		/// Re-reads AppId plus "milaVanDir" on each access and drops one trailing backslash, so
		/// "C:\milaVan\" becomes "C:\milaVan"; on failure the last value read, possibly by Init, is
		/// returned.
		/// </summary>
		public string AppDir {
			get {
				try {
					_AppDir=System.Configuration.ConfigurationSettings.AppSettings[AppId
						+"milaVanDir"].ToString().Trim();
					if (_AppDir.EndsWith("\\")) 
						_AppDir=_AppDir.Remove(_AppDir.Length-1,1);
				}
				catch {}
				return _AppDir;
			}
		}
		#endregion



		#region GetConfigDb* Methods

		// get the Configuration database type
		private string GetCfgDbType() 
		{
			// Application state is tried first; when it is missing or empty, the AppSettings value
			// is read and cached there for later requests.
			string s="";

			try
			{
				s=HttpContext.Current.Application[AppId +"CFGDBTYPE"].ToString().Trim().ToUpper();
			}
			catch 
			{}

			if (s == "") 
			{ 
				try
				{
					s=System.Configuration.ConfigurationSettings.AppSettings
																	[AppId
																	+"CFGDBTYPE"].ToString().Trim().ToUpper();
					
					HttpContext.Current.Application[AppId +"CFGDBTYPE"]=s;
				}
				catch
				{}
			}
			return s;
		}

		//get the configuration database connection string
		private string GetCfgDbString() 
		{ 
			string t=GetCfgDbType();
				
			//Get the storage type for Config Db
			string s=HttpContext.Current.Application[AppId +"CFGDB"].ToString().Trim();

			// Empty means not yet cached; the AppSettings copy is DPAPI-encrypted, so it is
			// decrypted before being stored in application state.
			if (s == "")
			{ 
				try
				{
					SymEncr D=new SymEncr();
					s=D.DPAPIDecrypt(System.Configuration.ConfigurationSettings.AppSettings[AppId +"CFGDB"].ToString().Trim());
					HttpContext.Current.Application[AppId +"CFGDB"]=s;
				}
				catch
				{}
			}
			return s;
		}
		#endregion


		#region Initialization of Config class
		// Initialize the Config member variables
		private void Init() 
		{ 
			// AppId must be trimmed before any key is built from it.
			AppId=AppId.Trim();
			try
			{
				LicenseFile=HttpContext.Current.Application[AppId +"LICFILE"].ToString().Trim();
			}
			catch 
			{ LicenseFile=""; }

			if (LicenseFile.Trim()=="") 
			{
				try
				{
					LicenseFile=System.Configuration.ConfigurationSettings.AppSettings[AppId +"LicFile"].ToString().Trim();
				}
				catch 
				{ LicenseFile=""; }
			}

			if (LicenseFile.Trim() == "")
			{ 
				try
				{
					LicenseFile=System.Configuration.ConfigurationSettings.AppSettings[AppId +"LicFile"].ToString().Trim();
				}
				catch
				{ 
					LicenseFile= ""; 
				}
			}
			// Response.End aborts the request, so the rest of Init does not run when no license
			// file is configured.
			if (LicenseFile.Trim() == "") 
			{ 
				HttpContext.Current.Response.Write("<br>License file not configured for APPID=" +AppId+ "<br>");
				HttpContext.Current.Response.End();
			}

			HttpContext.Current.Application[AppId +"LICFILE"] =LicenseFile;

			// Verify returns "" when the license matches the request host, and otherwise a message
			// that is shown to the client.
			License L=new License(LicenseFile);
			string s=L.Verify();
			if (s !="") 
			{
				HttpContext.Current.Response.Write("<br>" +s +"<br>");
				HttpContext.Current.Response.End();
			}

			//Get the milaVan directory
			if (_AppDir == "") 
			{ 
				try
				{
					_AppDir=System.Configuration.ConfigurationSettings.AppSettings[AppId +"milaVanDir"].ToString().Trim();
					if (_AppDir.EndsWith("\\")) 
						_AppDir=_AppDir.Remove(_AppDir.Length-1,1);
				}
				catch
				{}
			}

			//Get the config db string
			try
			{
				CfgDbType=HttpContext.Current.Application[AppId +"CFGDBTYPE"].ToString().Trim().ToUpper();
			}
			catch 
			{ }

			if (CfgDbType=="") 
			{ 
				try
				{
					CfgDbType=System.Configuration.ConfigurationSettings.AppSettings[AppId +"CFGDBTYPE"].ToString().Trim().ToUpper();
				}
				catch
				{}
			}

			if (CfgDbType == "")
			{ 
				string E="<br>Configuration Database type key " +AppId +"CFGDBTYPE not configured";
				HttpContext.Current.Response.Write("<br>" +E +"<br>");
				HttpContext.Current.Response.End();
			}
			HttpContext.Current.Application[AppId +"CFGDBTYPE"]=CfgDbType;

			// Encr records where CfgDbString came from: a value found in application state is
			// already decrypted, while one from AppSettings still needs DPAPI decryption. If the
			// application entry is missing, ToString throws and Encr stays true.
			bool Encr=true;
			try
			{
				CfgDbString=HttpContext.Current.Application[AppId +"CFGDB"].ToString().Trim();
				Encr=false;
			}
			catch 
			{ }
			
			if (CfgDbString=="") 
			{ 
				try
				{
					CfgDbString=System.Configuration.ConfigurationSettings.AppSettings[AppId +"CFGDB"].ToString().Trim();
					Encr=true;
				}
				catch
				{}
			}

			if (CfgDbString == "") 
			{ 
				s="Configuration Database key " +AppId +"CFGDB not configured";
				HttpContext.Current.Response.Write("<br>" +s +"<br>");
				HttpContext.Current.Response.End();
			}

			if (CfgDbString!="") 
			{ 
				try
				{
					if (Encr) 
					{ 
						SymEncr E=new SymEncr();
						CfgDbString=E.DPAPIDecrypt(CfgDbString);
					}
					// Caching the decrypted string lets later instances skip decryption, which is
					// why Encr is false for values taken from application state.
					HttpContext.Current.Application[AppId +"CFGDB"]=CfgDbString;
				}
				catch (Exception ex)
				{ 
					s="<br>Error decrypting configuration database string<br>" +ex.Message +"<br>";
					HttpContext.Current.Response.Write (s+"<br>");
					HttpContext.Current.Response.End();
				}
			}

			// This is the first GetConfigItem call, and it loads the Login table using CfgDbType
			// and CfgDbString, so both must already be set.
			string E1=GetConfigItem("EncryptDb");
			// Values such as "Yes" or " YES " count as yes; any other value reads the connection
			// strings without decryption.
			if (E1.Trim().ToLower()=="yes") 
			{ 
				this.IsEncrypted=true;
				this.MbrDbString=GetConfigItem("MemberDb",true);
				this.LogDbString=GetConfigItem("LogDb",true);
			}
			else
			{ 
				this.IsEncrypted=false;
				this.MbrDbString=GetConfigItem("MemberDb");
				this.LogDbString=GetConfigItem("LogDb");
			}

			// DbType is read as stored and is never decrypted.
			this.DbType=GetConfigItem("DbType");
			if (this.DbType=="") 
			{ 
				s="<br>Member database type not configured.<br>";
				s+="'DbType' key in configuration database table 'login' must be configured.<br>";
				HttpContext.Current.Response.Write (s+"<br>");
				HttpContext.Current.Response.End();
			}

			if (this.MbrDbString=="") 
			{ 
				s="<br>Member Database not configured.<br>";
				s+="'MemberDb' key in configuration database table 'login' must be configured.<br>";
				HttpContext.Current.Response.Write (s+"<br>");
				HttpContext.Current.Response.End();
			}

			if (this.LogDbString=="") 
			{ 
				s="<br>Log Database not configured.<br>";
				s+="'LogDb' key in configuration database table 'login' must be configured.<br>";
				HttpContext.Current.Response.Write (s+"<br>");
				HttpContext.Current.Response.End();
			}
			
			if (E1=="") 
			{
				s="<br>Database encryption not configured.<br>";
				s+="'EncryptDb' key in configuration database table 'login' must be configured.<br>";
				HttpContext.Current.Response.Write (s+"<br>");
				HttpContext.Current.Response.End();
			}

			this.EncryptPassword=false;
			// Like EncryptDb, an empty EncryptPassword item ends the response; otherwise only
			// "yes" in any case enables password encryption.
			string E2=GetConfigItem("EncryptPassword");
			if (E2=="") 
			{
				s="<br>Password encryption not configured.<br>";
				s+="'EncryptPassword' key in configuration database table 'login' must be configured.<br>";
				HttpContext.Current.Response.Write (s+"<br>");
				HttpContext.Current.Response.End();
			}
			if (E2.Trim().ToLower()=="yes") this.EncryptPassword=true;
			else this.EncryptPassword=false;
		}


	#endregion


	#region Retrieving Config information	

		//Get the configuration string for the specified column
		public string GetConfigItem(string ColName)
		{ 
			// LoginConfig is loaded once per Config instance on the first lookup; a non-empty
			// message from ReadConfigInfo is written and ends the response.
			if (LoginConfig==null) 
			{ 
				string s=ReadConfigInfo();
				if (s!="")
				{ 
					HttpContext.Current.Response.Write(s+"<br>");
					HttpContext.Current.Response.End(); 
				}
			}

			try
			{
				// Names match case-insensitively and the first matching row wins; a name with no
				// row yields "".
				foreach(ConfigItems Item in LoginConfig)
					if (Item.ItemName.ToLower()==ColName.ToLower()) return Item.ItemValue;
			}
			finally
			{}
			return "";
		}
	
		//Get the configuration item and decrypt it
		public string GetConfigItem(string ColName,bool DeCrypt) 
		{	
			string s = this.GetConfigItem(ColName);
			if (DeCrypt) 
			{
				// An empty item, or one that fails DPAPI decryption, yields "".
				if (s != "")
				{
					try 
					{ 
						SymEncr D=new SymEncr();
						s=D.DPAPIDecrypt(s.Trim()); 
						return s;
					}
					catch 
					{}
				}
			}
			return "";
		}
		
		//Read the configuration database
		private string ReadConfigInfo()
		{ 
			try
			{
				// Both providers read the whole Login table with no filter; a return of "" means
				// success, and any other value is the error text.
				switch (this.CfgDbType.ToUpper().Trim() )
				{
					case "SQLCLIENT":
						
						string n=GetConfigSqlClient(CfgDbString,"Login","",ref LoginConfig);
						if (n!="") return n;
						
						return "";
					case "OLEDB":
						
						if (CfgDbString!="") 
						{ 
							n=GetConfigOleDb(CfgDbString,"Login","",ref LoginConfig);
							if (n!="") return n;
							return "";
						}	
						break;
				}
			}
			catch (Exception ex)
			{ return "<br>Error reading config information. " +ex.Message;}

			return "";
		}

		// Get the configuration data from an SqlClient database
		string GetConfigSqlClient(string cString,string tbl,string cond,ref ConfigItems[] CfgArray)
		{  
			// connect to SQL Server 
			SqlConnection sqlConnect=new SqlConnection(cString);
		
			int Count=0;
			
			string defStr;
			SqlCommand cmd;
			SqlDataReader dbReader;

			try
			{
				//Open the configuration database
				sqlConnect.Open();

				//count number of records
				defStr="select Count (*) from " +tbl +" " +cond;
				// The row count sizes the array first; e.g. 3 rows in Login give an Items array of
				// length 3. cond is appended as given, so "" yields "select Count (*) from Login
				// ".
				cmd =new SqlCommand(defStr,sqlConnect);
				dbReader=cmd.ExecuteReader();
				while (dbReader.Read())
				{
					Count=dbReader.GetInt32(0);
				}
				dbReader.Close();
			}
			catch (Exception e)
			{
				sqlConnect.Close();
				return e.Message;
			}
			
			//create satisfid array of proper dimensions
			ConfigItems[] Items=new ConfigItems[Count];

			// rowId indexes Items in the order the reader returns rows.
			int rowId=0;
			try
			{
				string sqlStr="select * from " +tbl +" " +cond;
				//Read all records from the Configuration database
				SqlCommand sqlCmd  =new SqlCommand (sqlStr, sqlConnect);
				SqlDataReader dbReader2 = sqlCmd.ExecuteReader();
				while (dbReader2.Read())
				{ 
					int i=0;
				
					for (i=0;i<dbReader2.FieldCount;i++)
					{ 
						string nm=dbReader2.GetName(i);
						// Column names match case-sensitively; only ItemName and ItemValue are
						// kept, and a DB NULL becomes "".
						switch(nm)
						{ 
							case "ItemName":
								if (!dbReader2.IsDBNull(i)) Items[rowId].ItemName=dbReader2.GetString(i) +"";
								else Items[rowId].ItemName="";
								break;

							case "ItemValue":
								if (!dbReader2.IsDBNull(i)) Items[rowId].ItemValue=dbReader2.GetString(i) +"";
								else Items[rowId].ItemValue="";
								break;
						}
					}
					rowId++;
				}
				dbReader2.Close();
			}
			catch (Exception e1)
			{
				// On any error the connection is closed and the message is returned, leaving
				// CfgArray unchanged.
				sqlConnect.Close();
				return e1.Message;
			}
			
			Count=rowId;
			sqlConnect.Close();
			
			// CfgArray is assigned only after both queries succeed.
			CfgArray=Items;
			return "";
		}

		//Get the configuration data from an OleDb database
		string GetConfigOleDb(string dbString,string tbl,string cond,ref ConfigItems[] CfgArray)
		{  
			// Follows the same count-then-read passes as GetConfigSqlClient, using the OleDb
			// provider.
			OleDbConnection oleDbConnect=new OleDbConnection(dbString);
		
			int Count=0;
		
			string defStr;
			OleDbCommand cmd;
			OleDbDataReader dbReader;
			try
			{
				//Open the configuration database
				oleDbConnect.Open();

				//count number of records
				defStr="select Count (*) from " +tbl +" " +cond;
				cmd =new OleDbCommand(defStr,oleDbConnect);
				dbReader=cmd.ExecuteReader();
				while (dbReader.Read())
				{
					Count=dbReader.GetInt32(0);
				}
				dbReader.Close();
			}
			catch (Exception e)
			{
				oleDbConnect.Close();
				return e.Message;
			}
			
			//create satisfid array of proper dimensions
			ConfigItems[] Items=new ConfigItems[Count];

			int rowId=0;
			try
			{
				string oleDbStr="select * from " +tbl +" " +cond;
				//Read all records from the Configuration database
				OleDbCommand oleDbCmd  =new OleDbCommand (oleDbStr, oleDbConnect);
				OleDbDataReader dbReader2 = oleDbCmd.ExecuteReader();
				while (dbReader2.Read())
				{ 
					int i=0;
				
					for (i=0;i<dbReader2.FieldCount;i++)
					{ 
						string nm=dbReader2.GetName(i);

						switch (nm)
						{ 
							case "ItemName":
							
								if (!dbReader2.IsDBNull(i)) Items[rowId].ItemName=dbReader2.GetString(i) + "";
								else Items[rowId].ItemName="";
								break;

							case "ItemValue":
								if (!dbReader2.IsDBNull(i)) Items[rowId].ItemValue=dbReader2.GetString(i) +"";
								else Items[rowId].ItemValue="";
								break;

						}
					}
					rowId++;
				}
				dbReader2.Close();
			}
			catch (Exception e1)
			{
				// As with SqlClient, an error closes the connection and returns its message
				// without touching CfgArray.
				oleDbConnect.Close();
				return e1.Message;
			}
			
			Count=rowId;
			oleDbConnect.Close();

			CfgArray=Items;
			return "";
		}
		#endregion

	}


}
