// Stand-in for the device, for running the firmware manager without the hardware. It serves the HTTP calls the
// firmware manager makes: GET /api/v1/device, GET /version and the firmware upload POST /api/ota.
// Usage: Device [address=127.0.0.1] [port=8080] [model] [firmware] [password]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
/// <summary>
/// Answers on an HttpListener that re-arms BeginGetContext before handling each request, keeps the
/// last accepted upload in Image, takes the first V&lt;n&gt;.&lt;n&gt;.&lt;n&gt; text in that image
/// as the new firmware version, and drops every request for two seconds after an accepted upload.
/// </summary>
public class Device{
    HttpListener http=new HttpListener();DateTime upAt;
    public string Address,Model,Firmware,Password;public int Port;public byte[] Image;
    public Device(params string[] a){Address=Arg(a,0,"127.0.0.1");Port=int.Parse(Arg(a,1,"8080"));Model=Arg(a,2,"SQM-PRO");Firmware=Arg(a,3,"SQM V1.7.0 build");Password=Arg(a,4,"PASSWORD_PLACEHOLDER");}
    static string Arg(string[] a,int i,string d){return a.Length>i?a[i]:d;}
    public void Start(){http.Prefixes.Add("http://"+Address+":"+Port+"/");http.Start();http.BeginGetContext(Serve,null);}
    public void Stop(){http.Close();}
    void Serve(IAsyncResult ar){HttpListenerContext c;try{c=http.EndGetContext(ar);http.BeginGetContext(Serve,null);}catch{return;}try{Answer(c);}catch{c.Response.Abort();}}
    void Answer(HttpListenerContext c){
        // While restarting after an update the device answers nothing.
        if(DateTime.Now<upAt){c.Response.Abort();return;}
        string path=c.Request.HttpMethod+" "+c.Request.Url.AbsolutePath;
        if(path=="GET /api/v1/device")Send(c,200,"{\"brand\":\"OBDAZO\",\"product\":\"SQM\",\"model\":\""+Model+"\",\"hardware\":\"ESP32\",\"firmware\":\""+Firmware+"\",\"serial\":\"SN"+Port+"\"}");
        else if(path=="GET /version")Send(c,200,"{\"firmware\":\""+Firmware+"\",\"ip\":\""+Address+"\"}");
        else if(path=="POST /api/ota")Ota(c);
        else Send(c,404,"{\"error\":\"not found\"}");
    }
    void Ota(HttpListenerContext c){
        byte[] body;using(MemoryStream m=new MemoryStream()){c.Request.InputStream.CopyTo(m);body=m.ToArray();}
        if(c.Request.Headers["Authorization"]!="Basic "+Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:"+Password))){Send(c,401,"{\"error\":\"unauthorized\"}");return;}
        byte[] fw=Part(body,c.Request.ContentType,"firmware");
        if(fw==null||fw.Length==0||fw[0]!=0xE9){Send(c,400,"{\"error\":\"not an ESP32 application image\"}");return;}
        Image=fw;Send(c,200,"{\"status\":\"ok\",\"received\":"+fw.Length+"}");
        Match v=Regex.Match(Encoding.ASCII.GetString(fw),"V\\d+\\.\\d+\\.\\d+");if(v.Success)Firmware=v.Value;
        upAt=DateTime.Now.AddSeconds(2);
    }
    // The bytes of the multipart part with the given name, or null.
    static byte[] Part(byte[] body,string type,string name){
        Match b=Regex.Match(type??"","boundary=\"?([^\";]+)");if(!b.Success)return null;
        byte[] all=new byte[body.Length+2];all[0]=13;all[1]=10;Buffer.BlockCopy(body,0,all,2,body.Length);
        byte[] sep=Encoding.ASCII.GetBytes("\r\n--"+b.Groups[1].Value),blank=Encoding.ASCII.GetBytes("\r\n\r\n");
        for(int at=Find(all,sep,0),end;at>=0;at=end){
            int head=at+sep.Length;end=Find(all,sep,head);if(end<0)return null;int data=Find(all,blank,head);
            if(data>0&&data<end&&Encoding.ASCII.GetString(all,head,data-head).Contains("name=\""+name+"\"")){byte[] r=new byte[end-data-4];Buffer.BlockCopy(all,data+4,r,0,r.Length);return r;}
        }
        return null;
    }
    static int Find(byte[] h,byte[] n,int from){for(int i=from;i<=h.Length-n.Length;i++){int j=0;while(j<n.Length&&h[i+j]==n[j])j++;if(j==n.Length)return i;}return -1;}
    static void Send(HttpListenerContext c,int code,string json){byte[] b=Encoding.UTF8.GetBytes(json);c.Response.StatusCode=code;c.Response.ContentType="application/json";c.Response.ContentLength64=b.Length;c.Response.OutputStream.Write(b,0,b.Length);c.Response.Close();}
    static void Main(string[] a){Device d=new Device(a);d.Start();Console.WriteLine("Device stand-in on http://"+d.Address+":"+d.Port+"/ (Ctrl+C stops it)");System.Threading.Thread.Sleep(-1);}
}
