/*
 * Tests for ProgressBarWithPercentage. They check that Value is held between 0 and 100, that Text
 * shows it as a percentage, and that PercentageVisibleChanged fires only on a real change. A
 * screenshot counts dark pixels with the percentage shown and then hidden.
 */
using System.Drawing;
using System.Windows.Forms;
using WinForms.Controls;
using Xunit;

namespace ZallaDor.Tests
{
    public class ProgressBarWithPercentageTests
    {
        [Fact]
        public void ValueIsHeldToAPercentageAndShownAsText()
        {
            using (ProgressBarWithPercentage bar = new ProgressBarWithPercentage())
            {
                int changed = 0;
                bar.PercentageVisibleChanged += (s, e) => changed++;

                // 150 is held to 100 and -5 to 0, and Text follows the value that was held.
                bar.Value = 150;
                Assert.Equal("100%", bar.Text);
                bar.Value = -5;
                Assert.Equal(0, bar.Value);
                Assert.Equal("0%", bar.Text);

                // Setting the value it already has raises no event; false and then true raise two.
                bar.PercentageVisible = true;
                Assert.Equal(0, changed);
                bar.PercentageVisible = false;
                bar.PercentageVisible = true;
                Assert.Equal(2, changed);
            }
        }

        static int DarkPixels(ProgressBarWithPercentage bar)
        {
            // Refresh and DoEvents let the bar paint before the screen is copied. The count
            // depends on the form being visible and not covered.
            bar.Refresh();
            Application.DoEvents();
            Rectangle area = bar.RectangleToScreen(bar.ClientRectangle);
            using (Bitmap shot = new Bitmap(area.Width, area.Height))
            {
                using (Graphics g = Graphics.FromImage(shot))
                    g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                int dark = 0;
                for (int x = 0; x < shot.Width; x++)
                    for (int y = 0; y < shot.Height; y++)
                        if (shot.GetPixel(x, y).GetBrightness() < 0.3)
                            dark++;
                return dark;
            }
        }

        [Fact]
        public void PercentageIsDrawnOnTheBar()
        {
            using (Form form = new Form { ClientSize = new Size(379, 23), StartPosition = FormStartPosition.Manual, Location = new Point(10, 10) })
            {
                ProgressBarWithPercentage bar = new ProgressBarWithPercentage { Dock = DockStyle.Fill, Value = 40 };
                form.Controls.Add(bar);
                form.Show();

                int shown = DarkPixels(bar);
                bar.PercentageVisible = false;
                int hidden = DarkPixels(bar);

                // At 40% the text adds more than ten dark pixels to the bar.
                Assert.True(shown > hidden + 10, shown + " dark pixels with the percentage, " + hidden + " without");
            }
        }
    }
}
