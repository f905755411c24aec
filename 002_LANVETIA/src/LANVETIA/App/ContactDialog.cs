/*
 * Defines data shapes for startup ads and their rotation state, and builds the two contact
 * dialogs. Create lays out a Chinese dialog with a website link, a shop link and two QR code
 * images in a scrolling two-column grid. CreateEnglish builds a smaller auto-growing dialog with a
 * single group link. In both, clicking a link opens it through the shell and reports failures in a
 * message box owned by the dialog, and DarkTheme is applied before the form is returned unshown to
 * the caller.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LANVETIA.App
{
    sealed class StartupAd
    {
        /// <summary>
        /// These internal fields, unlike the public properties, are ignored by
        /// JavaScriptSerializer, which maps only public members.
        /// </summary>
        internal string bundledFile,cacheDirectory;
        public string id{get;set;}
        public string title{get;set;}
        public string blob{get;set;}
        public string image{get;set;}
        public string link{get;set;}
        public string data{get;set;}
    }
    /// <summary>
    /// Rotation state kept as two parallel sets of fields, one with the zh prefix and one with en.
    /// </summary>
    sealed class AdRotation
    {
        public string lastDate{get;set;}
        public string zhNext{get;set;}
        public string enNext{get;set;}
        public int zhIndex{get;set;}
        public int enIndex{get;set;}
        public string zhShownDate{get;set;}
        public string enShownDate{get;set;}
        public string[] zhShown{get;set;}
        public string[] enShown{get;set;}
        public bool zhBundled{get;set;}
        public bool enBundled{get;set;}
    }
    /// <summary>
    /// Holds an ad list with version and enabled flags; bundled is internal and so stays out of
    /// JavaScriptSerializer output.
    /// </summary>
    sealed class StartupAdSet{internal bool bundled;public string version{get;set;}public bool enabled{get;set;}public StartupAd[] ads{get;set;}}
    static class ContactDialog
    {
        /// <summary>
        /// Makes a themed link whose clickable part runs from start to the end of text; e.g. start
        /// 3 in "网站：…" skips the three-character label. The target is stored as LinkData and opened
        /// through the shell, and a failure shows its message over owner.
        /// </summary>
        static LinkLabel Link(Form owner,string text,string url,int start)
        {
            var l=new LinkLabel{Text=text,AutoSize=true,TabStop=true,Margin=new Padding(0,0,0,12)};
            l.LinkColor=DarkTheme.IsLight?Color.Blue:Color.LightSkyBlue;
            l.ActiveLinkColor=DarkTheme.IsLight?Color.DarkBlue:Color.White;
            l.Links.Clear();l.Links.Add(start,text.Length-start,url);
            l.LinkClicked+=(s,e)=>{try{Process.Start(new ProcessStartInfo((string)e.Link.LinkData){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(owner,ex.Message,"打开链接失败",MessageBoxButtons.OK,MessageBoxIcon.Error);}};
            return l;
        }
        /// <summary>
        /// Copies the embedded image into a new Bitmap so the resource stream and source image can
        /// be closed at once, since a GDI+ image loaded from a stream needs that stream to stay
        /// open. The copy is disposed with owner, not with the PictureBox.
        /// </summary>
        static PictureBox QrImage(Form owner,string resource)
        {
            Bitmap image;using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))using(Image source=Image.FromStream(stream))image=new Bitmap(source);
            var picture=new PictureBox{Image=image,SizeMode=PictureBoxSizeMode.Zoom,Size=new Size(310,395),Margin=new Padding(0,8,0,12),TabStop=false};
            owner.Disposed+=(s,e)=>image.Dispose();return picture;
        }
        internal static Form CreateEnglish(Font font)
        {
            // GrowOnly auto-sizing from a 480x1 client area fixes the starting width and lets the
            // height grow to fit the content.
            var f=new DpiDialog{Text=Locales.Translate("action_contact"),StartPosition=FormStartPosition.CenterParent,
                FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,
                AutoSize=true,AutoSizeMode=AutoSizeMode.GrowOnly,AutoScaleMode=AutoScaleMode.None,
                ClientSize=new Size(480,1),Font=font,Padding=new Padding(20)};
            // The bold font belongs to the dialog and is disposed with it.
            var big=new Font(font,FontStyle.Bold);f.Disposed+=(s,e)=>big.Dispose();
            var p=new TableLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Dock=DockStyle.Top,ColumnCount=1,RowCount=3};
            var text=new Label{Text=Locales.Translate("contact_text"),AutoSize=true,Margin=new Padding(0,0,0,14)};
            var facebook=new LinkLabel{Text="Welcome to the Facebook group!",AutoSize=true,Font=big,Margin=new Padding(0,0,0,20),TabStop=true,
                LinkColor=DarkTheme.IsLight?Color.Blue:Color.LightSkyBlue,ActiveLinkColor=DarkTheme.IsLight?Color.DarkBlue:Color.White};
            // Only the five characters of the word group are clickable, found by ordinal search in
            // the text.
            facebook.Links.Clear();facebook.Links.Add(facebook.Text.IndexOf("group",StringComparison.Ordinal),5,
                "https://community.vendor.example/groups/users");
            facebook.LinkClicked+=(s,e)=>{try{Process.Start(new ProcessStartInfo((string)e.Link.LinkData){UseShellExecute=true});}
                catch(Exception ex){MessageBox.Show(f,ex.Message,Locales.Translate("msg_error"),MessageBoxButtons.OK,MessageBoxIcon.Error);}};
            p.Controls.Add(text,0,0);p.Controls.Add(facebook,0,1);
            var ok=new Button{Text="OK",AutoSize=true,DialogResult=DialogResult.OK,Anchor=AnchorStyles.Right,Margin=new Padding(0)};
            // OK is both the accept and the cancel button, so Enter and Esc both close with
            // DialogResult.OK.
            p.Controls.Add(ok,0,2);f.Controls.Add(p);f.AcceptButton=ok;f.CancelButton=ok;DarkTheme.Apply(f);return f;
        }
        internal static Form Create(Font font)
        {
            var f=new DpiDialog{Text="联系我们",Font=font,AutoScaleMode=AutoScaleMode.None,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,ClientSize=new Size(700,565)};
            // AutoScroll lets the content scroll when the Shown handler shrinks the form; e.g. a
            // 600-pixel-high working area caps the height at 570.
            var scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(20)};
            // Two fixed 330-pixel columns: row 0 holds the links, row 1 the captions, row 2 the QR
            // images and row 3 the button.
            var p=new TableLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=2,RowCount=4,Dock=DockStyle.Top};
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,330f));
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,330f));
            var web=Link(f,"网站：www.vendor.example","https://www.vendor.example/",3);
            var links=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,Margin=new Padding(0)};
            web.Margin=new Padding(0,0,24,12);links.Controls.Add(web);
            var shop=Link(f,"官方店铺","https://shop.vendor.example/",0);
            // The link row spans both columns so the two links sit side by side above the grid.
            links.Controls.Add(shop);p.Controls.Add(links,0,0);p.SetColumnSpan(links,2);
            // A MaximumSize width of 310 wraps the captions to the QR image width.
            p.Controls.Add(new Label{Text="欢迎加微信用户群，\n添加时请备注“加群”",AutoSize=true,Margin=new Padding(0),MaximumSize=new Size(310,0)},0,1);
            p.Controls.Add(new Label{Text="也欢迎加入QQ用户群",AutoSize=true,Margin=new Padding(0),MaximumSize=new Size(310,0)},1,1);
            var wechat=QrImage(f,"LANVETIA.Contact.WeChat.png");
            var qq=QrImage(f,"LANVETIA.Contact.QQ.png");
            p.Controls.Add(wechat,0,2);p.Controls.Add(qq,1,2);
            var ok=new Button{Text="确定",AutoSize=true,DialogResult=DialogResult.OK,Anchor=AnchorStyles.Right,Margin=new Padding(0,0,20,0)};
            p.Controls.Add(ok,1,3);
            scroll.Controls.Add(p);f.Controls.Add(scroll);f.AcceptButton=ok;f.CancelButton=ok;DarkTheme.Apply(f);
            // Set after DarkTheme.Apply so the theme pass cannot recolor the QR backgrounds.
            wechat.BackColor=Color.White;qq.BackColor=Color.White;
            // The client area is 700x565; on small screens the dialog is inset to fit the working area.
            f.Shown+=(s,e)=>{var area=Screen.FromControl(f).WorkingArea;if(f.Height>area.Height-30)f.Height=area.Height-30;if(f.Width>area.Width-30)f.Width=area.Width-30;};
            return f;
        }
    }
}
