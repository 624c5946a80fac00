using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
[assembly:CollectionBehavior(DisableTestParallelization=true)]
public class MainFormTests{
    const BindingFlags Own=BindingFlags.NonPublic|BindingFlags.Instance;
    /// <summary>
    /// A misspelt name makes GetField return null, so the test fails with a NullReferenceException
    /// rather than an assertion message.
    /// </summary>
    static object F(MainForm f,string n){return typeof(MainForm).GetField(n,Own).GetValue(f);}
    static string T(MainForm f,string n){return ((Control)F(f,n)).Text;}
    /// <summary>
    /// Unwraps the reflection wrapper so Assert.Throws sees the real exception type, such as the
    /// WebException that Upload throws on a 401.
    /// </summary>
    static void Run(MainForm f,string n){try{typeof(MainForm).GetMethod(n,Own).Invoke(f,null);}catch(TargetInvocationException e){throw e.InnerException;}}
    /// <summary>
    /// Raises the control's Click handlers directly, without a message loop or a visible window.
    /// </summary>
    static void Click(Control c){typeof(Control).GetMethod("OnClick",Own).Invoke(c,new object[]{EventArgs.Empty});}
    /// <summary>
    /// Binding to port 0 lets the OS pick an unused port. The listener is then released, so the
    /// number can either host a Device or serve as a port where nothing listens.
    /// </summary>
    static int FreePort(){TcpListener l=new TcpListener(IPAddress.Loopback,0);l.Start();int p=((IPEndPoint)l.LocalEndpoint).Port;l.Stop();return p;}
    static Device Dev(params string[] a){Device d=new Device(a);d.Start();return d;}
    static MainForm Connect(string host){MainForm f=new MainForm();((TextBox)F(f,"ip")).Text=host;Run(f,"Detect");return f;}
    static MainForm Connect(Device d){return Connect(d.Address+":"+d.Port);}
    // Selects the file as Browse does after the dialog.
    static void Select(MainForm f,string path){typeof(MainForm).GetField("selectedPath",Own).SetValue(f,path);((TextBox)F(f,"fileBox")).Text=path;Run(f,"Analyze");}
    static string Image(params string[] text){string p=Path.GetTempFileName();byte[] noise=new byte[300000];new Random(7).NextBytes(noise);byte[] head=Encoding.GetEncoding("iso-8859-1").GetBytes(string.Join(" ",text));using(FileStream s=File.Create(p)){s.Write(head,0,head.Length);s.Write(noise,0,noise.Length);}return p;}
    /// <summary>
    /// The header is 23 bytes, so the file is 300023 bytes long, and V1.8.0 is the first version
    /// pattern the stub finds in it.
    /// </summary>
    static string Good(){return Image("\u00E9","OBDAZO-SQM-PRO","V1.8.0");}

