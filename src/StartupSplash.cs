/*
 * Shows a borderless, never-activating splash on its own STA thread with its own message loop
 * while the application starts, and closes it when disposed. The gate lock guards the closed flag
 * and the window field. Run publishes the form only if Dispose has not run yet. Dispose posts
 * Close to the form's thread only once the form is published, so either order ends with no window
 * left open.
 */
#region Imports
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Threading;
using System.Windows.Forms;
#endregion
namespace ExplorateurPlus
{
internal sealed class StartupSplash : IDisposable
{
  sealed class SplashWindow : Form
  {
    /// <summary>
    /// Design size at 96 DPI; painting scales from these units to the real client size.
    /// </summary>
    private const int LogicalWidth=520,LogicalHeight=154;
    private readonly Bitmap logo;
    internal SplashWindow()
    {
      Text = "Démarrage de Browser++";
      this.FormBorderStyle = FormBorderStyle.None;
      this.StartPosition = FormStartPosition.CenterScreen;
      this.ShowInTaskbar = false;
      this.AutoScaleDimensions = new SizeF(96F,96F);
      this.AutoScaleMode = AutoScaleMode.Dpi;
      ClientSize = new Size(LogicalWidth,LogicalHeight);
      this.BackColor = Color.FromArgb(18,39,59);
      this.DoubleBuffered = true;
      // The bitmap copy lets the resource stream close, since an image made by Image.FromStream
      // needs its stream kept open.
      using(Stream embedded = typeof(StartupSplash).Assembly.GetManifestResourceStream("app.png"))
      using(Image source = Image.FromStream(embedded))
        logo = new Bitmap(source);
    }
    protected override bool ShowWithoutActivation{get{return true;}}
    /// <summary>
    /// Adds WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW, which keep focus away from the splash and keep
    /// it off the Alt+Tab list.
    /// </summary>
    protected override CreateParams CreateParams { get { var createParams=base.CreateParams; createParams.ExStyle |= 0x08000080; return createParams; } }
    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);
      var graphics=e.Graphics;
      // At 144 DPI the client area is 780 by 231, which gives a factor of 1.5 on both axes.
      graphics.ScaleTransform((float)ClientSize.Width/LogicalWidth,(float)ClientSize.Height/LogicalHeight);
      graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
      graphics.TextRenderingHint=TextRenderingHint.AntiAliasGridFit;
      graphics.SmoothingMode=SmoothingMode.AntiAlias;
      using(var squircle=new GraphicsPath())
      using(var badge=new SolidBrush(Color.FromArgb(252,252,252)))
      {
        // Four 40-unit corner arcs outline a rounded white square from 21 to 133 behind the logo.
        squircle.AddArc(21,21,40,40,180,90);
        squircle.AddArc(93,21,40,40,270,90);
        squircle.AddArc(93,93,40,40,0,90);
        squircle.AddArc(21,93,40,40,90,90);
        squircle.CloseFigure();
        graphics.FillPath(badge,squircle);
        graphics.DrawImage(logo,new Rectangle(29,39,96,76));
      }
      using(var titleFont=new Font("Segoe UI",48F,FontStyle.Bold,GraphicsUnit.Pixel))
      using(var subtitleFont=new Font("Segoe UI",25F,FontStyle.Regular,GraphicsUnit.Pixel))
      using(var buildFont=new Font("Segoe UI",16F,FontStyle.Regular,GraphicsUnit.Pixel))
      using(var secondaryText=new SolidBrush(Color.FromArgb(210,224,238)))
      {
        graphics.DrawString("Browser++",titleFont,Brushes.White,155,17,StringFormat.GenericTypographic);
        graphics.DrawString("Ultra Files Browser",subtitleFont,secondaryText,157,75,StringFormat.GenericTypographic);
        graphics.DrawString("Version "+ApplicationVersion.Current,buildFont,secondaryText,158,114,StringFormat.GenericTypographic);
        graphics.DrawString("2026/12/07",buildFont,secondaryText,341,114,StringFormat.GenericTypographic);
      }
    }
    protected override void Dispose(bool disposing) { if (disposing && logo != null) logo.Dispose(); base.Dispose(disposing); }
  }
  private SplashWindow window;
  private bool closed;
  private readonly object gate=new object();
  internal StartupSplash()
  {
    var thread=new Thread(Run){IsBackground=true,Name="Browser++ startup screen"};
    thread.SetApartmentState(ApartmentState.STA);
    thread.Start();
  }
  private void Run()
  {
    try
    {
      lock(gate) if (closed) return;
      using(var splash=new SplashWindow())
      {
        // Reading Handle creates the window on this thread, so Dispose can later BeginInvoke onto
        // it.
        if (splash.Handle == IntPtr.Zero) return;
        // Rechecked under the lock, because Dispose may have run while the form was being built.
        lock(gate){ if (closed) return; window=splash; }
        Application.Run(splash);
      }
    }
    catch(Exception)
    {
      // The never-activating window is cosmetic; startup must continue if it cannot be painted.
    }
    finally { lock(gate) window = null; }
  }
  public void Dispose()
  {
    SplashWindow target;
    lock(gate) { if (closed) return; closed=true; target=window; }
    if (target == null) return;
    // BeginInvoke queues Close on the splash thread without waiting; it throws if the handle is
    // already gone.
    try { target.BeginInvoke(new Action(target.Close)); }
    catch(InvalidOperationException) { /* The splash already closed. */ }
  }
}
}
