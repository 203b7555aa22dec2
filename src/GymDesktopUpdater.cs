/*
 * Polls a signed JSON feed, checks a newer installer against the signed size and SHA-256, and
 * launches it only on a confirmed local request. Check and Download claim the busy flag under sync
 * and then run on the thread pool, publishing phase, message and progress in fields that Status
 * reads under the same lock. The manifest kept by Check is the only input to Download and Install,
 * so a successful Check must come first.
 */
using System;
using System.Collections.Generic;
sealed class GymDesktopUpdater:IDisposable{
 internal const string Feed="https://updates.example/updates/latest.json";
 /// <summary>
 /// Filled by name from the JSON keys of the signed payload.
 /// </summary>
 internal sealed class Manifest{public string product,version,url,sha256;public long bytes;}
 readonly object sync=new object();readonly string folder,publicKey;readonly Version current;readonly Func<bool> automatic;
 System.Threading.Timer timer;volatile bool disposed;bool busy;string phase="idle",message="Ready to check for updates.",latest="",readyFile="";
 long downloaded,total;Manifest candidate;
 /// <summary>
 /// When set, these replace network reads and installer launch; size and hash checks still apply.
 /// </summary>
 internal Func<string,long,byte[]> FetchOverride;internal Action<string> InstallerOverride;
 internal GymDesktopUpdater(string data,string key,Version version,Func<bool> preference){folder=System.IO.Path.Combine(data,"updates");publicKey=key;current=version;automatic=preference;}
 /// <summary>
 /// First check runs 45 seconds after Start, then every 6 hours, only while the preference returns
 /// true; exceptions are swallowed so the timer keeps running.
 /// </summary>
 internal void Start(){timer=new System.Threading.Timer(delegate{try{if(automatic())Check(true);}catch{}},null,45000,21600000);}
 internal object Status(){lock(sync)return new{status=phase,message,currentVersion=current.ToString(),latestVersion=latest,downloaded,total,busy,ready=phase=="ready"};}
 /// <summary>
 /// Only absolute HTTPS addresses on the fixed update host at port 443, with no user info or
 /// fragment, pass; anything else throws.
 /// </summary>
 static void AllowedUrl(string value){Uri uri;if(!Uri.TryCreate(value,UriKind.Absolute,out uri)||uri.Scheme!="https"||!uri.Host.Equals("updates.example",StringComparison.OrdinalIgnoreCase)||uri.Port!=443||uri.UserInfo!=""||uri.Fragment!="")throw new Exception("Update address is not trusted.");}
 /// <summary>
 /// Redirects are disabled so a response cannot lead the request off the checked host.
 /// </summary>
 static System.Net.HttpWebRequest Request(string url){AllowedUrl(url);System.Net.ServicePointManager.SecurityProtocol|=System.Net.SecurityProtocolType.Tls12;var request=(System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);request.AllowAutoRedirect=false;request.Timeout=20000;request.ReadWriteTimeout=20000;request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);return request;}
 /// <summary>
 /// The declared length is checked first, then the running total while reading, so an absent (-1)
 /// or false Content-Length still cannot exceed limit.
 /// </summary>
 byte[] Fetch(string url,long limit){AllowedUrl(url);if(FetchOverride!=null){var injected=FetchOverride(url,limit);if(injected.LongLength>limit)throw new Exception("Update response is too large.");return injected;}using(var response=(System.Net.HttpWebResponse)Request(url).GetResponse()){if(response.StatusCode!=System.Net.HttpStatusCode.OK||response.ContentLength>limit)throw new Exception("Update server returned an unexpected response.");using(var stream=response.GetResponseStream())using(var memory=new System.IO.MemoryStream()){var buffer=new byte[8192];int n;while((n=stream.Read(buffer,0,buffer.Length))>0){if(disposed||memory.Length+n>limit)throw new Exception("Update response was cancelled or too large.");memory.Write(buffer,0,n);}return memory.ToArray();}}}
 /// <summary>
 /// The signature covers the exact payload bytes, so the manifest is parsed only after RSA with
 /// SHA-256 verifies them against the configured public key.
 /// </summary>
 internal Manifest Verify(byte[] bytes){var envelope=GymServer.Json().Deserialize<Dictionary<string,string>>(System.Text.Encoding.UTF8.GetString(bytes));byte[] payload=Convert.FromBase64String(envelope["payload"]),signature=Convert.FromBase64String(envelope["signature"]);using(var rsa=new System.Security.Cryptography.RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(publicKey);if(!rsa.VerifyData(payload,System.Security.Cryptography.CryptoConfig.MapNameToOID("SHA256"),signature))throw new Exception("Update signature is invalid.");}
 // Version must be three numeric parts of up to four digits, size from 1 byte to 300 MB, hash 64
 // hex characters, and the URL an allowed .exe address.
 var m=GymServer.Json().Deserialize<Manifest>(System.Text.Encoding.UTF8.GetString(payload));Version v;if(m==null||m.product!="braranix-gym"||!System.Text.RegularExpressions.Regex.IsMatch(m.version??"","^\\d{1,4}\\.\\d{1,4}\\.\\d{1,4}$")||!Version.TryParse(m.version,out v)||m.bytes<1||m.bytes>300L*1024L*1024L||!System.Text.RegularExpressions.Regex.IsMatch(m.sha256??"","^[a-fA-F0-9]{64}$"))throw new Exception("Update manifest is invalid.");AllowedUrl(m.url);if(!new Uri(m.url).AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new Exception("Expected a signed Windows Setup update entry.");return m;}
 static bool Matches(string file,Manifest m){if(!System.IO.File.Exists(file)||new System.IO.FileInfo(file).Length!=m.bytes)return false;using(var stream=System.IO.File.OpenRead(file))using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").Equals(m.sha256,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Versions compare numerically, so 1.10.0 counts as newer than 1.9.0. The return inside the lock
 /// still reaches the finally that clears busy.
 /// </summary>
 internal void Check(bool download){lock(sync){if(disposed||busy)return;busy=true;phase="checking";message="Checking the signed update feed…";}System.Threading.ThreadPool.QueueUserWorkItem(delegate{try{var m=Verify(Fetch(Feed,64*1024));lock(sync){candidate=m;latest=m.version;readyFile="";if(new Version(m.version)<=current){phase="current";message="You have the latest version.";return;}phase="available";message="Version "+m.version+" is available.";}if(download)DownloadCore(m);}catch(Exception ex){Fail(ex);}finally{lock(sync)busy=false;}});}
 /// <summary>
 /// Throws on the caller's thread when no newer manifest is held; when busy or disposed it just
 /// returns.
 /// </summary>
 internal void Download(){Manifest m;lock(sync){if(disposed||busy)return;m=candidate;if(m==null||new Version(m.version)<=current)throw new Exception("Check for a newer version first.");busy=true;}System.Threading.ThreadPool.QueueUserWorkItem(delegate{try{DownloadCore(m);}catch(Exception ex){Fail(ex);}finally{lock(sync)busy=false;}});}
 /// <summary>
 /// A matching file from an earlier run is reused; otherwise bytes go to a .partial file that
 /// replaces the final name only once size and hash match. An unknown length is accepted because
 /// the loop enforces m.bytes.
 /// </summary>
 void DownloadCore(Manifest m){System.IO.Directory.CreateDirectory(folder);var file=System.IO.Path.Combine(folder,"BRARANIX-GYM-Setup-"+m.version+".exe");var temp=file+".partial";lock(sync){phase="downloading";message="Downloading version "+m.version+"…";downloaded=0;total=m.bytes;}if(!Matches(file,m)){try{using(var output=new System.IO.FileStream(temp,System.IO.FileMode.Create,System.IO.FileAccess.Write,System.IO.FileShare.None)){if(FetchOverride!=null){var copy=Fetch(m.url,m.bytes);output.Write(copy,0,copy.Length);lock(sync)downloaded=copy.Length;}else{using(var response=(System.Net.HttpWebResponse)Request(m.url).GetResponse()){if(response.StatusCode!=System.Net.HttpStatusCode.OK||response.ContentLength>=0&&response.ContentLength!=m.bytes)throw new Exception("Installer size does not match the signed manifest.");using(var stream=response.GetResponseStream()){var buffer=new byte[64*1024];long read=0;int n;while((n=stream.Read(buffer,0,buffer.Length))>0){if(disposed||read+n>m.bytes)throw new Exception("Installer download was cancelled or too large.");output.Write(buffer,0,n);read+=n;lock(sync)downloaded=read;}}}}}
 // The finally removes the partial file on every path, including a failed verification.
 if(!Matches(temp,m))throw new Exception("Installer verification failed. Nothing will be installed.");if(System.IO.File.Exists(file))System.IO.File.Delete(file);System.IO.File.Move(temp,file);}finally{if(System.IO.File.Exists(temp))System.IO.File.Delete(temp);}}
 // A Dispose during the download leaves the state unchanged.
 lock(sync){if(disposed)return;readyFile=file;downloaded=m.bytes;phase="ready";message="Version "+m.version+" is verified and ready. Admin confirmation is required to install.";}
 }
 void Fail(Exception ex){lock(sync){readyFile="";phase="error";message="Update could not be completed: "+ex.Message;}} 
 /// <summary>
 /// The hash is recomputed just before launch, so a file changed since download is refused.
 /// </summary>
 internal object Install(bool confirmed,bool local){lock(sync){if(!confirmed||!local)throw new Exception("Confirm installation from this Windows computer.");if(disposed||busy||phase!="ready"||candidate==null||new Version(candidate.version)<=current||!Matches(readyFile,candidate))throw new Exception("A verified newer installer is not ready. Check for updates again.");if(InstallerOverride!=null)InstallerOverride(readyFile);else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(readyFile){UseShellExecute=true});phase="installing";message="Windows Setup opened. Follow its prompts to install the update.";return Status();}}
 /// <summary>
 /// Running transfers see disposed at their next read and throw.
 /// </summary>
 public void Dispose(){lock(sync){disposed=true;if(timer!=null)timer.Dispose();}}
}