    [Fact]public void StartShowsFirmwareUpdateWithArt(){
        MainForm f=new MainForm();
        Assert.Contains("Firmware Manager",f.Text);
        Assert.Same(F(f,"nFw"),F(f,"currentNav"));Assert.Null(F(f,"infoOverlay"));
        Assert.NotNull(((PictureBox)F(f,"proPic")).Image);
    }
    [Fact]public void ConnectShowsDeviceIdentity(){
        // The stub defaults give model SQM-PRO and firmware "SQM V1.7.0 build", which the form
        // must show as "SQM PRO" and "V1.7.0". The serial is "SN" followed by the port.
        Device d=Dev("127.0.0.1",FreePort().ToString());
        try{
            MainForm f=Connect(d);
            Assert.Contains("Connected",T(f,"connectionStatus"));Assert.DoesNotContain("Not",T(f,"connectionStatus"));
            Assert.Equal("SQM PRO",T(f,"modelVal"));Assert.Equal("V1.7.0",T(f,"fwVal"));Assert.Equal("SN"+d.Port,T(f,"serialVal"));Assert.Equal("127.0.0.1",T(f,"ipVal"));
            Assert.Equal("CONNECTED",T(f,"proState"));
        }finally{d.Stop();}
    }
    [Fact]public void ConnectRefusesMissingAddressDeadHostAndOtherModel(){
        Assert.Contains("No IP address entered.",T(Connect(""),"log"));
        // FreePort has already released the port, so nothing answers there.
        Assert.Contains("Connection failed",T(Connect("127.0.0.1:"+FreePort()),"log"));
        Device d=Dev("127.0.0.1",FreePort().ToString(),"SQM-LITE");
        try{MainForm f=Connect(d);Assert.Contains("identity was not confirmed",T(f,"log"));Assert.Contains("Not connected",T(f,"connectionStatus"));}finally{d.Stop();}
    }
    [Fact]public void ScanFindsTheDeviceOnTheLocalSubnet(){
        // Fails early unless every IPv4 address is loopback or in 10.77.0.x, so the subnet scan
        // only reaches the listeners set up in this test.
        foreach(NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())foreach(UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
            if(ua.Address.AddressFamily==AddressFamily.InterNetwork)Assert.True(IPAddress.IsLoopback(ua.Address)||ua.Address.ToString().StartsWith("10.77.0."),"not in the namespace of tests/run.sh: "+ua.Address);
        HttpListener other=new HttpListener();other.Prefixes.Add("http://10.77.0.2:80/");other.Start();
        other.BeginGetContext(delegate(IAsyncResult ar){try{HttpListenerResponse r=other.EndGetContext(ar).Response;byte[] b=Encoding.ASCII.GetBytes("<html>router</html>");r.OutputStream.Write(b,0,b.Length);r.Close();}catch{}},null);
        Device d=Dev("10.77.0.3","80");
        try{
            MainForm f=new MainForm();Run(f,"ScanNetwork");
            Assert.Equal("10.77.0.3",T(f,"ip"));Assert.Equal("SQM PRO",T(f,"modelVal"));Assert.Contains("found at 10.77.0.3",T(f,"log"));
        }finally{d.Stop();other.Close();}
    }
    [Fact]public void UploadSendsTheImageAndShowsTheNewVersion(){
        Device d=Dev("127.0.0.1",FreePort().ToString());string p=Good();
        try{
            MainForm f=Connect(d);Select(f,p);Exception err=null;
            // A double click, then Browse during the restart wait: only one upload may run, and the button stays off.
            ThreadStart up=delegate{try{Run(f,"Upload");}catch(Exception e){err=e;}};Thread a=new Thread(up),b=new Thread(up);a.Start();b.Start();
            while(err==null&&!T(f,"log").Contains("Waiting for restart"))Thread.Sleep(20);
            Select(f,p);Assert.False(((Button)F(f,"upload")).Enabled);a.Join();b.Join();
            // The split gives exactly 2 pieces when "Starting multipart" appears once, so only one
            // thread uploaded, and the other returned without throwing.
            Assert.Null(err);Assert.Equal(2,T(f,"log").Split(new[]{"Starting multipart"},StringSplitOptions.None).Length);
            // Byte equality shows that the multipart part reached the stub intact.
            Assert.Equal(File.ReadAllBytes(p),d.Image);
            // V1.8.0 is the version the stub took from the uploaded image, read back after the
            // restart.
            Assert.Contains("SUCCESS",T(f,"log"));Assert.Equal("100%",T(f,"pct"));Assert.Equal("V1.8.0",T(f,"fwVal"));
        }finally{d.Stop();File.Delete(p);}
    }
    [Fact]public void UploadWithWrongPasswordIsRefused(){
        // The stub expects the password "other", so the form's Basic credentials are refused with
        // 401.
        Device d=Dev("127.0.0.1",FreePort().ToString(),"SQM-PRO","SQM V1.7.0 build","other");string p=Good();
        try{
            MainForm f=Connect(d);Select(f,p);
            Assert.Contains("401",Assert.Throws<WebException>(delegate{Run(f,"Upload");}).Message);
            Assert.Null(d.Image);Run(f,"Detect");Assert.Equal("V1.7.0",T(f,"fwVal"));
            Assert.Throws<WebException>(delegate{Run(f,"Upload");});// a failed upload leaves the next one free to try
        }finally{d.Stop();File.Delete(p);}
    }
    [Fact]public void AnalyzeLogsTheImageAndBlocksBadOnes(){
        string good=Good(),noHeader=Image("OBDAZO-SQM-PRO"),noTag=Image("\u00E9","V1.8.0");
        try{
            // The expected hash is uppercase hex with the dashes removed.
            string log=Analyzed(good),hash;using(SHA256 sha=SHA256.Create())hash=BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(good))).Replace("-","");
            // N0 adds group separators, for example "300,023 bytes" under an English culture.
            Assert.Contains(Path.GetFileName(good)+" ("+new FileInfo(good).Length.ToString("N0")+" bytes)",log);Assert.Contains(hash,log);Assert.DoesNotContain("BLOCKED",log);
            // Each bad image must be blocked only for the part it lacks: noHeader lacks the
            // leading 0xE9, and noTag lacks the identity tag.
            log=Analyzed(noHeader);Assert.Contains("BLOCKED: ESP32",log);Assert.DoesNotContain("identity not found",log);
            log=Analyzed(noTag);Assert.Contains("BLOCKED: OBDAZO SQM PRO identity",log);Assert.DoesNotContain("ESP32 application header",log);
        }finally{File.Delete(good);File.Delete(noHeader);File.Delete(noTag);}
    }
    static string Analyzed(string path){MainForm f=new MainForm();Select(f,path);return T(f,"log");}
    /// <summary>
    /// An empty address puts "No IP address entered." in the log, so the log is not empty before
    /// the click.
    /// </summary>
    [Fact]public void ClearLogEmptiesTheLog(){MainForm f=Connect("");Assert.NotEqual("",T(f,"log"));Click((Control)F(f,"clearLog"));Assert.Equal("",T(f,"log"));}
    [Fact]public void UploadIsEnabledOnlyForVerifiedDeviceAndFirmware(){
        Device d=Dev("127.0.0.1",FreePort().ToString());string good=Good(),bad=Image("OBDAZO-SQM-PRO");
        try{
            // Without a verified device, even a valid image leaves Upload off.
            MainForm alone=new MainForm();Select(alone,good);Assert.False(((Button)F(alone,"upload")).Enabled);
            MainForm f=Connect(d);Select(f,good);
            // The step2 indicator changes colour once both the device and the image are verified.
            Assert.True(((Button)F(f,"upload")).Enabled);Assert.Contains("compatible",T(f,"compat"));Assert.NotEqual(((Label)F(alone,"step2")).BackColor,((Label)F(f,"step2")).BackColor);
            Select(f,bad);Assert.False(((Button)F(f,"upload")).Enabled);
        }finally{d.Stop();File.Delete(good);File.Delete(bad);}
    }
    [Fact]public void DeviceInfoPageShowsTheDeviceAndBackCloses(){
        Device d=Dev("127.0.0.1",FreePort().ToString());
        try{
            MainForm alone=new MainForm();Click((Control)F(alone,"nInfo"));Assert.Contains("No verified OBDAZO device",Body(alone));
            MainForm f=Connect(d);Click((Control)F(f,"nInfo"));string body=Body(f);
            // The IP line shows the host exactly as entered, port included.
            Assert.Contains("IP: 127.0.0.1:"+d.Port,body);Assert.Contains("Firmware: V1.7.0",body);Assert.Contains("Device ID: SN"+d.Port,body);
            // Clicks every button placed directly on the overlay, which includes the back button.
            foreach(Control c in ((Panel)F(f,"infoOverlay")).Controls)if(c is Button)Click(c);
            Assert.Null(F(f,"infoOverlay"));Assert.Same(F(f,"nFw"),F(f,"currentNav"));
            Click((Control)F(f,"nAbout"));Assert.NotNull(F(f,"infoOverlay"));Click((Control)F(f,"nFw"));Assert.Null(F(f,"infoOverlay"));
        }finally{d.Stop();}
    }
    /// <summary>
    /// Joins the text of the overlay's direct children one per line. Text inside nested controls is
    /// not included.
    /// </summary>
    static string Body(MainForm f){string s="";foreach(Control c in ((Panel)F(f,"infoOverlay")).Controls)s+=c.Text+"\n";return s;}
}
