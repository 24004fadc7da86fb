/*
 * Builds a server control that shows either a login form or a post-login menu of module buttons,
 * driven by configuration tables. On the first pass, CreateChildControls calls ReadConfigInfo,
 * which loads the Modules array and the ui and Login name/value arrays from a SQL Server, OLE DB
 * or file source. The control then builds Panel1 (user and password boxes, validators and
 * pre-login buttons) when Session["Login"] is not "true", and otherwise Panel2 (post-login buttons
 * filtered by access level). Every button click goes to ImageButton_OnClick. That handler matches
 * the command to a module, checks the credentials for the login command and fills the session keys
 * UserID, Login, Access, Mid and AdminLogin, or clears them for the logout command, then redirects
 * to the module's link. Errors go through ShowError, which ends the response.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;
using System.Data.OleDb;
using milaVan.Configuration;


namespace milaVan.CoreControls 
{

	[ToolboxData("<{0}:Login runat=server></{0}:Login>"), DefaultProperty("text")]
	[PersistChildren(true)]
	public partial class Login : Control,  INamingContainer
	{
		/// <summary>
		/// One row of the Modules table: the button's command, images, link, the state it shows in
		/// and the rights it needs. ImgButton holds the control that CreateChildControls built for
		/// the row.
		/// </summary>
		[Serializable]
		private struct Module 
		{
			public String ModuleName;
			public String CommandName;
			public String MouseOutImage;
			public String MouseOverImage;
			public String AlternateText;
			public String Hyperlink;
			public Control ImgButton;
			public bool Enabled;
			public String AppState;
			public String MinimumRights;
			public bool CustomGraphics;

			/// <summary>
			/// The argument is never read. Calling this constructor sets every string to empty and
			/// both flags to false, so later Trim and ToUpper calls on a fresh Module do not meet
			/// null.
			/// </summary>
			public Module(string s)
			{
				ModuleName = "";
				CommandName = "";
				MouseOutImage = "";
				MouseOverImage = "";
				AlternateText = "";
				Hyperlink = "";
				Enabled = false;
				ImgButton = null;
				AppState = "";
				MinimumRights = "";
				CustomGraphics = false;
			}
		}

		/// <summary>
		/// One name/value pair from the ui or Login tables. GetConfigItem searches arrays of these
		/// by ItemName.
		/// </summary>
		[Serializable]
		private struct Config 
		{
			public String ItemName;
			public String ItemValue;

			public Config(string s)
			{
				ItemName = "";
				ItemValue = "";
			}
		}

		private struct ClassErr
		{
			public int ErrNum;
			public int ErrType;
			public string ErrMsg;
			public bool IsError;

			public ClassErr(int num, string msg, int type)
			{
				ErrNum = num;
				ErrType = type;
				ErrMsg = msg;
				IsError = true;
			}
			public void ResetErr()
			{
				ErrNum = 0;
				ErrType = 0;
				ErrMsg = "";
				IsError = false;
			}

			public void SetError(int num, string msg, int type)
			{
				ErrNum = num;
				ErrType = type;
				ErrMsg = msg;
				IsError = true;
				// Passing 0, an empty message and 0 counts as clearing, so SetError(0, "", 0)
				// leaves IsError false, just as ResetErr does.
				if(num == 0 && msg == "" && type == 0) IsError = false;
			}
		}

		/// <summary>
		/// Created once by CreateConfigObject and reused. Single settings such as PreLoginState,
		/// DbType, LoginCommand and the access-level keys are read through it.
		/// </summary>
		private	milaVan.Configuration.Config cc;
		private HttpContext Ctx;
		/// <summary>
		/// While this is true, CreateChildControls reloads the configuration tables. Only a
		/// successful ReadConfigInfo, one that returns an empty string, sets it to false.
		/// </summary>
		private bool FirstPass;
		
		private string BgColor;
		private string BgImgUrl;
		private string ApplnId;
		private int MaxLen;
		private int BorderWdth;
		private bool EnLogin;
		private bool EnMenu;

		private ClassErr Err;
		/// <summary>
		/// Filled by ReadConfigInfo from the Modules table in TagOrder order. It stays null if
		/// loading never succeeds.
		/// </summary>
		private Module[] Modules;
		/// <summary>
		/// Name/value pairs from the ui table, such as validation expressions and ErrorPage.
		/// </summary>
		private Config[] UIConfig;
		private Config[] LoginConfig;

		public bool EnabledLogin
		{
			get 
			{
				return EnLogin;
			}
			set 
			{
				EnLogin = value;
			}
		}

		private int _Width;
		public int Width
		{
			set
			{
				_Width = value;
			}
			get
			{
				return _Width;
			}
		}

		/// <summary>
		/// Stored as a color name. The getter rebuilds the color with Color.FromName, while
		/// CreateChildControls passes the same string to ColorTranslator.FromHtml, so a known color
		/// such as Red round-trips both ways as "Red".
		/// </summary>
		[ Category("Appearance"),
		DefaultValue(""),
		Bindable(true)]
		public Color BackColor
		{
			get
			{
				return Color.FromName(BgColor);
			}
			set
			{
				BgColor = value.Name;
			}
		}

        public int BorderWidth
        {
            get
            {
                return BorderWdth;
            }
            set
            {
                BorderWdth = value;
            }
        }

        public string BackImageUrl
		{
			get
			{
				return BgImgUrl;
			}
			set
			{
				BgImgUrl = value;
			}
		}

		public string AppID
		{
			get
			{
				return ApplnId;
			}
			set
			{
				// Blank or whitespace values are ignored, so an earlier value stays. Other values
				// are stored trimmed.
				if(value.Trim() != "") ApplnId = value.Trim();
			}
		}

		public string MaxLength
		{
			get
			{
				return MaxLen.ToString();
			}
			set
			{
				// Parsed with int.Parse, so non-numeric text throws FormatException. The number
				// becomes MaxLength on both text boxes.
				MaxLen = int.Parse(value);
			}
		}

		public bool EnabledMenu
		{
			get 
			{
				return EnMenu;
			}
			set 
			{
				EnMenu = value;
			}
		}

		[ Category("State"),
		DefaultValue(""),
		Browsable(false),
		Bindable(true)]
		public string UserId
		{
			get
			{
				// Concatenating with "" turns a missing session entry into an empty string instead
				// of null.
				return Ctx.Session["UserID"] + "";
			}
		}

		[ Category("State"),
		DefaultValue(false),
		Browsable(false),
		Bindable(true)]
		public bool IsLogin
		{
			get
			{
				String s;
				s = Ctx.Session["Login"] + "";
				// Only the exact string "true" counts as logged in; any other value, or a missing
				// entry, gives false.
				if(s == "true") return true;
				return false;
			}
		}

		[ Category("State"),
		DefaultValue(false),
		Browsable(false),
		Bindable(true)]
		public bool IsAdminLogin
		{
			get
			{
				String s;
				try
				{
					// ToString on a missing entry throws; the catch maps that case to "false".
					s = Ctx.Session["AdminLogin"].ToString() + "";
				}
				catch
				{
					s = "false";
				}
				if(s == "true") return true;
				return false;
			}
		}

		/// <summary>
		/// Resolves the application id and creates the configuration object. An empty ApplnId is
		/// first filled from Session["APPID"], and a missing key throws and is swallowed. The
		/// object is built with the id when one is known and without it otherwise. On failure, the
		/// message is written into the response and cc stays null.
		/// </summary>
		private void CreateConfigObject()
		{
			if(ApplnId == "")
			{
				try
				{
					ApplnId = Ctx.Session["APPID"].ToString();
				}
				catch(Exception)
				{
				}
			}

			if(ApplnId == "")
			{
				try
				{
					if(cc == null) cc = new milaVan.Configuration.Config();

				}
				catch(Exception)
				{
					Ctx.Response.Write("Could not create configuration object<br>");
				}
			}
			else
			{
                try
                {
                    if(cc == null) cc = new milaVan.Configuration.Config(ApplnId);
                }
                catch(Exception)
                {
                    Ctx.Response.Write("Could not create configuration object<br>");
                }
             }
		}

		/// <summary>
		/// Runs on each request that builds the control tree. The branch taken depends on
		/// Session["Login"], so the same control renders the login form before login and the menu
		/// after it.
		/// </summary>
		protected override void CreateChildControls()
		{

			CreateConfigObject();

			String s;

			if(FirstPass== true)
			{
				try
				{
					s = ReadConfigInfo();
					// An empty result means success. Error text goes to ShowError, which ends the
					// response.
					if(s != "") ShowError(s);
					else FirstPass = false;
				}
				catch
				{
					ShowError("Unknown Error reading configuration information");
				} 
			}

            
			// A missing session entry casts to null, which is not "true", so a new session gets
			// the login form.
			if((string)Ctx.Session["Login"] != "true")
			{
				Panel pnl = new Panel();
				// ImageButton_OnClick looks up "Panel1" with FindControl to reach the User and
				// Pass boxes, so this ID and those two must stay unchanged.
				pnl.ID = "Panel1";
				// The panel stays hidden while rows are added; the last step of this branch sets
				// its visibility from EnLogin.
				pnl.Visible = false;
				Controls.Add(pnl);

				System.Web.UI.WebControls.Table table = new System.Web.UI.WebControls.Table();
				table.ID = "Table1";
				table.GridLines = GridLines.Both;
				table.HorizontalAlign = System.Web.UI.WebControls.HorizontalAlign.Left;
				table.CellPadding = 0;
				table.CellSpacing = 0;
				table.BorderWidth = BorderWdth;
				table.BackColor = ColorTranslator.FromHtml(BgColor);
				table.BackImageUrl = BgImgUrl;

				pnl.Controls.Add(table);

				//New Row
				pnl.Visible = false;
				TableRow row = new TableRow();

				TableCell cell;
				TextBox tb;
				RequiredFieldValidator val1;
				cell = new TableCell();

				tb = new TextBox();
				// "User" and "Pass" are the targets of the required and regular-expression
				// validators through ControlToValidate.
				tb.ID = "User";
				tb.Font.Size = 8;
				tb.MaxLength = MaxLen;
				tb.Width = 95;
				cell.Controls.Add(tb);

				val1 = new RequiredFieldValidator();
				val1.ID = "Validator1";
				val1.ControlToValidate = "User";
				val1.ErrorMessage = "*";
				val1.Font.Size = 8;
				cell.Controls.Add(val1);

				row.Cells.Add(cell);
				table.Rows.Add(row);
				//New Row
				row = new TableRow();
				cell = new TableCell();

				TextBox tb2;
				RequiredFieldValidator val2;

				tb2 = new TextBox();
				tb2.ID = "Pass";
				tb2.MaxLength = MaxLen;
				tb2.Width = 95;
				tb2.Font.Size = 8;
				tb2.TextMode = TextBoxMode.Password;
				cell.Controls.Add(tb2);

				val2 = new RequiredFieldValidator();
				val2.ID = "Validator2";
				val2.ControlToValidate = "Pass";
				val2.Font.Size = 8;
				val2.ErrorMessage = "*";
				cell.Controls.Add(val2);

				row.Cells.Add(cell);
				table.Rows.Add(row);

				Control cmdBtn;
				String CurrState;
				int i;
				int len;

				cmdBtn = null;
				// PreLoginState picks which modules appear before login. It is compared trimmed
				// and upper-cased with each module's AppState, so "pre " and "PRE" match.
				CurrState = cc.GetConfigItem("PreLoginState");

				len = 0;
				// Modules is null when no configuration was loaded. Length then throws, the
				// message is written, and len stays 0, so no buttons are added.
				try
				{
					len = Modules.Length;
				}
				catch(Exception e)
				{
					System.Web.HttpContext.Current.Response.Write("No Modules defined in the database<BR>");
					System.Web.HttpContext.Current.Response.Write(e.Message + "<BR>");
				}

				// ModuleName + "x" != "x" holds only when ModuleName is neither null nor empty:
				// "Home" gives "Homex", while "" gives "x". The module must also be enabled and
				// match the current state.
				for(i = 0; i < len; i++)
					if(Modules[i].ModuleName + "x" != "x" &&
						Modules[i].AppState.Trim().ToUpper() == CurrState.Trim().ToUpper() &&
						Modules[i].Enabled
						)
					{
						// A module with custom graphics becomes an ImageButton that swaps its src
						// between the two images on hover. Other modules become a PushButton
						// captioned with the module name.
						if(Modules[i].CustomGraphics)
						{
							ImageButton ib;
							ib = new ImageButton();
							
							// Every generated button routes its Command event to
							// ImageButton_OnClick, which finds the module again by CommandName.
							ib.Command += new CommandEventHandler(ImageButton_OnClick);
							// Control IDs are "ImgBtn" plus the module name, so two modules with
							// the same name in the same state would produce duplicate IDs.
							ib.ID = "ImgBtn" + Modules[i].ModuleName;
							ib.CommandName = Modules[i].CommandName;
							ib.Visible = Modules[i].Enabled;
							ib.ImageUrl = Modules[i].MouseOutImage;
							ib.Attributes["onmouseover"] = "this.src='" + Modules[i].MouseOverImage + "';";
							ib.Attributes["onmouseout"] = "this.src='" + Modules[i].MouseOutImage + "';";
							ib.ImageUrl = Modules[i].MouseOutImage; 
							ib.AlternateText = Modules[i].AlternateText;
							cmdBtn = ib;
							
						}
						else
						{
							int TypeOfMenu;
							TypeOfMenu = 1;
							
							if(TypeOfMenu == 1)
							{
								PushButton pb;
								pb = new PushButton();

								pb.Width = _Width;
								pb.Command += new CommandEventHandler(ImageButton_OnClick);
								pb.ID = "ImgBtn" + Modules[i].ModuleName;
								pb.CommandName = Modules[i].CommandName;
								pb.Visible = Modules[i].Enabled;
								pb.Text = Modules[i].ModuleName;
								pb.AlternateText = Modules[i].AlternateText;
								
								cmdBtn = pb;
							}
							else
							{
								LinkButton lb;
								lb = new LinkButton();
								
								lb.Command += new CommandEventHandler(ImageButton_OnClick);
								lb.ID = "ImgBtn" + Modules[i].ModuleName;
								lb.CommandName = Modules[i].CommandName;
								lb.Visible = Modules[i].Enabled;
								
								lb.Text = Modules[i].ModuleName;
								lb.ToolTip = Modules[i].AlternateText; 

								cmdBtn = lb;
							}
						}

						// Assigning through the array element writes into the stored struct
						// itself, so Modules keeps the built control for later use.
						Modules[i].ImgButton = cmdBtn;
						cmdBtn = null;

						row = new TableRow();
						cell = new TableCell();
						cell.Controls.Add(Modules[i].ImgButton);

						row.Cells.Add(cell);
						table.Rows.Add(row);
					}
						
				//New Row
				row = new TableRow();
				cell = new TableCell();

				RegularExpressionValidator r1;
				RegularExpressionValidator r2;

				// Both regex validators start with an empty expression. Only a non-empty
				// configured expression replaces it and enables the validator.
				r1 = new RegularExpressionValidator();
				r1.ID = "RegValidator1";
				r1.ControlToValidate = "User";
				r1.ErrorMessage = "*";
				r1.ValidationExpression = "";
				cell.Controls.Add(r1);

				r2 = new RegularExpressionValidator();
				r2.ID = "RegValidator2";
				r2.ControlToValidate = "Pass";
				r2.ValidationExpression = "";
				r2.ErrorMessage = "*";
				cell.Controls.Add(r2);

				row.Cells.Add(cell);
				table.Rows.Add(row);

				String u;
				u = "";
				try
				{
					// If UIConfig is null, foreach throws, and the catch reports "Invalid
					// Configuration" through ShowError. The "yes" flags are compared after
					// trimming and lower-casing.
					foreach(Config c in UIConfig)
					
					{
						switch(c.ItemName)
						{
							
							case "UserValidationRequired":
							if((c.ItemValue.Trim() + "").ToLower() == "yes")
								val1.Enabled = true;

								break;

							case "LoginValidationRequired":
								if((c.ItemValue.Trim() + "").ToLower() == "yes")
									val2.Enabled = true;
								break;

							case "UserValidationExpression":
								u = c.ItemValue.Trim() + "";
								if(u != "")
								{
									r1.ValidationExpression = u;
									r1.Enabled = true;
								}
								break;

							case "PasswordValidationExpression":
								u = c.ItemValue.Trim() + "";
								if(u != "")
								{
									r2.ValidationExpression = u;
									r2.Enabled = true;
								}
								break;

							case "UserValidationError":
								u = c.ItemValue.Trim() + "";
								if(u != "") r1.ErrorMessage = u;
								break;

							case "PasswordValidationError":
								u = c.ItemValue.Trim() + "";
								if(u != "") r2.ErrorMessage = u;
								break;

							default:
								break;
						}
					}
				}
				catch
				{
					ShowError("Invalid Configuration");
				}
						
				 
				// When EnLogin is false, the whole form is still built but the panel does not
				// render.
				pnl.Visible = EnLogin;

			} 
			else
			{
                // Logged-in branch: the same table layout is built in Panel2, filled only with
                // modules the user's access level allows.
                Panel pnl = new Panel();
                pnl.ID = "Panel2";
                pnl.Visible = false;
                Controls.Add(pnl);

                System.Web.UI.WebControls.Table table = new System.Web.UI.WebControls.Table();
                table.ID = "Table2";
                table.GridLines = GridLines.Both;
                table.HorizontalAlign = System.Web.UI.WebControls.HorizontalAlign.Left;
                table.CellPadding = 1;
                table.CellSpacing = 0;
                table.BorderWidth = BorderWdth;
                table.BackColor = ColorTranslator.FromHtml(BgColor);
                table.BackImageUrl = BgImgUrl;
                pnl.Controls.Add(table);


                String UserAccess;
				int intUserAccess;
				// The Access value stored at login is used as a configuration key; cc maps it to a
				// numeric level. If the lookup or parse fails, the level stays 0.
				UserAccess = Ctx.Session["Access"].ToString();
				intUserAccess = 0;
				try
				{
					intUserAccess = int.Parse(cc.GetConfigItem(UserAccess));
				}
				catch
				{

				}

				String CurrState;
				int i;
				
				// PostLoginState plays the role PreLoginState plays before login.
				CurrState = cc.GetConfigItem("PostLoginState");

				for(i = 0; i < Modules.Length; i++)
					if(Modules[i].ModuleName + "x" != "x" &&
						Modules[i].AppState.Trim().ToUpper() == CurrState.Trim().ToUpper()
						)
					{
						int intMinAccess;

						// The module's MinimumRights is also a configuration key. If its lookup or
						// parse fails, the requirement stays at this large value. Example: a user
						// level of 10 shows a module needing 5 but hides one needing 20.
						intMinAccess = 268435455;
						try
						{
							intMinAccess = int.Parse(cc.GetConfigItem(Modules[i].MinimumRights));
						}
						catch{}

						if(Modules[i].Enabled && intUserAccess >= intMinAccess )
						{
							Control cb;
							cb = null;

							if(Modules[i].CustomGraphics)
							{
								ImageButton ib;
								ib = new ImageButton();
							
								ib.Command += new CommandEventHandler(ImageButton_OnClick);
								ib.ID = "ImgBtn" + Modules[i].ModuleName;
								ib.CommandName = Modules[i].CommandName;
								ib.Visible = Modules[i].Enabled;
								ib.ImageUrl = Modules[i].MouseOutImage;
								ib.Attributes["onmouseover"] = "this.src='" + Modules[i].MouseOverImage + "';";
								ib.Attributes["onmouseout"] = "this.src='" + Modules[i].MouseOutImage + "';";
								ib.ImageUrl = Modules[i].MouseOutImage; 
								ib.AlternateText = Modules[i].AlternateText;
							
								cb = ib;
							}
							else
							{
								int TypeOfMenu;
								TypeOfMenu = 1;
							
								if(TypeOfMenu == 1)
								{
									PushButton pb;
									pb = new PushButton();

									pb.Width = _Width;
									pb.Command += new CommandEventHandler(ImageButton_OnClick);
									pb.ID = "ImgBtn" + Modules[i].ModuleName;
									pb.CommandName = Modules[i].CommandName;
									pb.Visible = Modules[i].Enabled;
									pb.Text = Modules[i].ModuleName;
									pb.AlternateText = Modules[i].AlternateText;
								
									cb = pb;
								}
								else
								{
									LinkButton lb;
									lb = new LinkButton();
								
									lb.Command += new CommandEventHandler(ImageButton_OnClick);
									lb.ID = "ImgBtn" + Modules[i].ModuleName;
									lb.CommandName = Modules[i].CommandName;
									lb.Visible = Modules[i].Enabled;
								
									lb.Text = Modules[i].ModuleName;
									lb.ToolTip = Modules[i].AlternateText; 

									cb = lb;
								}
							}

							Modules[i].ImgButton = cb;
							cb = null;

							TableRow row2;
							TableCell cell2;

							row2 = new TableRow();
							cell2 = new TableCell();
							cell2.Controls.Add(Modules[i].ImgButton);

							row2.Cells.Add(cell2);
							table.Rows.Add(row2);
							// Visibility is set only when a module passes the filter, so if none
							// passes, Panel2 stays hidden whatever EnMenu is.
							pnl.Visible = EnMenu;
						}
					}
			}

			if(this.Page.IsPostBack)
			{
			}
		}


		/// <summary>
		/// Linear search of a name/value array, so with duplicate names the first match wins. Both
		/// a missing name and a null array, caught by the try, give "".
		/// </summary>
		private string GetConfigItem(Config[] cfg, string ColName)
		{
			try
			{
				foreach(Config c in cfg)
					if(c.ItemName == ColName) return c.ItemValue;
			}
			catch{return "";}

			return "";
		}

		/// <summary>
		/// Compares the user's numeric level with the level configured under InAccess, using the
		/// same lookups and fallbacks as the menu filter. A missing Access entry becomes the key ""
		/// and usually level 0.
		/// </summary>
		public bool CheckAccess(string InAccess)
		{
			String UserAccess;
			int intUserAccess;

			UserAccess = Ctx.Session["Access"] + "";
			intUserAccess = 0;
			try
			{
				intUserAccess = int.Parse(cc.GetConfigItem(UserAccess));
			}
			catch
			{
				intUserAccess = 0;
			}

			int intMinAccess;

			intMinAccess = 268435455;
			try
			{
				intMinAccess = int.Parse(cc.GetConfigItem(InAccess));
			}
			catch
			{
				intMinAccess = 268435455;
			}

			if(intUserAccess >= intMinAccess ) return true;
			return false;
		}

		/// <summary>
		/// Reports admin only when the session is logged in and the trimmed Access value equals the
		/// trimmed AdminId setting. An empty AdminId never matches.
		/// </summary>
		public bool IsAdmin()
		{
			String sLogin;
			
			sLogin = HttpContext.Current.Session["login"] + "";
			
			if(sLogin == "true")
			{
				string sAccess;
				sAccess = HttpContext.Current.Session["Access"] + "";
				
				sAccess = sAccess.Trim();
				if(sAccess != "")
				{
					string sAdmin;
					sAdmin = cc.GetConfigItem("AdminId");
					sAdmin = sAdmin.Trim();
						
					if(sAdmin == "") return false;
					else if(sAdmin == sAccess) return true;
					return false;
				}
				else return false;
			}
			else return false;
		}

		private void ImageButton1_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
		}

		/// <summary>
		/// Shared Command handler for every generated button. It first finds the module whose
		/// CommandName matches, then treats the command as login, logout or a plain navigation.
		/// </summary>
		private void ImageButton_OnClick(object Source, CommandEventArgs e) 
		{
			String s;
			s = e.CommandName;
			Module m;
			m = new Module("");

			// Matching ignores case and skips modules with empty command names. With no match, m
			// keeps its empty Hyperlink, so no redirect happens.
			foreach(Module n in Modules)
				if(n.CommandName + "x" != "x" && s.ToLower() == n.CommandName.ToLower())
				{
					m = n;
					break;
				}
			

			String sLogin;
			sLogin = cc.GetConfigItem("LoginCommand");

			String sLogout;
			sLogout = cc.GetConfigItem("LogoutCommand");

			// The login and logout commands are compared case-sensitively with the clicked
			// command, unlike the module lookup above: "Login" does not match "login".
			if(s == sLogin)
			{
				Panel p;
				TextBox T1;
				TextBox T2;

				// Panel1 exists only when this request built the login form, that is, when
				// Session["Login"] was not "true".
				p = (Panel) FindControl("Panel1");
				T1 = (TextBox) p.FindControl("User");
				T2 = (TextBox) p.FindControl("Pass");
 
				if(Page.IsValid)
				{
					String EncryptDb;
					String DataSource = "", DbType, Param;
					// An EncryptDb value of "yes" selects the two-argument lookup for MemberDb;
					// otherwise the plain lookup is used.
					EncryptDb = cc.GetConfigItem("EncryptDb");
					DataSource = "";
					if(EncryptDb.Trim().ToLower() == "yes")
						DataSource = cc.GetConfigItem("MemberDb", true);
					else
						DataSource = cc.GetConfigItem("MemberDb");
					
					DbType = cc.GetConfigItem("DbType");
					// InactiveId names an Access value that is refused. A matching account,
					// compared case-insensitively after trimming, fails like a wrong password.
					Param = cc.GetConfigItem("InactiveId");

					switch(DbType.ToUpper().Trim())
					{
							
						case "SQLCLIENT":
							string Access;
							int MemberId;

							MemberId = 0;
							// Returns the user's Access value and sets MemberId by reference. A
							// null or empty result means the credentials did not validate.
							Access = ValidateUserSqlClient(DataSource, T1.Text, T2.Text, ref MemberId);
							if(Access + "x" != "x" && Access.ToUpper().Trim() != Param.ToUpper().Trim())
							{
								// These keys drive the next request: CreateChildControls switches
								// to the menu, and IsLogin, UserId, CheckAccess and IsAdmin read
								// them.
								Ctx.Session["UserID"] = T1.Text;
								Ctx.Session["Password"] = T2.Text;
								Ctx.Session["Login"] = "true";
								Ctx.Session["Access"] = Access;
								Ctx.Session["Mid"] = MemberId;
								SaveLog(T1.Text, Access);

 								// IsAdmin reads the Login and Access entries, so it must run after
 								// they are stored.
 								if(IsAdmin()) Ctx.Session["AdminLogin"] = "true";

								// Passing false to Redirect does not end the response, so the rest
								// of the page lifecycle still runs.
								if(m.Hyperlink != "") Ctx.Response.Redirect(m.Hyperlink, false);
							}
							else ShowError("Invalid UserID or Password");
							break;
						
						case "OLEDB":
							string Access2;
							int MemberId2;

							MemberId2 = 0;
							Access2 = ValidateUserOleDb(DataSource, T1.Text, T2.Text, ref MemberId2);
							if(Access2 + "x" != "x" && Access2.ToUpper().Trim() != Param.ToUpper().Trim())
							{
								Ctx.Session["UserID"] = T1.Text;
								Ctx.Session["Password"] = T2.Text;
								Ctx.Session["Login"] = "true";
								Ctx.Session["Access"] = Access2;
								Ctx.Session["Mid"] = MemberId2;
								SaveLog(T1.Text, Access2);

								if(IsAdmin()) Ctx.Session["AdminLogin"] = "true";

								if(m.Hyperlink != "") 
								{
									try
									{
										Ctx.Response.Redirect(m.Hyperlink, false);
									}
									catch(Exception ex)
									{
										ShowError(ex.Message);
									}
								}
							}
							else ShowError("Invalid UserID or Password");
							break;

						case "FILE":
							// For the file source, success is an empty return, and the access
							// value comes back by reference. This branch stores no Mid and writes
							// no log entry.
							string Access3;

							Access3 = "";
							if(ValidateUser(DataSource, T1.Text, T2.Text, ref Access3) == "")
							{
								Ctx.Session["UserID"] = T1.Text;
								Ctx.Session["Password"] = T2.Text;
								Ctx.Session["Login"] = "true";
								Ctx.Session["Access"] = Access3;

								if(IsAdmin()) Ctx.Session["AdminLogin"] = "true";
							
								if(m.Hyperlink != "") 
								{
									try
									{
										Ctx.Response.Redirect(m.Hyperlink, false);
									}
									catch
									{
									}
								}
							}
							else ShowError("Invalid UserID or Password");
							break;
						
						default:
							break;
					}
				}
				else Page.Validate();
			}
			else if(s == sLogout)
			{
				try
				{
					// Each key is first blanked and then removed, so any later read sees it as
					// missing.
					Ctx.Session["UserID"] = "";
					Ctx.Session["Password"] = "";
					Ctx.Session["Login"] = "";
					Ctx.Session["Access"] = "";
					Ctx.Session["AdminLogin"] = "";

					if(IsAdminLogin) Ctx.Session["AdminLogin"] = "";
					Ctx.Session.Remove("AdminLogin");
					Ctx.Session.Remove("UserID");
					Ctx.Session.Remove("Login");
					Ctx.Session.Remove("Password");
					Ctx.Session.Remove("Access");

					if(m.Hyperlink != "") 
					{
						try
						{
							Ctx.Response.Redirect(m.Hyperlink, false);
						}
						catch
						{
						}
					}
				}
				catch{}
			}
			else
			{
				// Any other command simply navigates to the module's link, when one is set.
				if(m.Hyperlink != "") 
				{
					try
					{
						Ctx.Response.Redirect(m.Hyperlink, false);
					}
					catch
					{
						ShowError("Invalid UserID or Password");
					}
				}
			}
		}

		/// <summary>
		/// Reports an error and ends the response on every path. When UIConfig has an ErrorPage, it
		/// redirects there with the URL-encoded text in ErrMsg. When UIConfig is not loaded,
		/// GetConfigItem returns "" and the text is written inline.
		/// </summary>
		private void ShowError(string err)
		{
			try
			{
				string pg;
				pg = GetConfigItem(UIConfig, "ErrorPage");
				if(pg.Trim() != "")
				{
					Ctx.Response.Redirect(pg + "?ErrMsg=" + Ctx.Server.UrlEncode(err), false);
					Ctx.Response.End();
				}
				else
				{
					Ctx.Response.Write(err + "<br>");
					Ctx.Response.End();
				}
			}
			catch
			{
				Ctx.Response.Write(err + "<br>");
				Ctx.Response.End();
			}
			
		}
 
		/// <summary>
		/// CfgDbType selects the source, and each source loads Modules, then ui, then Login,
		/// stopping at the first error. The SQL Server and OLE DB branches call ShowError
		/// themselves, while the file branch only returns the text. An empty connection string for
		/// OLE DB or file, or an unknown type, returns "" with the arrays left unloaded.
		/// </summary>
		private string ReadConfigInfo()
		{
			String e = "";

			try
			{
				switch(cc.CfgDbType.ToUpper().Trim())
				{
					case "SQLCLIENT":
						string SqlString;
						SqlString = cc.CfgDbString;

						if(SqlString == "")
						{
							ShowError("Configuration database not configured<br>");
							return "Configuration database not configured";
						}

						e = GetModuleConfigSqlClient(SqlString, "Modules", "", ref Modules);
						if(e != "")
						{
							ShowError(e + "<br>");
							return e;
						}

						e = GetConfigSqlClient(SqlString, "ui", "", ref UIConfig);
						if(e != "")
						{
							ShowError(e + "<br>");
							return e;
						}

						e = GetConfigSqlClient(SqlString, "Login", "", ref LoginConfig);
						if(e != "")
						{
							ShowError(e + "<br>");
							return e;
						}
						return "";
						
					case "OLEDB":
						string OleDbString;
						OleDbString = cc.CfgDbString;

						if(OleDbString != "")
						{
							e = GetModuleConfigOleDb(OleDbString, "Modules", "", ref Modules);
							if(e != "")
							{
								ShowError(e + "<br>");
								return e;
							}

							e = GetConfig(OleDbString, "ui", "", ref UIConfig);
							if(e != "")
							{
								ShowError(e + "<br>");
								return e;
							}

							e = GetConfig(OleDbString, "Login", "", ref LoginConfig);
							if(e != "")
							{
								ShowError(e + "<br>");
								return e;
							}
							return "";
						}
						break;

					case "FILE":
						string CfgFile;
						CfgFile = "";

                        if (ApplnId + "x" == "x")
                            CfgFile = cc.CfgDbString;
						else
							CfgFile = cc.CfgDbString;

						if(CfgFile != "")
						{
							
							// The file source is read with the OLE DB-based loaders
							// GetModuleConfig and GetConfig.
							e = GetModuleConfig(CfgFile, "Modules", "", ref Modules);
							if(e != "") return e;

							e = GetConfig(CfgFile, "ui", "", ref UIConfig);
							if(e != "") return e;

							e = GetConfig(CfgFile, "Login", "", ref LoginConfig);
							if(e != "") return e;

							return "";
						}
						break;

					default:
						break;
				}
			}
			catch
			{
				return "Unknown error reading config information";
			}

			return "";
		}

		/// <summary>
		/// Loads a name/value table in two passes: a COUNT query sizes the array, then a select
		/// fills it. For example, tbl "ui" with an empty cond gives "select Count (*) from ui ".
		/// CfgArray is replaced only on success; on any exception, the connection is closed and the
		/// message returned. More rows than counted raise an index error, which is caught the same
		/// way.
		/// </summary>
		private string GetConfigSqlClient(string cString, string tbl, string cond, ref Config[] CfgArray)
		{
			SqlConnection cn = new SqlConnection(cString);

			int rcount;
			rcount = 0;
			

			try
			{
				String sqlCount;

				cn.Open();

				sqlCount = "select Count (*) from " + tbl + " " + cond;
				SqlCommand cmd1 = new SqlCommand(sqlCount, cn);

				SqlDataReader reader1 = cmd1.ExecuteReader();

				while(reader1.Read())
					rcount = reader1.GetInt32(0);

				reader1.Close();
			}
			catch(Exception e)
			{
				cn.Close();
				return e.Message; 
			}

			Config[] Cfg = new Config[rcount];


			int i;
			i = 0;
			try
			{
				String sqlQry;
		

				sqlQry = "select * from " + tbl + " " + cond;
				SqlCommand cmd2 = new SqlCommand(sqlQry, cn);
				SqlDataReader reader2 = cmd2.ExecuteReader();

				while(reader2.Read())
				{
					int j;
					j = 0;
					for(j = 0; j < reader2.FieldCount; j++)
					{
						string colName;
						colName = reader2.GetName(j);
						switch(colName)
						{
							case "ItemName":
								// NULL columns become "", so lookups never return null for a row
								// that was read.
								if(!reader2.IsDBNull(j)) Cfg[i].ItemName = reader2.GetString(j) + "";
								else Cfg[i].ItemName = "";
								break;
							case "ItemValue":
								if(!reader2.IsDBNull(j)) Cfg[i].ItemValue = reader2.GetString(j) + "";
								else Cfg[i].ItemValue = "";
								break;
							
							default:
								break;
						}
					}
					i++;
				}

				reader2.Close();
			}
			catch(Exception e)
			{
				cn.Close();
				return e.Message; 
			}


			rcount = i;
			cn.Close();
			CfgArray = Cfg;
			return "";
		}

		/// <summary>
		/// OLE DB version of GetConfigSqlClient with the same two-pass sizing. Column names are
		/// matched case-sensitively here.
		/// </summary>
		private string GetConfig(string dbString, string tbl, string cond, ref Config[] CfgArray)
		{
			OleDbConnection cn = new OleDbConnection(dbString);

			int rcount;
			rcount = 0;
			

			try
			{
				String sqlCount;

				cn.Open();

				sqlCount = "select Count (*) from " + tbl + " " + cond;
				OleDbCommand cmd1 = new OleDbCommand(sqlCount, cn);

				OleDbDataReader reader1 = cmd1.ExecuteReader();

				while(reader1.Read())
					rcount = reader1.GetInt32(0);

				reader1.Close();
			}
			catch(Exception e)
			{
				cn.Close();
				return e.Message; 
			}

			Config[] Cfg = new Config[rcount];


			int i;
			i = 0;
			try
			{
				String sqlQry;
		

				sqlQry = "select * from " + tbl + " " + cond;
				OleDbCommand cmd2 = new OleDbCommand(sqlQry, cn);
				OleDbDataReader reader2 = cmd2.ExecuteReader();

				while(reader2.Read())
				{
					int j;
					j = 0;
					for(j = 0; j < reader2.FieldCount; j++)
					{
						string colName;
						colName = reader2.GetName(j);
						switch(colName)
						{
							case "ItemName":
								if(!reader2.IsDBNull(j)) Cfg[i].ItemName = reader2.GetString(j) + "";
								else Cfg[i].ItemName = "";
								break;
							case "ItemValue":
								if(!reader2.IsDBNull(j)) Cfg[i].ItemValue = reader2.GetString(j) + "";
								else Cfg[i].ItemValue = "";
								break;
							
							default:
								break;
						}
					}
					i++;
				}

				reader2.Close();
			}
			catch(Exception e)
			{
				cn.Close();
				return e.Message; 
			}


			rcount = i;
			cn.Close();
			CfgArray = Cfg;
			return "";
		}

		/// <summary>
		/// Loads module rows ordered by TagOrder, which sets the order of the button rows. Each row
		/// starts from new Module(""), so absent columns stay empty. The per-column try swallows
		/// type errors: a NULL ModuleEnabled, for example, leaves Enabled false.
		/// </summary>
		private string GetModuleConfigSqlClient(string cString, string tbl, string cond, ref Module[] ModuleArray)
		{
			SqlConnection cn = new SqlConnection(cString);

			int rcount;
			rcount = 0;
			

			try
			{
				String sqlCount;

				cn.Open();

				sqlCount = "select Count (*) from " + tbl + " " + cond;
				SqlCommand cmd1 = new SqlCommand(sqlCount, cn);

				SqlDataReader reader1 = cmd1.ExecuteReader();

				while(reader1.Read())
					rcount = reader1.GetInt32(0);

				reader1.Close();
			}
			catch(Exception e)
			{
				cn.Close();
				return e.Message; 
			}

			Module[] Cfg = new Module[rcount];


			int i;
			i = 0;
			try
			{
				String sqlQry;
		

				sqlQry = "select * from " + tbl + " " + cond + " order by  TagOrder asc";
				SqlCommand cmd2 = new SqlCommand(sqlQry, cn);
				SqlDataReader reader2 = cmd2.ExecuteReader();

				while(reader2.Read())
				{
					Cfg[i] = new Module("");
					int j;
					j = 0;
					for(j = 0; j < reader2.FieldCount; j++)
					{
						string colName;
						colName = reader2.GetName(j);
						try
						{
							
						switch(colName)
						{
							case "ModuleName":
								Cfg[i].ModuleName = reader2.GetString(j);
								break;

							case "CommandName":
								Cfg[i].CommandName = reader2.GetString(j);
								break;

							case "ModuleEnabled":
								Cfg[i].Enabled = reader2.GetBoolean(j);
								break;

							case "CustomGraphics":
								Cfg[i].CustomGraphics = reader2.GetBoolean(j);
								break;

							case "MouseOutBtn":
								Cfg[i].MouseOutImage = reader2.GetString(j);
								break;

							case "MouseOverBtn":
								Cfg[i].MouseOverImage = reader2.GetString(j);
								break;

							case "AlternateText":
								Cfg[i].AlternateText = reader2.GetString(j);
								break;

							case "ModuleLink":
								Cfg[i].Hyperlink = reader2.GetString(j);
								break;
							
							case "DisplayState":
								Cfg[i].AppState = reader2.GetString(j);
								break;
							
							case "MinimumRights":
								Cfg[i].MinimumRights = reader2.GetString(j);
								break;

							default:
								break;
						}
							}
							catch{}
					}
					i++;
				}

				reader2.Close();
			}
			catch(Exception e)
			{
				cn.Close();
				return e.Message; 
			}


			rcount = i;
			cn.Close();
			ModuleArray = Cfg;
			return "";
		}

		/// <summary>
		/// OLE DB version of GetModuleConfigSqlClient. Column names are lower-cased first, so
		/// "ModuleName" and "MODULENAME" both match.
		/// </summary>
		private string GetModuleConfigOleDb(string dbString, string tbl, string cond, ref Module[] ModuleArray)
		{
			OleDbConnection cn = new OleDbConnection(dbString);

			int rcount;
			rcount = 0;
			

			try
			{
				String sqlCount;

				cn.Open();

				sqlCount = "select Count (*) from " + tbl + " " + cond;
				OleDbCommand cmd1 = new OleDbCommand(sqlCount, cn);

				OleDbDataReader reader1 = cmd1.ExecuteReader();

				while(reader1.Read())
					rcount = reader1.GetInt32(0);

				reader1.Close();
			}
			catch(Exception e)
			{
				cn.Close();
				return e.Message; 
			}

			Module[] Cfg = new Module[rcount];


			int i;
			i = 0;
			try
			{
				String sqlQry;
		

				sqlQry = "select * from " + tbl + " " + cond + " order by  TagOrder asc";
				OleDbCommand cmd2 = new OleDbCommand(sqlQry, cn);
				OleDbDataReader reader2 = cmd2.ExecuteReader();

				while(reader2.Read())
				{
					Cfg[i] = new Module("");
					int j;
					j = 0;
					for(j = 0; j < reader2.FieldCount; j++)
					{
						string colName;
						colName = reader2.GetName(j);
						try
						{
							
						switch(colName.ToLower())
						{
							case "modulename":
								Cfg[i].ModuleName = reader2.GetString(j);
								break;

							case "commandname":
								Cfg[i].CommandName = reader2.GetString(j);
								break;

							case "moduleenabled":
								Cfg[i].Enabled = reader2.GetBoolean(j);
								break;

							case "customgraphics":
								Cfg[i].CustomGraphics = reader2.GetBoolean(j);
								break;

							case "mouseoutbtn":
								Cfg[i].MouseOutImage = reader2.GetString(j);
								break;

							case "mouseoverbtn":
								Cfg[i].MouseOverImage = reader2.GetString(j);
								break;

							case "alternatetext":
								Cfg[i].AlternateText = reader2.GetString(j);
								break;

							case "modulelink":
								Cfg[i].Hyperlink = reader2.GetString(j);
								break;
							
							case "displaystate":
								Cfg[i].AppState = reader2.GetString(j);
								break;
							
							case "minimumrights":
								Cfg[i].MinimumRights = reader2.GetString(j);
								break;

							default:
								break;
						}
							}
							catch{}
					}
					i++;
				}

				reader2.Close();
			}
			catch(Exception e)
			{
				cn.Close();
				return e.Message; 
			}


			rcount = i;
			cn.Close();
			ModuleArray = Cfg;

			return "";
		}


		/// <summary>
		/// Writes one SessionLog row after a successful login. The values go in as parameters in a
		/// fixed order, which the positional OLE DB placeholders depend on. DbType is compared
		/// exactly here, so "sqlclient" in lower case writes nothing. Returns null after a write or
		/// for an unknown type, and otherwise "Insert Failed" or the exception message.
		/// </summary>
		private string SaveLog(string MemberID, string Access)
		{
			string[] FldVal;

			string InsertQuery;
			string DataSource, DbType;

			try
			{
				FldVal = new string[6];

				FldVal[0] = ApplnId + "";
				FldVal[1] = MemberID + "";
				FldVal[2] = Access + "";

				FldVal[3] = System.Web.HttpContext.Current.Request.ServerVariables["REMOTE_HOST"] + "";
				FldVal[4] = System.Web.HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"] + "";

				// Formatted with the server's current culture, so the stored text follows its date
				// format.
				FldVal[5] = DateTime.Now.ToString();
			}
			catch
			{
				FldVal = new string[] { "", "", "", "", "", "" };
			}

			InsertQuery = "insert into SessionLog (ApplnId,MemberId,Access,IpAddress,Agent,Dt )";
           
			String EncryptDb;
			EncryptDb = cc.GetConfigItem("EncryptDb");
			DataSource = "";
			if(EncryptDb.Trim().ToLower() == "yes")
				DataSource = cc.GetConfigItem("LogDb", true);
			else
				DataSource = cc.GetConfigItem("LogDb");
			
			DbType = cc.GetConfigItem("DbType");

			switch(DbType)
			{
				case "OLEDB":
                    OleDbConnection cn = new OleDbConnection(DataSource);

					try
					{
						cn.Open();

						OleDbCommand n = new OleDbCommand(InsertQuery + " values (?,?,?,?,?,? )", cn);
						for(int p = 0; p < FldVal.Length; p++)
							n.Parameters.AddWithValue("@p" + p, FldVal[p]);
						OleDbDataReader rs = n.ExecuteReader();
						rs.Close();

						// RecordsAffected is read after Close, when its value is final; zero rows
						// counts as failure.
						if(rs.RecordsAffected == 0) return "Insert Failed";
					}
					catch(Exception e)
					{
						cn.Close();
						return e.Message;
					}

					cn.Close();
					break;

				case "SQLCLIENT":
					SqlConnection sqlcn = new SqlConnection(DataSource);

					try
					{
						sqlcn.Open();

						SqlCommand sqln = new SqlCommand(InsertQuery + " values (@p0,@p1,@p2,@p3,@p4,@p5 )", sqlcn);
						for(int p = 0; p < FldVal.Length; p++)
							sqln.Parameters.AddWithValue("@p" + p, FldVal[p]);
						SqlDataReader rs = sqln.ExecuteReader();
						rs.Close();

						if(rs.RecordsAffected == 0) return "Insert Failed";
					}
					catch(Exception e)
					{
						sqlcn.Close();
						return e.Message;
					}

					sqlcn.Close();
					break;

				default:
					break;
			}
			return null;
		}
		/// <summary>
		/// Like GetModuleConfigOleDb, but without the per-row reset and the per-column try. Any
		/// NULL or type mismatch therefore aborts the whole load with the exception message, and
		/// absent columns leave those fields null rather than "".
		/// </summary>
		private string GetModuleConfig(string dbString, string tbl, string cond, ref Module[] ModuleArray)
		{
			OleDbConnection cn = new OleDbConnection(dbString);

			int rcount;
			rcount = 0;
			

			try
			{
				String sqlCount;

				cn.Open();

				sqlCount = "select Count (*) from " + tbl + " " + cond;
				OleDbCommand cmd1 = new OleDbCommand(sqlCount, cn);

				OleDbDataReader reader1 = cmd1.ExecuteReader();

				while(reader1.Read())
					rcount = reader1.GetInt32(0);

				reader1.Close();
			}
			catch(Exception e)
			{
				cn.Close();
				return e.Message; 
			}

			Module[] Cfg = new Module[rcount];


			int i;
			i = 0;
			try
			{
				String sqlQry;
		

				sqlQry = "select * from " + tbl + " " + cond + " order by  TagOrder asc";
				OleDbCommand cmd2 = new OleDbCommand(sqlQry, cn);
				OleDbDataReader reader2 = cmd2.ExecuteReader();

				while(reader2.Read())
				{
					int j;
					j = 0;
					for(j = 0; j < reader2.FieldCount; j++)
					{
						string colName;
						colName = reader2.GetName(j);
						switch(colName.ToLower())
						{
							case "modulename":
								Cfg[i].ModuleName = reader2.GetString(j);
								break;

							case "commandname":
								Cfg[i].CommandName = reader2.GetString(j);
								break;

							case "moduleenabled":
								Cfg[i].Enabled = reader2.GetBoolean(j);
								break;

							case "customgraphics":
								Cfg[i].CustomGraphics = reader2.GetBoolean(j);
								break;

							case "mouseoutbtn":
								Cfg[i].MouseOutImage = reader2.GetString(j);
								break;

							case "mouseoverbtn":
								Cfg[i].MouseOverImage = reader2.GetString(j);
								break;

							case "alternatetext":
								Cfg[i].AlternateText = reader2.GetString(j);
								break;

							case "modulelink":
								Cfg[i].Hyperlink = reader2.GetString(j);
								break;
							
							case "displaystate":
								Cfg[i].AppState = reader2.GetString(j);
								break;
							
							case "minimumrights":
								Cfg[i].MinimumRights = reader2.GetString(j);
								break;

							default:
								break;
						}
					}
					i++;
				}

				reader2.Close();
			}
			catch(Exception e)
			{
				cn.Close();
				return e.Message; 
			}


			rcount = i;
			cn.Close();
			ModuleArray = Cfg;
			return "";
		}
	}
}
