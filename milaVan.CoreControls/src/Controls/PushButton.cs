using System;
using System.ComponentModel;
using System.Drawing;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace milaVan.CoreControls
{
	[
	DefaultProperty("text"), 
	PersistChildren(true),
	ToolboxData("<{0}:PushButton runat=server></{0}:PushButton>")
	]
	public class PushButton:Control, INamingContainer
	{
		private String _Text="";
		private Int32  _Width=0;
		private String _Command   = "";
		private String _AlternateText = "";
		private System.Web.UI.WebControls.Button img = new System.Web.UI.WebControls.Button();			

		private Color bgColor;
		private Color fgColor;
		private Font  _Font;
		private int _FontSize = 12;
		//Events
		public event EventHandler Click;
		public event CommandEventHandler Command;

		//Method to Bubble The event
		protected override bool OnBubbleEvent(object source,EventArgs e)
		{
			bool handled =false;
			if(e is CommandEventArgs)
			{
				CommandEventArgs ce= (CommandEventArgs)e;
				OnCommand(ce);
				handled=true;
			}
			return handled;
		}

		//Contructor
		public PushButton()
		{
			bgColor = Color.Brown;
			fgColor = Color.White;
			_Font   = new Font("Garamond",12);
			_Text   = "No Text";
			_FontSize = 12;
		}	
	

		[
			Category ("Appearance"),
			Bindable(true),
			DefaultValue("")
		]
		public String BackColor
		{
			get { return bgColor.Name;}
			set
			{
				try
				{
					bgColor = Color.FromName(value);
				}
				catch(Exception)
				{
					bgColor = Color.Brown;
				}
			}
		}

		public Int32 Width
		{
			get { return _Width;}
			set
			{
				_Width=value;
				img.Width= Unit.Pixel(_Width);
			}
		}

		public String CommandName
		{
			get		{	return _Command;		}
			set		{	_Command = value;		}
		}
				
		public String AlternateText
		{
			get		{	return _AlternateText ;		}
			set		{			_AlternateText = value;		}
		}
		[
			Category ("Appearance"),
			Bindable(true),
			DefaultValue(""),
			Browsable(false)
		]
		public String Foreolor
		{
			get { return fgColor.Name;}
			set
			{
				try
				{
					fgColor = Color.FromName(value);
				}
				catch(Exception)
				{
					fgColor = Color.White;
				}
			}
		}
		[
			Category ("Appearance"),
			Bindable(true),
			DefaultValue(""),
			Browsable(false)
		]
		public String Font
		{
			get	{	return _Font.Name;}
			set	
			{
				try
				{
					_Font = new Font(value,_FontSize);
				}
				catch(Exception)
				{
					_Font = new Font("Garamond",12);
				}
			}
		}

		public Int32 FontSize
		{
			get	{	return _FontSize;}
			set	{	_FontSize = value; _Font = new Font(_Font.Name,_FontSize);}
		}

		[
			Category ("Appearance"),
			Bindable(true),
			DefaultValue(""),
			Browsable(false)
		]
		public String Text
		{
			get {	return _Text;}
			set	{	_Text = value;}
		}
		// Member functions
		protected override void CreateChildControls()
		{
			if (img == null) img = new System.Web.UI.WebControls.Button();
			img.BackColor = bgColor; 
			img.ForeColor = fgColor;
			img.Font.Size = FontUnit.Point(_FontSize);
			// Figure out the appropriate size of the button.
			Bitmap b = new Bitmap(1,1);
			Graphics g = Graphics.FromImage(b);
			SizeF  s  = g.MeasureString(_Text , _Font);
			int h = (int)s.Width ;
			int k =(int)s.Height;
			_Width= Math.Max(_Width,h);
						
			g.Dispose();
			b.Dispose();
			
			// Set up the control.
			img.Width = Unit.Pixel(h);
			img.Width = Unit.Pixel(_Width);
			img.CausesValidation = true;
			img.BorderColor = bgColor;
			img.BorderWidth = Unit.Pixel(0);

			img.Text = Text;
			img.CommandName = _Command;
			img.Enabled = true ;
			img.ToolTip = AlternateText;

			// Wire up the events.
			this.img.Click += new System.EventHandler(this.img_Click);
			this.img.Command += new System.Web.UI.WebControls.CommandEventHandler(this.img_Command);

			// Publish the button.			
			this.Controls.Add(img);
		}
		
		protected virtual void OnClick(EventArgs  e)
		{
			if (Click != null) Click(this,e);
		}

		protected virtual	void OnCommand(CommandEventArgs e)
		{
			if (Command != null) Command (this,e);
		}

		public void RaisePostBackEvent(string eventArgument)
		{
			OnClick(EventArgs.Empty);
		}

		// The method that is attached to the event delegate.
		private void img_Click(object sender,System.EventArgs e)
		{
		}

		// The method that is attached to the event delegate.
		private void img_Command(object sender, System.Web.UI.WebControls.CommandEventArgs e)
		{
		}
	}
}
