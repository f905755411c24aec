/*
 * Shows a borderless window with one or two image pages for two or four seconds and draws a
 * countdown badge over the current page. A 40 ms timer switches the page from elapsed time. When
 * the time runs out, the timer sets Completed and closes the window. The stopwatch and timer start
 * on the first paint. A left click opens the current page's link only if it is http or https. The
 * user cannot close the window before the countdown ends.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
namespace LANVETIA.App {
internal sealed class StartupAdWindow:Form{readonly Bitmap[] images;readonly string[]links;readonly bool english;readonly int duration;int page;internal bool Completed{get;private set;}readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=40};readonly Stopwatch elapsed=new Stopwatch();
/// <summary>
/// With a duration of 2 the page is always 0. Otherwise page 1 starts at half the duration: for 4
/// s, 1.9 gives 0 and 2.0 gives 1.
/// </summary>
internal static int PageAt(double seconds,int duration=4){return duration==2?0:seconds>=duration/2.0?1:0;}
/// <summary>
/// Rounds the seconds left up and never goes below zero: 4 − 1.2 = 2.8 shows 3, and 4.5 s elapsed
/// shows 0.
/// </summary>
internal static int Remaining(double seconds,int duration=4){return Math.Max(0,(int)Math.Ceiling(duration-seconds));}
/// <summary>
/// Only durations of 2 and 4 are accepted, giving one page or two. A null set falls back to drawn
/// brand cards and the site link. Otherwise ad index i feeds page i, so the set needs at least
/// pageCount ads. The window is clamped to the primary working area. Clicks other than left, and
/// unusable links, do nothing. A failure to start the browser is caught and ignored.
/// </summary>
internal StartupAdWindow(string language,StartupAdSet set,int duration=4){if(duration!=2&&duration!=4)throw new ArgumentOutOfRangeException("duration");this.duration=duration;int pageCount=duration==4?2:1;images=new Bitmap[pageCount];links=new string[pageCount];english=language=="en";Text="JallaRex";FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.CenterScreen;ShowInTaskbar=true;ClientSize=new Size(800,450);BackColor=Color.FromArgb(22,25,30);DoubleBuffered=true;Cursor=Cursors.Hand;var area=Screen.PrimaryScreen.WorkingArea;ClientSize=new Size(Math.Min(800,area.Width),Math.Min(450,area.Height));for(int index=0;index<pageCount;index++){links[index]=set==null?StartupAds.Site(language):set.ads[index].link;images[index]=set==null?BrandCard(language,index):StartupAds.Decode(StartupAds.ImageBytes(set.ads[index]));}timer.Tick+=(s,e)=>{page=PageAt(elapsed.Elapsed.TotalSeconds,duration);if(elapsed.Elapsed.TotalSeconds>=duration){Completed=true;timer.Stop();Close();return;}Invalidate();};MouseClick+=(s,e)=>{if(e.Button!=MouseButtons.Left)return;Uri uri=WebLink(links[page]);if(uri==null)return;try{Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});}catch(Exception){}};}
/// <summary>
/// Returns null unless the trimmed link is an absolute http or https URI, so "mailto:x" and
/// relative paths yield null.
/// </summary>
static Uri WebLink(string link){Uri uri;if(string.IsNullOrEmpty(link)||!Uri.TryCreate(link.Trim(),UriKind.Absolute,out uri))return null;return uri.Scheme==Uri.UriSchemeHttp||uri.Scheme==Uri.UriSchemeHttps?uri:null;}
/// <summary>
/// Draws the fallback 800×450 card. The background, second line and third line vary with the page
/// index and the language.
/// </summary>
static Bitmap BrandCard(string language,int index){var bitmap=new Bitmap(800,450);using(var g=Graphics.FromImage(bitmap)){using(var title=new Font("Segoe UI",38,FontStyle.Bold))using(var label=new Font("Microsoft YaHei UI",18))using(var brush=new SolidBrush(Color.FromArgb(235,79,62))){g.Clear(index==0?Color.FromArgb(22,25,30):Color.FromArgb(32,38,46));g.FillRectangle(brush,60,105,65,5);g.DrawString("JallaRex",title,Brushes.White,55,135);g.DrawString(index==0?"Stacker Free":language=="en"?"Explore JallaRex":"探索微距摄影",label,Brushes.White,60,220);g.DrawString(language=="en"?"www.vendor.example":"cn.vendor.example",label,Brushes.LightGray,60,275);}}return bitmap;}
/// <summary>
/// Scales the image uniformly to fit and centres it, so 1600×900 into 800×450 gives a scale of 0.5.
/// The badge margin is 10 px scaled by window DPI over 96, so 144 DPI gives 15. The badge ends one
/// margin from the right and bottom edges.
/// </summary>
protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var image=images[page];float scale=Math.Min((float)ClientSize.Width/image.Width,(float)ClientSize.Height/image.Height);var width=(int)(image.Width*scale);var height=(int)(image.Height*scale);e.Graphics.DrawImage(image,(ClientSize.Width-width)/2,(ClientSize.Height-height)/2,width,height);using(var barBrush=new SolidBrush(Color.FromArgb(205,15,15,15)))using(var font=new Font("Segoe UI",11)){string text=(english?"Ad · ":"广告 · ")+Remaining(elapsed.Elapsed.TotalSeconds,duration)+(english?"s":"秒");float dpiScale=Native.WindowDpi(Handle)/96f;var size=TextRenderer.MeasureText(e.Graphics,text,font);int margin=(int)(10*dpiScale);var rect=new Rectangle(ClientSize.Width-size.Width-margin*3,ClientSize.Height-size.Height-margin*3,size.Width+margin*2,size.Height+margin*2);e.Graphics.FillRectangle(barBrush,rect);TextRenderer.DrawText(e.Graphics,text,font,rect,Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);}if(!elapsed.IsRunning){elapsed.Start();timer.Start();}}
/// <summary>
/// Only user-initiated closing is blocked before completion; other close reasons go through.
/// </summary>
protected override void OnFormClosing(FormClosingEventArgs e){if(!Completed&&e.CloseReason==CloseReason.UserClosing)e.Cancel=true;base.OnFormClosing(e);}
/// <summary>
/// The null check skips any image slot left empty.
/// </summary>
protected override void Dispose(bool disposing){if(disposing){timer.Dispose();foreach(var image in images)if(image!=null)image.Dispose();}base.Dispose(disposing);}
}
}
