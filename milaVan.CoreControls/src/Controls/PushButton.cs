/*
 * Wraps a Web Forms Button in a composite control, holding colors, font and text until
 * CreateChildControls copies them onto the inner button and widens it to fit the measured text.
 * Command events bubbling up from the inner button reach OnBubbleEvent and are re-raised as this
 * control's Command event, while Click is raised through RaisePostBackEvent. Width also resizes
 * the inner button directly when set.
 */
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
		private System.Web.UI.WebControls.Button button = new System.Web.UI.WebControls.Button();			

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
			// Only CommandEventArgs count as handled, and returning true stops the event from
			// bubbling further up to parent controls.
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
					// An unknown name does not throw here; it yields a color with that name and
					// zero ARGB, so the fallback covers only exceptions.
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
				button.Width= Unit.Pixel(_Width);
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
		public String ForeColor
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
					// The font is rebuilt at the current size, and the FontSize setter keeps the
					// current name, so the two setters can run in either order.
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
			if (button == null) button = new System.Web.UI.WebControls.Button();
			button.BackColor = bgColor; 
			button.ForeColor = fgColor;
			button.Font.Size = FontUnit.Point(_FontSize);
			// Figure out the appropriate size of the button.
			Bitmap b = new Bitmap(1,1);
			Graphics g = Graphics.FromImage(b);
			SizeF  s  = g.MeasureString(_Text , _Font);
			int h = (int)s.Width ;
			// The width never drops below the text width. For example, with _Width 0 and text
			// measured 73.4 wide, _Width becomes 73, while a _Width of 120 stays 120.
			_Width= Math.Max(_Width,h);
						
			g.Dispose();
			b.Dispose();
			
			// Set up the control.
			button.Width = Unit.Pixel(h);
			// This overrides the previous line, so the larger of the two widths wins.
			button.Width = Unit.Pixel(_Width);
			button.CausesValidation = true;
			button.BorderColor = bgColor;
			button.BorderWidth = Unit.Pixel(0);

			button.Text = Text;
			button.CommandName = _Command;
			button.Enabled = true ;
			button.ToolTip = AlternateText;

			// Wire up the events.
			this.button.Click += new System.EventHandler(this.button_Click);
			// Button raises Command and then bubbles it, which is how OnBubbleEvent receives it.
			this.button.Command += new System.Web.UI.WebControls.CommandEventHandler(this.button_Command);

			// Publish the button.			
			this.Controls.Add(button);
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
			// Raises Click with empty arguments, independent of the inner button's own Click.
			OnClick(EventArgs.Empty);
		}

		// The method that is attached to the event delegate.
		private void button_Click(object sender,System.EventArgs e)
		{
		}

		// The method that is attached to the event delegate.
		private void button_Command(object sender, System.Web.UI.WebControls.CommandEventArgs e)
		{
		}
	}
}
