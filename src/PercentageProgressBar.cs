namespace J3Programmer
{
  public class PercentageProgressBar : System.Windows.Forms.ProgressBar
  {
    private System.ComponentModel.IContainer components = null;
    public PercentageProgressBar()
    {
      this.InitializeComponent();
      // UserPaint hands all drawing to OnPaint instead of the native bar, and
      // OptimizedDoubleBuffer stops the flicker this would otherwise cause.
      this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(
      System.Windows.Forms.PaintEventArgs pe)
    {
      System.Drawing.Rectangle clientRectangle = this.ClientRectangle;
      System.Drawing.Graphics graphics1 = pe.Graphics;
      // The bar is built in an off-screen bitmap and copied to the screen in one DrawImage call.
      using (System.Drawing.Image image =  (System.Drawing.Image) new System.Drawing.Bitmap(this.Width, this.Height))
      {
        using (System.Drawing.Graphics graphics2 = System.Drawing.Graphics.FromImage(image))
        {
          System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, this.Width, this.Height);
          if (System.Windows.Forms.ProgressBarRenderer.IsSupported)
            System.Windows.Forms.ProgressBarRenderer.DrawHorizontalBar(graphics2, rect);
          // The 2-pixel inset keeps the fill inside the bar's border.
          rect.Inflate(new System.Drawing.Size(-2, -2));
          // Example: a 100-pixel-wide control insets to 96, so Value 30 of Maximum 60 gives a
          // 48-pixel fill.
          rect.Width = (int) ((double) rect.Width * ((double) (this.Value - this.Minimum) / (double) (this.Maximum - this.Minimum)));
          // A zero-width rectangle would make the gradient brush constructor throw.
          if (rect.Width != 0)
          {
            using (System.Drawing.Drawing2D.LinearGradientBrush linearGradientBrush = new System.Drawing.Drawing2D.LinearGradientBrush(rect, this.BackColor, this.ForeColor, System.Drawing.Drawing2D.LinearGradientMode.Vertical))
              graphics2.FillRectangle((System.Drawing.Brush) linearGradientBrush, 2, 2, rect.Width, rect.Height);
          }
          pe.Graphics.DrawImage(image, 0, 0);
        }
        using (System.Drawing.Font font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 8f))
        {
          // The cast truncates, so 2 of 3 shows 66%.
          int num = (int) ((double) (this.Value - this.Minimum) / (double) (this.Maximum - this.Minimum) * 100.0);
          System.Drawing.SizeF sizeF = graphics1.MeasureString(string.Format("{0}%", (object) num), font);
          // Centres the text, then shifts it 5 pixels right and 1 down.
          System.Drawing.Point point = new System.Drawing.Point((int) ((float) (clientRectangle.Width / 2) - sizeF.Width / 2f) + 5, (int) ((float) (clientRectangle.Height / 2) - sizeF.Height / 2f + 2f) - 1);
          // This draws straight onto the screen after the bitmap copy, so the text sits on top of
          // the bar.
          graphics1.DrawString(string.Format("{0}%", (object) num), font, System.Drawing.Brushes.Black, (System.Drawing.PointF) point);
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
