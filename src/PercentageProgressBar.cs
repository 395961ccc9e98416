/*
 * Draws a progress bar by hand and writes the percentage of the range reached on top of it. On
 * each paint the bar is built in an off-screen bitmap: the system bar background first, then a
 * vertical gradient from BackColor to ForeColor whose width follows Value. That bitmap is copied
 * to the screen and the text is drawn over it.
 */
namespace J3Programmer
{
  public class PercentageProgressBar : System.Windows.Forms.ProgressBar
  {
    private System.ComponentModel.IContainer components = null;
    public PercentageProgressBar()
    {
      this.InitializeComponent();
      // UserPaint makes the control paint through OnPaint instead of the native bar; double
      // buffering reduces flicker.
      this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(
      System.Windows.Forms.PaintEventArgs pe)
    {
      System.Drawing.Rectangle clientRectangle = this.ClientRectangle;
      using (System.Drawing.Image image = new System.Drawing.Bitmap(this.Width, this.Height))
      {
        using (System.Drawing.Graphics imageGraphics = System.Drawing.Graphics.FromImage(image))
        {
          System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, this.Width, this.Height);
          if (System.Windows.Forms.ProgressBarRenderer.IsSupported)
            System.Windows.Forms.ProgressBarRenderer.DrawHorizontalBar(imageGraphics, rect);
          rect.Inflate(new System.Drawing.Size(-2, -2));
          // Scales the inset width by the fraction of the range reached, e.g. inner width 96,
          // range 0–200, Value 50 gives 24.
          rect.Width = (int) (rect.Width * ((double) (this.Value - this.Minimum) / (this.Maximum - this.Minimum)));
          // LinearGradientBrush rejects a zero-width rectangle, so an empty fill is skipped.
          if (rect.Width != 0)
          {
            using (System.Drawing.Drawing2D.LinearGradientBrush linearGradientBrush = new System.Drawing.Drawing2D.LinearGradientBrush(rect, this.BackColor, this.ForeColor, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
              imageGraphics.FillRectangle(linearGradientBrush, 2, 2, rect.Width, rect.Height);
          }
          pe.Graphics.DrawImage(image, 0, 0);
        }
        using (System.Drawing.Font font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 8f))
        {
          // Casting truncates, so 99.9% shows as 99.
          int percent = (int) ((double) (this.Value - this.Minimum) / (this.Maximum - this.Minimum) * 100.0);
          System.Drawing.SizeF textSize = pe.Graphics.MeasureString(string.Format("{0}%", percent), font);
          // Centres the text in the client area, shifted 5 pixels right and 1 down.
          System.Drawing.Point point = new System.Drawing.Point((int) (clientRectangle.Width / 2 - textSize.Width / 2f) + 5, (int) (clientRectangle.Height / 2 - textSize.Height / 2f + 2f) - 1);
          pe.Graphics.DrawString(string.Format("{0}%", percent), font, System.Drawing.Brushes.Black, point);
        }
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
        this.components.Dispose();
      base.Dispose(disposing);
    }

    private void InitializeComponent() => this.components = new System.ComponentModel.Container();
  }
}
