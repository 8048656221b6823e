using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace WinForms.Controls
{
	// Control that extends the standard ProgressBar to allow the display of a percentage
	[Description("Control that extends the System.Windows.Forms.ProgressBar with the ability to overlay the percentage.")]
	[DefaultProperty("PercentageVisible")]	// The PercentageVisible is shown as the default in properties.	
	[DefaultEvent("PercentageVisibleChanged")]	// The PercentageVisibleChanged is the default event
	public class ProgressBarWithPercentage : System.Windows.Forms.ProgressBar
	{ 
		const int WM_PAINT = 0xf; //Message id telling Windows to paint the control.

		private Color overlayColor;
		private Boolean percentageVisible;
		private StringFormat stringFormat;

		// Raised when the visibility of the percentage text is changed.
		[ Description("Raised when the visibility of the percentage text is changed."),
		  Category("Property Changed") ] // Show the event in the property category.
		public event EventHandler PercentageVisibleChanged;

		public ProgressBarWithPercentage()
		{
			overlayColor = Color.White;
			stringFormat = new StringFormat();
			percentageVisible = true;
			stringFormat.Alignment = StringAlignment.Center;
			stringFormat.LineAlignment = StringAlignment.Center;
			this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
		}

		// Holds the color used to draw the percent text.
		[Description("The Color that is used to draw the text over a filled section of the progress bar."),
		 Category("Appearance"), // Show in appearance section.        
		 DefaultValue(typeof(Color), "White")]	// Default overlayColor is white.	
		public Color OverlayColor
		{
			get
			{
				return overlayColor;
			}
			set
			{
				if (overlayColor != value)
				{
					overlayColor = value;
				}
			}
		}

		// The color to draw the percentage text
		public Color TextColor { get; set; } = Color.Black;

		// Indicates if the percentage should be visible
		[Description("Indicates whether the percentage will be displayed on the progress bar."),
		 Category("Appearance"), // Show in appearance section.        
		 DefaultValue(true)] // Default percentageVisible to true.
		public Boolean PercentageVisible
		{
			get
			{
				return percentageVisible;
			}
			set
			{
				// Set the property value and notify clients.
				if (percentageVisible != value)
				{
					percentageVisible = value;
					OnPercentageVisibleChanged(EventArgs.Empty); // Notify any clients.
				}
			}
		}

		// Extend to base new property to guarantee a valid range of values (i.e. 0 - 100).
		public new int Value
		{
			get
			{
				return base.Value;
			}
			// Text and fill width treat Value as a percentage, so 150 becomes 100 and -5 becomes 0
			// before reaching the base setter.
			set
			{
				// Clamp to the range 0 - 100.
				if (value > 100)
					value = 100;

				if (value < 0)
					value = 0;

				// A clamped value equal to the current one causes no base update and no repaint.
				if (base.Value != value)
				{
					base.Value = value;
					if (percentageVisible) 
						this.Invalidate();
				}
			}
		}

		public override String Text
		{
			get
			{
				return Value.ToString() + "%";
			}
		}

		// Notify clients by raising the PercentageVisibleChanged event.
		protected virtual void OnPercentageVisibleChanged(EventArgs e)
		{
			// Copying to a local keeps a handler removed after the null check from causing a null
			// call.
			EventHandler pvc = PercentageVisibleChanged;
			if (pvc != null)
				pvc(this, e);
		}

		/// <summary>
		/// Draws the percentage twice with complementary clips: OverlayColor over the filled part
		/// and TextColor over the rest. Where the fill edge crosses the text, each side of the text
		/// then contrasts with what lies beneath it.
		/// </summary>
		private void ShowPercentage()
		{
			using (Graphics g = this.CreateGraphics())
			{
				// Calculate the region painted.
				Single widthAmount = this.ClientRectangle.Width * Value / 100;
				// widthAmount was computed in int arithmetic before becoming a Single. A width of
				// 250 at 33% gives 8250 / 100 = 82 pixels, not 82.5.
				RectangleF rectFilled = new RectangleF(
					this.ClientRectangle.X,
					this.ClientRectangle.Y,
					widthAmount,
					this.ClientRectangle.Height);
				Region regionFilled = new Region(rectFilled);

				// Draw the overlay text.
				using (Brush overlayBrush = new SolidBrush(overlayColor))
				{
					g.Clip = regionFilled;
					g.DrawString(Text, Font, overlayBrush, this.ClientRectangle, stringFormat);
				}

				// Draw the text.
				Region regionNotFilled = new Region(this.ClientRectangle);
				// The unfilled region is the client area minus the filled one, so the two passes
				// together draw each text pixel once. At 0% all text is TextColor; at 100% all is
				// OverlayColor.
				regionNotFilled.Exclude(regionFilled);
				using (Brush textBrush = new SolidBrush(this.TextColor))
				{
					g.Clip = regionNotFilled;
					g.DrawString(Text, Font, textBrush, this.ClientRectangle, stringFormat);
				}

				regionFilled.Dispose();
				regionNotFilled.Dispose();
			}
		}

		/// <summary>
		/// The base handles WM_PAINT first, so the text is drawn on top of the finished bar instead
		/// of being covered by it.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			// Enable default processings first.
			base.WndProc(ref m);

			//Trap the WM_PAINT message.
			if (percentageVisible && m.Msg == WM_PAINT)
				// Display the percentage.
				ShowPercentage();
		}
	}
}
