/*
 * A Windows Forms tool that finds a device on the local network over HTTP and checks that it
 * reports itself as the PRO model. It also checks a chosen firmware file the same way, sends the
 * file as a multipart POST, and then polls the device until it answers again. BuildUI lays out
 * every control at fixed pixel bounds. Connect, Scan and Upload run on background threads through
 * Async, and each control change is sent back to the UI thread through UI. Detect sets deviceIsPro
 * and Analyze sets firmwareIsPro and firmwareEsp. Validate joins these flags with the uploading
 * flag to enable Upload, so it must run after any of them changes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
public class MainForm:Form{
    /// <summary>
    /// These credentials go into the Basic authorization header of every request built by Req. The
    /// scan probes in ScanNetwork are built directly and do not carry them.
    /// </summary>
    const string USER="admin",PASS="PASSWORD_PLACEHOLDER";
    Panel infoOverlay;
    /// <summary>
    /// deviceIsPro is written by Detect, SetDisconnected and Upload, and the two firmware flags are
    /// written by Analyze. uploading is an int rather than a bool so Interlocked.Exchange can take
    /// it: 0 means idle and 1 means an upload is running.
    /// </summary>
    bool deviceIsPro,firmwareIsPro,firmwareEsp;int uploading;
    /// <summary>
    /// currentNav is the highlighted sidebar item. The hover handlers leave it alone, and SelectNav
    /// replaces it.
    /// </summary>
    Label nFw,nDisc,nInfo,nSet,nHelp,nAbout,currentNav;
    TextBox ip=new TextBox(),fileBox=new TextBox(),log=new TextBox();
    Label modelVal=new Label(),hwVal=new Label(),fwVal=new Label(),serialVal=new Label(),ipVal=new Label();
    Label compat=new Label(),pct=new Label();
    Label step1=new Label(),step2=new Label(),step3=new Label(),step4=new Label();
    /// <summary>
    /// proState is the status label of the PRO card, recovered from the card's Tag. selectedPath is
    /// set by Browse and read again by both Analyze and Upload. deviceRaw keeps the joined replies
    /// from the last successful identification.
    /// </summary>
    Panel proCard;Label proArt,proState,proName;PictureBox proPic;Button connect=new Button(),browse=new Button(),upload=new Button(),clearLog=new Button(),scan=new Button();ProgressBar bar=new ProgressBar();CheckBox downgrade=new CheckBox();string deviceRaw="",selectedPath="";
    Label connectionStatus=new Label();
    Color bg=Color.FromArgb(3,15,31),panel=Color.FromArgb(5,27,49),line=Color.FromArgb(23,92,139),blue=Color.FromArgb(0,145,255),text=Color.FromArgb(232,241,255),muted=Color.FromArgb(164,193,225),green=Color.FromArgb(35,238,140);
    /// <summary>
    /// BuildUI gives controls absolute bounds and never sets Anchor, so nothing moves or stretches
    /// when this sizable window is resized.
    /// </summary>
    public MainForm(){Text="OBDAZO Firmware Manager V1.7 — SQM PRO";Width=1545;Height=1015;MinimumSize=new Size(1280,820);BackColor=bg;ForeColor=text;Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.Sizable;AutoScaleMode=AutoScaleMode.Dpi;BuildUI();}
    /// <summary>
    /// Each call creates a new Font. The background is always transparent, and callers override the
    /// colors or alignment afterwards.
    /// </summary>
    Label Lab(string t,float s,int x,int y,int w,int h,bool bold){Label a=new Label(){Text=t,Font=new Font("Segoe UI",s,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=text,BackColor=Color.Transparent};a.SetBounds(x,y,w,h);return a;}
    /// <summary>
    /// The panel is added to the form right away, so callers only fill it. The border is drawn at
    /// Width-1 and Height-1 because DrawRectangle covers one pixel more than its size.
    /// </summary>
    Panel Box(int x,int y,int w,int h){Panel p=new Panel();p.SetBounds(x,y,w,h);p.BackColor=panel;p.Paint+=delegate(object o,PaintEventArgs e){using(Pen pn=new Pen(line))e.Graphics.DrawRectangle(pn,0,0,p.Width-1,p.Height-1);};Controls.Add(p);return p;}
    void AddTo(Control parent,params Control[] cs){foreach(Control c in cs)parent.Controls.Add(c);}
    /// <summary>
    /// Only styles and places the button. The field buttons are created when declared, so BuildUI
    /// can attach Click handlers around this call.
    /// </summary>
    void Btn(Button b,string t,int x,int y,int w,int h){b.Text=t;b.SetBounds(x,y,w,h);b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderColor=Color.FromArgb(32,164,255);b.FlatAppearance.BorderSize=1;b.BackColor=Color.FromArgb(5,91,165);b.ForeColor=Color.White;b.Font=new Font("Segoe UI",10,FontStyle.Bold);}
    void Input(TextBox t,int x,int y,int w,int h){t.SetBounds(x,y,w,h);t.BackColor=Color.FromArgb(2,18,36);t.ForeColor=text;t.BorderStyle=BorderStyle.FixedSingle;t.Font=new Font("Segoe UI",11);}
    // Sidebar navigation item.  Returns a lightweight themed label-button.
    Label Nav(string t,int y,bool active){Label l=Lab(t,11,20,y,300,48,active);l.TextAlign=ContentAlignment.MiddleLeft;l.Padding=new Padding(30,0,0,0);l.BackColor=active?Color.FromArgb(7,102,188):Color.Transparent;if(active)l.ForeColor=Color.White;return l;}
    /// <summary>
    /// Value label for the device information column at x=395. AutoEllipsis cuts long reported
    /// strings to fit the 185-pixel width.
    /// </summary>
    Label V(string t,int y)
    {
        Label l=Lab(t,9,395,y,185,24,false);
        l.ForeColor=Color.White;
        l.AutoEllipsis=true;
        return l;
    }
    void BuildUI(){
        // LoadAsset may return null when the wordmark image is missing, which leaves the logo box
        // blank. The nav items sit 65 pixels apart, starting at y=145, and the firmware item
        // starts active.
        Panel s=new Panel();s.SetBounds(0,0,345,980);s.BackColor=Color.FromArgb(2,13,28);Controls.Add(s);PictureBox logo=new PictureBox();logo.SetBounds(30,24,285,88);logo.BackColor=Color.FromArgb(2,13,28);logo.SizeMode=PictureBoxSizeMode.Zoom;logo.Image=LoadAsset("obdazo_wordmark.png");Label logoFallback=Lab("",1,0,0,1,1,false);nFw=Nav("☁   Firmware Update",145,true);nDisc=Nav("⌕   Discover Devices",210,false);nInfo=Nav("ⓘ   Device Info",275,false);nSet=Nav("⚙   Settings",340,false);nHelp=Nav("?   Help",405,false);nAbout=Nav("◇   About",470,false);currentNav=nFw;
        Label[] navItems=new Label[]{nFw,nDisc,nInfo,nSet,nHelp,nAbout};
        // The hover colors are skipped for currentNav so its selected fill is not overwritten on
        // mouse leave.
        foreach(Label nav in navItems){nav.Cursor=Cursors.Hand;nav.MouseEnter+=delegate(object sender,EventArgs args){Label item=(Label)sender;if(item!=currentNav)item.BackColor=Color.FromArgb(7,70,125);};nav.MouseLeave+=delegate(object sender,EventArgs args){Label item=(Label)sender;if(item!=currentNav)item.BackColor=Color.Transparent;};}
        // A null title makes SelectNav close any overlay and return to the main firmware view.
        nFw.Click+=delegate{SelectNav(nFw,null,null);};
        nDisc.Click+=delegate{SelectNav(nDisc,"Discover Devices","Use Scan Network to search the current local subnet for OBDAZO devices.\n\nThe scanner verifies each candidate by requesting OBDAZO device endpoints; a successful ping alone is not treated as a OBDAZO device.");};
        // The text is built at click time, so it shows the labels and deviceIsPro as they are at
        // that moment.
        nInfo.Click+=delegate{SelectNav(nInfo,"Device Info",deviceIsPro?("Connected OBDAZO SQM PRO\n\nIP: "+ip.Text.Trim()+"\nFirmware: "+fwVal.Text+"\nHardware: "+hwVal.Text+"\nDevice ID: "+serialVal.Text):"No verified OBDAZO device is connected.");};
        nSet.Click+=delegate{SelectNav(nSet,"Settings","Firmware Manager V1.7\n\nOTA endpoint: /api/ota\nDevice verification: /api/v1/device, /version, /api/v1/ota/info\nFirmware integrity: SHA-256");};
        nHelp.Click+=delegate{SelectNav(nHelp,"Help","1. Connect the PC to the same network as the SQM PRO.\n2. Enter its IP address or use Scan Network.\n3. Select the exported Arduino application .ino.bin file.\n4. Upload is enabled only after both device and firmware are verified.\n5. Keep power connected until Restart & Confirm is complete.");};
        nAbout.Click+=delegate{SelectNav(nAbout,"About","OBDAZO Firmware Manager\nVersion 1.7 — SQM PRO\n\nSQM LITE and SQM ZENITH support will be added later.");};
        AddTo(s,logo,logoFallback,nFw,nDisc,nInfo,nSet,nHelp,nAbout);Label foot1=Lab("Exploring\na brighter sky together.",10,35,830,270,55,false);foot1.ForeColor=muted;Label foot2=Lab("OBDAZO TECHNOLOGY\n\nv1.7.0",8,35,900,260,60,false);foot2.ForeColor=muted;AddTo(s,foot1,foot2);
        Controls.Add(Lab("Firmware Manager",28,380,32,550,48,true));
        Label sub=Lab("Update your OBDAZO SQM device safely and easily.",11,382,82,650,28,false);sub.ForeColor=muted;Controls.Add(sub);
        Label hero=Lab("Let's explore space together.",10,1180,50,300,28,false);hero.ForeColor=muted;Controls.Add(hero);
        step1=Step("1","Connect\n& Identify",480,130,true);step2=Step("2","Verify\nCompatibility",760,130,false);step3=Step("3","Upload\nFirmware",1040,130,false);step4=Step("4","Restart\n& Confirm",1310,130,false);
        // Connect and Scan run on worker threads through Async. Both read the host from the ip
        // box, whose default is 192.168.4.1.
        Panel c1=Box(365,190,530,170);AddTo(c1,Lab("1. Connect to Device",15,18,14,420,32,true));Input(ip,18,60,315,42);ip.Text="192.168.4.1";Btn(connect,"🔗  Connect",345,60,165,42);connect.Click+=delegate{Async(Detect);};AddTo(c1,ip,connect);Btn(scan,"⌕  Scan Network for OBDAZO Devices",18,112,330,38);scan.Click+=delegate{Async(ScanNetwork);};AddTo(c1,scan);
        // Browse is attached directly and runs on the UI thread because it shows a modal dialog.
        Panel c2=Box(365,372,530,116);AddTo(c2,Lab("2. Select Firmware File",15,18,12,420,32,true));Input(fileBox,18,55,355,40);fileBox.ReadOnly=true;Btn(browse,"▣  Browse",385,55,125,40);browse.Click+=Browse;AddTo(c2,fileBox,browse);
        // Upload starts disabled, and only Validate turns it on.
        Panel c3=Box(365,500,530,292);AddTo(c3,Lab("3. Verify & Upload",15,18,12,420,32,true));compat=Lab("Connect the device and select firmware.",10,20,58,490,76,true);compat.BackColor=Color.FromArgb(6,45,55);compat.ForeColor=muted;compat.TextAlign=ContentAlignment.MiddleLeft;compat.Padding=new Padding(18,0,0,0);AddTo(c3,compat);Btn(upload,"☁  Upload Firmware",20,150,490,58);upload.Enabled=false;upload.Click+=delegate{Async(Upload);};downgrade.Text="Allow downgrade (not recommended)";downgrade.SetBounds(20,224,330,28);downgrade.ForeColor=text;downgrade.BackColor=Color.Transparent;AddTo(c3,upload,downgrade);
        Panel c4=Box(910,190,600,373);AddTo(c4,Lab("Device Information",15,20,12,360,32,true));
        connectionStatus=Lab("●  Not connected",10,425,16,155,25,true);connectionStatus.ForeColor=Color.FromArgb(255,120,120);AddTo(c4,connectionStatus);
        // proArt is placed at the same bounds as proPic and brought to the front. It hides the
        // disabled picture until Detect makes it invisible.
        proPic=new PictureBox();proPic.SetBounds(25,62,225,215);proPic.SizeMode=PictureBoxSizeMode.Zoom;proPic.BackColor=Color.FromArgb(6,23,38);proPic.Image=LoadAsset("pro.png");proPic.Enabled=false;AddTo(c4,proPic);
        proArt=Lab("NO DEVICE\n\nConnect or scan for\na OBDAZO SQM device",12,25,62,225,215,true);proArt.TextAlign=ContentAlignment.MiddleCenter;proArt.BackColor=Color.FromArgb(6,23,38);proArt.ForeColor=Color.FromArgb(145,160,178);AddTo(c4,proArt);proArt.BringToFront();
        // Seven captions, 36 pixels apart from y=72, line up with the V value labels placed at
        // y=72 through 288.
        string[] keys=new string[]{"Brand","Product","Model","Hardware","Firmware","Device ID","IP Address"};for(int i=0;i<keys.Length;i++){Label l=Lab(keys[i],9,275,72+i*36,110,24,false);l.ForeColor=muted;AddTo(c4,l);}
        AddTo(c4,V("OBDAZO",72),V("SQM",108));modelVal=V("—",144);hwVal=V("—",180);fwVal=V("—",216);serialVal=V("—",252);ipVal=V("—",288);modelVal.ForeColor=blue;AddTo(c4,modelVal,hwVal,fwVal,serialVal,ipVal);
        proName=Lab("No device connected",12,45,310,185,28,true);proName.ForeColor=muted;proName.TextAlign=ContentAlignment.MiddleCenter;AddTo(c4,proName);
        // ProductCard stores its status label in Tag, and the cast recovers it for the PRO card so
        // Detect and SetDisconnected can update it. The other two cards keep their fixed text.
        Panel c5=Box(910,575,600,217);AddTo(c5,Lab("Product Family",14,20,10,300,30,true));proCard=ProductCard("SQM PRO","NOT CONNECTED",12,"pro.png",false);proState=(Label)proCard.Tag;AddTo(c5,proCard,ProductCard("SQM LITE","COMING SOON",208,"lite.png",false),ProductCard("SQM ZENITH","COMING SOON",404,"zenith.png",false));
        // The progress bar keeps its default 0–100 range, which matches the percentages written by
        // Upload.
        Panel c6=Box(365,805,1145,150);AddTo(c6,Lab("Update Progress & Log",13,15,10,280,28,true));bar.SetBounds(230,15,665,20);bar.Style=ProgressBarStyle.Continuous;pct=Lab("0%",10,915,10,65,28,true);Btn(clearLog,"Clear Log",1000,8,125,32);clearLog.Click+=delegate{log.Clear();};log.SetBounds(15,48,1110,88);log.Multiline=true;log.ReadOnly=true;log.ScrollBars=ScrollBars.Vertical;log.BackColor=Color.FromArgb(2,13,27);log.ForeColor=Color.FromArgb(190,208,229);log.BorderStyle=BorderStyle.FixedSingle;log.Font=new Font("Consolas",9);AddTo(c6,bar,pct,clearLog,log);
    }
    /// <summary>
    /// Only the numbered circle is returned, so the steps can later be recolored. The caption label
    /// is added to the form but not kept.
    /// </summary>
    Label Step(string n,string t,int x,int y,bool on){Label a=Lab(n,12,x,y,42,42,true);a.TextAlign=ContentAlignment.MiddleCenter;a.BackColor=on?blue:Color.FromArgb(13,43,70);a.ForeColor=Color.White;Controls.Add(a);Label b=Lab(t,9,x+55,y,120,45,false);b.ForeColor=muted;Controls.Add(b);return a;}
    Panel ProductCard(string name,string state,int x,string asset,bool active){
        // The card owns its border, background, product image, title and status.
        Panel p=new Panel();p.SetBounds(x,48,184,150);p.BackColor=Color.FromArgb(5,24,43);
        // deviceIsPro is read at paint time. Invalidate after a change in connection state redraws
        // the PRO card with a 2-pixel blue border or a 1-pixel plain one.
        p.Paint+=delegate(object o,PaintEventArgs e){using(Pen pen=new Pen(name=="SQM PRO"&&deviceIsPro?blue:line,name=="SQM PRO"&&deviceIsPro?2:1)){e.Graphics.DrawRectangle(pen,0,0,p.Width-1,p.Height-1);}};
        PictureBox pic=new PictureBox();pic.SetBounds(42,8,100,62);pic.SizeMode=PictureBoxSizeMode.Zoom;
        pic.BackColor=Color.Transparent;
        // Storing the status label in Tag is the only way callers reach it after the card is
        // built.
        pic.Image=LoadAsset(asset);pic.Enabled=active;Label t=Lab(name,10,15,72,154,26,true);t.TextAlign=ContentAlignment.MiddleCenter;Label st=Lab(state,8,15,103,154,32,false);st.TextAlign=ContentAlignment.MiddleCenter;st.ForeColor=active?green:muted;AddTo(p,pic,t,st);p.Tag=st;return p;
    }
    /// <summary>
    /// The assets subfolder is tried before the base directory. The image is copied into a new
    /// Bitmap before the loaded Image is disposed, so the file is not held open. Any failure
    /// returns null.
    /// </summary>
    Image LoadAsset(string name)
    {
        try
        {
            string baseDir=AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates=new string[]{Path.Combine(baseDir,"assets",name),Path.Combine(baseDir,name)};
            foreach(string path in candidates)if(File.Exists(path))using(Image img=Image.FromFile(path))return new Bitmap(img);
        }catch{}
        return null;
    }
    /// <summary>
    /// Only PictureBox children change. Labels on the card keep their state.
    /// </summary>
    void SetCardImageEnabled(Panel p,bool enabled)
    {
        foreach(Control c in p.Controls)
        {
            PictureBox pic=c as PictureBox;
            if(pic!=null)
                pic.Enabled=enabled;
        }
    }
    /// <summary>
    /// Invoke is synchronous, so a worker thread waits until the update has run. This keeps the
    /// order of later reads such as ip.Text.
    /// </summary>
    void UI(Action a){if(InvokeRequired)Invoke(a);else a();}
    /// <summary>
    /// Safe to call from any thread because the append goes through UI.
    /// </summary>
    void Log(string s){UI(delegate{log.AppendText("["+DateTime.Now.ToString("HH:mm:ss")+"]  "+s+Environment.NewLine);});}
    /// <summary>
    /// The thread is a background thread, so an unfinished scan or poll does not keep the process
    /// alive after the form closes. Any exception ends the action, and its message goes to the log
    /// and the compatibility box.
    /// </summary>
    void Async(Action a){new System.Threading.Thread(delegate(){try{a();}catch(Exception ex){Log("ERROR: "+ex.Message);UI(delegate{compat.Text="Error: "+ex.Message;compat.ForeColor=Color.FromArgb(255,120,120);});}}){IsBackground=true}.Start();}
    /// <summary>
    /// The URL uses the ip box text at call time, which is why TryIdentifyAt changes that box
    /// around its requests. Timeout covers getting the stream or response (2.5 s), and
    /// ReadWriteTimeout covers reading and writing data (30 s).
    /// </summary>
    HttpWebRequest Req(string path,string method){HttpWebRequest r=(HttpWebRequest)WebRequest.Create("http://"+ip.Text.Trim()+path);r.Method=method;r.Timeout=2500;r.ReadWriteTimeout=30000;r.KeepAlive=false;string auth=Convert.ToBase64String(Encoding.ASCII.GetBytes(USER+":"+PASS));r.Headers[HttpRequestHeader.Authorization]="Basic "+auth;return r;}
    /// <summary>
    /// GetResponse throws WebException for error statuses and timeouts. Callers count on that throw
    /// to fall back or to treat the host as absent.
    /// </summary>
    string Get(string path){HttpWebRequest r=Req(path,"GET");using(HttpWebResponse res=(HttpWebResponse)r.GetResponse())using(StreamReader sr=new StreamReader(res.GetResponseStream()))return sr.ReadToEnd();}
    /// <summary>
    /// Matches only string values of the form "key": "value", and the first one in the text wins.
    /// For {"fw":1} the key fw gives "", and a value holding an escaped quote is cut at that quote.
    /// </summary>
    string Json(string j,string k){Match m=Regex.Match(j,"\\\""+Regex.Escape(k)+"\\\"\\s*:\\s*\\\"([^\\\"]*)\\\"");return m.Success?m.Groups[1].Value:"";}
    /// <summary>
    /// Returns the value of the first key, in the given order, that has a non-empty string value.
    /// For example, if model is empty but device is set, device is used.
    /// </summary>
    string Any(string j,params string[] keys){foreach(string k in keys){string v=Json(j,k);if(v.Length>0)return v;}return "";}
    /// <summary>
    /// The flags are cleared on the calling thread before the UI reset, and Validate then disables
    /// Upload and clears step 2.
    /// </summary>
    void SetDisconnected(string reason) {
        deviceRaw = ""; deviceIsPro = false;
        UI(delegate {
            connectionStatus.Text = "●  Not connected"; connectionStatus.ForeColor = Color.FromArgb(255,120,120);
            modelVal.Text="—"; hwVal.Text="—"; fwVal.Text="—"; serialVal.Text="—"; ipVal.Text="—";
            step1.BackColor = Color.FromArgb(13,43,70);
            proPic.Enabled = false; proArt.Visible = true;
            proArt.Text = "NO DEVICE\n\nConnect or scan for\na OBDAZO SQM device";
            proArt.ForeColor = Color.FromArgb(145,160,178);
            proName.Text = "No device connected"; proName.ForeColor = muted;
            proState.Text = "NOT CONNECTED"; proState.ForeColor = muted;
            proCard.BackColor = Color.FromArgb(5,24,43); SetCardImageEnabled(proCard,false); proCard.Invalidate();
        });
        Log(reason); Validate();
    }
    
    // Checks whether the given host answers with OBDAZO SQM device data.
    bool TryIdentifyAt(string host, out string raw){
        // The current host is saved and put back in finally, because Get reads the host from the
        // ip box. The three endpoints are tried in order, and only a failure of the last one
        // reaches the outer catch, which returns false.
        raw=""; string old=ip.Text.Trim();
        try{
            UI(delegate{ip.Text=host;});
            try{raw=Get("/api/v1/device");}catch{try{raw=Get("/version");}catch{raw=Get("/api/v1/ota/info");}}
            // Requires OBDAZO and SQM anywhere in the reply, case-insensitive. The
            // OBDAZO-SQM-PRO test is already covered by those two.
            return raw.IndexOf("OBDAZO",StringComparison.OrdinalIgnoreCase)>=0 && (raw.IndexOf("SQM",StringComparison.OrdinalIgnoreCase)>=0 || raw.IndexOf("OBDAZO-SQM-PRO",StringComparison.OrdinalIgnoreCase)>=0);
        }catch{return false;}
        finally{UI(delegate{ip.Text=old;});}}
    /// <summary>
    /// Queries two endpoints and ignores a failure of either, so both d and v may be empty.
    /// </summary>
    void Detect()
    {
        string host=ip.Text.Trim();
        if(host.Length==0){SetDisconnected("No IP address entered.");return;}
        Log("Connecting to "+host+" ...");
        string d="",v="";
        try{d=Get("/api/v1/device");}catch{}
        try{v=Get("/version");}catch{}
        // The two replies are joined so the OBDAZO and PRO checks can succeed if either endpoint
        // carries the marker.
        string raw=d+"\n"+v;
        // When both requests fail, raw is just "\n", which fails this brand check and marks the
        // device as disconnected.
        if(raw.IndexOf("OBDAZO",StringComparison.OrdinalIgnoreCase)<0)
        {
            SetDisconnected("Connection failed: no OBDAZO response from "+host);
            return;
        }
        deviceRaw=raw;
        // Each field is taken from the device endpoint first and from the version endpoint only
        // when the first reply has none of the listed keys.
        string model=Any(d,"model","device","name");if(model.Length==0)model=Any(v,"model","device","name");
        string hw=Any(d,"hardware","hw","board");if(hw.Length==0)hw=Any(v,"hardware","hw","board");
        string fw=Any(d,"firmware","version","build");if(fw.Length==0)fw=Any(v,"firmware","version","build");
        string serial=Any(d,"serial","deviceSerial","id");if(serial.Length==0)serial=Any(v,"serial","deviceSerial","id");
        // Only the version reply is searched for an address. When it reports none, the host the
        // user typed is shown.
        string reportedIp=Any(v,"ip","ipAddress");if(reportedIp.Length==0)reportedIp=host;
        // Any of four spellings confirms the PRO model, case-insensitively, in either reply.
        // "OBDAZO-SQM-PRO" is already matched by "SQM-PRO".
        deviceIsPro=raw.IndexOf("SQM Pro",StringComparison.OrdinalIgnoreCase)>=0 || raw.IndexOf("SQM-PRO",StringComparison.OrdinalIgnoreCase)>=0 || raw.IndexOf("SQM_PRO",StringComparison.OrdinalIgnoreCase)>=0 || raw.IndexOf("OBDAZO-SQM-PRO",StringComparison.OrdinalIgnoreCase)>=0;
        if(!deviceIsPro)
        {
            SetDisconnected("Host is OBDAZO, but SQM PRO identity was not confirmed.");
            return;
        }
        if(model.Length==0)model="OBDAZO SQM Pro";
        // Any model containing "pro" in any case is shown as "SQM PRO". For example, "SQM Pro Rev
        // B" becomes "SQM PRO", and a model without it is shown as reported.
        string displayModel=model.IndexOf("PRO",StringComparison.OrdinalIgnoreCase)>=0?"SQM PRO":model;
        string displayHw=hw.Length>0?CleanValue(hw):"Not reported";
        string displayFw=FirmwareVersion(fw);
        string displaySerial=serial.Length>0?CleanValue(serial):"Not reported";
        // All label and card changes go through a single Invoke so the panel changes in one step.
        UI(delegate{
            connectionStatus.Text="●  Connected";connectionStatus.ForeColor=green;
            modelVal.Text=displayModel;hwVal.Text=displayHw;fwVal.Text=displayFw;serialVal.Text=displaySerial;ipVal.Text=reportedIp;
            step1.BackColor=green;
            proPic.Enabled=true;proArt.Visible=false;
            proName.Text="SQM PRO";proName.ForeColor=Color.White;
            proState.Text="CONNECTED";proState.ForeColor=green;
            proCard.BackColor=Color.FromArgb(7,45,70);SetCardImageEnabled(proCard,true);proCard.Invalidate();
        });
        Log("Device identified: OBDAZO SQM PRO");
        Log("Firmware: "+displayFw+" | Device ID: "+displaySerial+" | IP: "+reportedIp);
        Validate();
    }
    string CleanValue(string v)
    {
        // Removes every backslash and double quote left over from JSON escaping, then trims. For
        // example, ` A\"1 ` becomes `A1`.
        if(string.IsNullOrWhiteSpace(v))return "—";
        return v.Replace("\\","").Replace("\"","").Trim();
    }
    string FirmwareVersion(string build)
    {
        if(string.IsNullOrWhiteSpace(build))return "—";
        // Picks a token such as "V1.7.2a" out of a longer build string, in either case. "V17" has
        // no dot, so it does not match and falls back to CleanValue.
        Match m=Regex.Match(build,"V\\d+(?:\\.\\d+)+(?:[A-Za-z])?",RegexOptions.IgnoreCase);
        return m.Success?m.Value:CleanValue(build);
    }
    // Finds the first active, non-loopback, non-link-local IPv4 address.
    string LocalIPv4()
    {
        // Interfaces are checked in the order the OS returns them, and the first acceptable
        // address wins.
        foreach(System.Net.NetworkInformation.NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if(ni.OperationalStatus!=System.Net.NetworkInformation.OperationalStatus.Up ||
               ni.NetworkInterfaceType==System.Net.NetworkInformation.NetworkInterfaceType.Loopback)continue;
            foreach(System.Net.NetworkInformation.UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
            {
                if(ua.Address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork)continue;
                string a=ua.Address.ToString();
                // Link-local and loopback addresses are rejected by their text prefix.
                if(!a.StartsWith("169.254.") && !a.StartsWith("127."))return a;
            }
        }
        return "";
    }
    // LAN discovery over the local subnet and the 192.168.4.x range via the device HTTP endpoint.
    void ScanNetwork()
    {
        // Both buttons stay disabled for the whole scan so Detect cannot run at the same time.
        UI(delegate{scan.Enabled=false;connect.Enabled=false;});
        Log("Scanning network for OBDAZO devices ...");
        System.Collections.Generic.List<string> subnets=new System.Collections.Generic.List<string>();
        string localIp=LocalIPv4();
        if(localIp.Length>0)
        {
            int last=localIp.LastIndexOf('.');
            if(last>0)subnets.Add(localIp.Substring(0,last+1));
        }
        // The 192.168.4. range is always scanned after the local subnet, unless the two are the
        // same.
        if(!subnets.Contains("192.168.4."))subnets.Add("192.168.4.");
        string found="";
        foreach(string baseIp in subnets)
        {
            // Probes run one after another and stop at the first match. With two subnets, up to
            // 508 hosts are probed, each allowed up to 180 ms to respond.
            for(int i=1;i<=254 && found.Length==0;i++)
            {
                string candidate=baseIp+i.ToString();
                try
                {
                    // The probe only needs the brand and "SQM" in the reply. Detect, run
                    // afterwards, decides whether the host is the PRO model.
                    HttpWebRequest r=(HttpWebRequest)WebRequest.Create("http://"+candidate+"/api/v1/device");
                    r.Method="GET";r.Timeout=180;r.ReadWriteTimeout=500;r.KeepAlive=false;
                    using(HttpWebResponse res=(HttpWebResponse)r.GetResponse())
                    using(StreamReader sr=new StreamReader(res.GetResponseStream()))
                    {
                        string raw=sr.ReadToEnd();
                        if(raw.IndexOf("OBDAZO",StringComparison.OrdinalIgnoreCase)>=0 &&
                           raw.IndexOf("SQM",StringComparison.OrdinalIgnoreCase)>=0)
                            found=candidate;
                    }
                }catch{}
            }
        }
        if(found.Length>0)
        {
            UI(delegate{ip.Text=found;});
            Log("OBDAZO device found at "+found);
            // Detect runs on this same worker thread and reads the ip box, which the synchronous
            // Invoke above has already updated.
            Detect();
        }
        else
            SetDisconnected("Scan completed: no OBDAZO SQM device found on the scanned subnet(s).");
        UI(delegate{scan.Enabled=true;connect.Enabled=true;});
    }
    void SelectNav(Label navItem, string title, string body)
    {
        // The previous item loses its fill and bold font before the new item is highlighted.
        if(currentNav!=null){currentNav.BackColor=Color.Transparent;currentNav.Font=new Font("Segoe UI",11,FontStyle.Regular);}
        currentNav=navItem;currentNav.BackColor=Color.FromArgb(7,102,188);currentNav.ForeColor=Color.White;currentNav.Font=new Font("Segoe UI",11,FontStyle.Bold);
        // A null title means return to the firmware view, which closes any overlay.
        if(title==null){CloseOverlay();return;}
        ShowOverlay(title,body);
    }
    void CloseOverlay()
    {
        // The overlay is removed and disposed so repeated navigation never stacks panels.
        if(infoOverlay!=null){Controls.Remove(infoOverlay);infoOverlay.Dispose();infoOverlay=null;}
    }
    void ShowOverlay(string title,string body)
    {
        CloseOverlay();
        // The overlay covers the main cards from y=120 to y=792 but leaves the log card below it
        // visible.
        infoOverlay=new Panel();infoOverlay.SetBounds(365,120,1145,672);infoOverlay.BackColor=panel;infoOverlay.BringToFront();
        Label heading=Lab(title,24,30,25,850,50,true);Label bodyLabel=Lab(body,12,32,100,1030,430,false);bodyLabel.ForeColor=muted;
        Button back=new Button();Btn(back,"Back to Firmware Update",32,570,230,42);
        back.Click+=delegate{SelectNav(nFw,null,null);};
        AddTo(infoOverlay,heading,bodyLabel,back);Controls.Add(infoOverlay);infoOverlay.BringToFront();
    }
    void Browse(object s,EventArgs e)
    {
        // Cancelling the dialog keeps the earlier file and flags. A new choice is analysed at once
        // on the UI thread.
        using(OpenFileDialog d=new OpenFileDialog()){d.Filter="ESP32 application firmware (*.bin)|*.bin";d.Title="Select OBDAZO SQM PRO firmware";if(d.ShowDialog()!=DialogResult.OK)return;selectedPath=d.FileName;fileBox.Text=selectedPath;Analyze();}
    }
    void Analyze()
    {
        // The whole file is read into memory for the header, marker and hash checks.
        byte[] all=File.ReadAllBytes(selectedPath);
        // The file must be longer than 4 bytes and start with the header byte 0xE9.
        firmwareEsp=all.Length>4 && all[0]==0xE9;
        // ASCII decoding turns every non-ASCII byte into '?', which leaves the marker text
        // searchable inside the binary.
        string asText=Encoding.ASCII.GetString(all);
        firmwareIsPro=asText.IndexOf("OBDAZO-SQM-PRO",StringComparison.OrdinalIgnoreCase)>=0 || asText.IndexOf("OBDAZO SQM Pro",StringComparison.OrdinalIgnoreCase)>=0 || asText.IndexOf("Obdazo-SQM-Pro",StringComparison.OrdinalIgnoreCase)>=0;
        // The SHA-256 hash is logged as uppercase hex without dashes so it can be compared with a
        // published value.
        string hash;using(SHA256 sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(all)).Replace("-","");
        Log("Firmware: "+Path.GetFileName(selectedPath)+" ("+all.Length.ToString("N0")+" bytes)");Log("SHA-256: "+hash);
        // Each failed check is logged on its own line. Either failure leaves Upload disabled after
        // Validate.
        if(!firmwareEsp)Log("BLOCKED: ESP32 application header 0xE9 not found.");
        if(!firmwareIsPro)Log("BLOCKED: OBDAZO SQM PRO identity not found in BIN.");
        Validate();
    }
    void Validate()
    {
        // All three must be true. A verified device with a file that lacks the 0xE9 header still
        // gives false.
        bool ok=deviceIsPro&&firmwareIsPro&&firmwareEsp;
        UI(delegate{
            // The uploading check keeps Upload off if Validate runs during a transfer, for example
            // after a new Browse.
            upload.Enabled=ok&&uploading==0;
            step2.BackColor=ok?green:Color.FromArgb(13,43,70);
            compat.Text=ok?"✓  Firmware is compatible with this device.\n    You can proceed with the update.":"Device and firmware must both be verified as SQM PRO.";
            compat.ForeColor=ok?green:muted;
        });
    }
    void Upload()
    {
        // Upload only proceeds while the button is enabled, and only Validate enables it, after
        // device, header and model tag all pass, and while no other upload runs. The flag is taken
        // atomically, so a quick second click cannot start a parallel upload either.
        if(!upload.Enabled||System.Threading.Interlocked.Exchange(ref uploading,1)==1)return;
        // The bytes sent are read from disk again here rather than reused from Analyze.
        try{byte[] fw=File.ReadAllBytes(selectedPath);UI(delegate{upload.Enabled=false;bar.Value=0;pct.Text="0%";step3.BackColor=blue;});Log("Starting multipart/form-data upload to /api/ota ...");
        // The boundary includes the current tick count in hex, so it changes on every upload.
        string b="----OBDAZO"+DateTime.Now.Ticks.ToString("x");
        // The multipart part header names the field "firmware" and carries the chosen file's name.
        byte[] head=Encoding.ASCII.GetBytes("--"+b+"\r\nContent-Disposition: form-data; name=\"firmware\"; filename=\""+Path.GetFileName(selectedPath)+"\"\r\nContent-Type: application/octet-stream\r\n\r\n");
        byte[] tail=Encoding.ASCII.GetBytes("\r\n--"+b+"--\r\n");
        // ContentLength is set exactly, which lets the body stream without buffering. The bytes
        // written below must add up to head + file + tail.
        HttpWebRequest r=Req("/api/ota","POST");r.ContentType="multipart/form-data; boundary="+b;r.ContentLength=head.Length+fw.Length+tail.Length;r.AllowWriteStreamBuffering=false;
        // The file is written in 16 KiB chunks. The percentage is computed in long so off*100
        // cannot overflow: for a 1,000,000-byte file the first chunk gives 16384*100/1000000 = 1%.
        // On failure, uploading is reset before the rethrow so Async reports the error and a later
        // upload can start.
        System.Diagnostics.Stopwatch sw=System.Diagnostics.Stopwatch.StartNew();using(Stream rs=r.GetRequestStream()){rs.Write(head,0,head.Length);int off=0;int chunk=16*1024;while(off<fw.Length){int len=Math.Min(chunk,fw.Length-off);rs.Write(fw,off,len);off+=len;int p=(int)(off*100L/fw.Length);UI(delegate{bar.Value=p;pct.Text=p+"%";});}rs.Write(tail,0,tail.Length);}string resp="";using(HttpWebResponse wr=(HttpWebResponse)r.GetResponse())using(StreamReader sr=new StreamReader(wr.GetResponseStream()))resp=sr.ReadToEnd();Log("Device response: "+resp);Log("Upload completed in "+sw.Elapsed.ToString(@"mm\:ss")+". Waiting for restart...");}catch{uploading=0;throw;}
        UI(delegate{step3.BackColor=green;step4.BackColor=blue;});
        // Gives the device time to start restarting before the first poll.
        System.Threading.Thread.Sleep(2500);
        bool back=false;string det="";
        // Up to 45 polls with a 1-second pause each, plus the request time, so the wait can run
        // past 45 seconds.
        for(int i=0;i<45;i++)
        {
            // Any non-empty reply from /version counts as back online. Detect then checks the
            // identity again.
            try{det=Get("/version");if(det.Length>0){back=true;break;}}
            catch{}
            System.Threading.Thread.Sleep(1000);
        }
        UI(delegate{
            if(back)
            {
                bar.Value=100;pct.Text="100%";step4.BackColor=green;
                compat.Text="✓  Update complete. Device restarted and responded.";compat.ForeColor=green;
            }
            else
            {
                compat.Text="Upload finished, but device did not reconnect within 45 seconds.";compat.ForeColor=Color.FromArgb(255,190,90);
            }
        });
        Log(back?"SUCCESS: SQM PRO is online after restart.":"WARNING: reconnect verification timed out.");
        // uploading is cleared first so that the following Detect or Validate can enable Upload
        // again.
        uploading=0;if(back){deviceRaw=det;deviceIsPro=true;Detect();}else Validate();
    }
}
/// <summary>
/// STAThread is required for Windows Forms and for the OpenFileDialog used by Browse.
/// </summary>
static class Program{[STAThread]static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new MainForm());}}
