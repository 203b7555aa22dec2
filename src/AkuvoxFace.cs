/*
 * Uploads a member's face photo to one specific door terminal over HTTPS, and pins that terminal's
 * TLS certificate by its SHA-256 fingerprint. Enroll checks the device's firmware and the member's
 * access record first. It then logs in, uploads inside a web session and always attempts a logout
 * afterwards. Every HTTP call goes through Request, which shares one cookie container holding the
 * session token and applies the certificate pin from AkuvoxHttps.Configure. The upload resubmits
 * the member's directory row unchanged except for the face fields, then re-reads the row to prove
 * that no access setting moved. AkuvoxHttps also reads an unknown device's certificate so its
 * fingerprint can be saved before any pinned request is made.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
sealed class AkuvoxFace {
 /// <summary>
 /// The cookie container is shared by every Request on this instance, so the token cookie that
 /// Login adds is what authenticates the later calls; origin is the base that all request paths
 /// resolve against.
 /// </summary>
 readonly Device device; readonly Uri origin; readonly CookieContainer cookies=new CookieContainer();
 /// <summary>
 /// Directory keys that a member row must contain before upload; after upload every one except
 /// faceID must read back unchanged.
 /// </summary>
 static readonly string[] PersonFields=new[]{"userID","name","privatePIN","card","Floor","webRelay","id","faceID","Phone","Group","Priority","DialAccount","Schedule","Schedule_SRelay","sources"};
 /// <summary>
 /// All four conditions must hold: adapter, HTTPS transport, API profile and a case-insensitive
 /// model match.
 /// </summary>
 internal static bool Supports(Device device){return device.adapter=="akuvox"&&device.transport=="https"&&device.akuApiProfile=="legacy-access"&&string.Equals(device.model,"A05V2",StringComparison.OrdinalIgnoreCase);}
 internal AkuvoxFace(Device device){this.device=device;origin=new UriBuilder(device.transport,device.host,device.port).Uri;}
 /// <summary>
 /// The order matters: firmware is checked, then the member's access must verify as matched, and
 /// only then does a session start, so either failure throws before any login.
 /// </summary>
 internal TerminalBiometricResult Enroll(Member member,byte[] jpeg){RequireSupportedFirmware(AkuvoxApi.SystemStatus(device));if(!AkuvoxApi.Verify(device,member).matched)throw new Exception("Synchronize and verify this member's access before sending a face photo.");return WithSession(()=>Upload(member,jpeg));}
 /// <summary>
 /// Reads the relay status text from the data object of a config info request, inside its own
 /// login/logout session.
 /// </summary>
 internal string ReadRelayA(){return WithSession(()=>Value(Request("web",new{target="config",action="info",web="1",configData=new{type=new[]{"RelayStatus"}}}),"RelayStatus"));}
 /// <summary>
 /// Login runs outside the try, so a failed login skips logout. Logout errors are swallowed so they
 /// never replace the operation's result or its exception.
 /// </summary>
 T WithSession<T>(Func<T> operation){Login();try{return operation();}finally{try{Request("web",new{target="login",action="logout",web="1"});}catch(Exception){}}}
 static string Value(Dictionary<string,object> row,string key){return AkuvoxApi.Text(row,key);}
 /// <summary>
 /// The model is compared case-insensitively, but the firmware string must match exactly; any other
 /// firmware fails.
 /// </summary>
 internal static bool SupportedFirmware(Dictionary<string,object> status){return Value(status,"Model").Equals("A05V2",StringComparison.OrdinalIgnoreCase)&&Value(status,"FirmwareVersion")=="205.30.11.10";}
 internal static void RequireSupportedFirmware(Dictionary<string,object> status){if(!SupportedFirmware(status))throw new Exception("This Akuvox firmware is not supported for face photo upload.");}
 /// <summary>
 /// Two-step login: the first call returns a challenge under "encrypt" that must be 1 to 256 chars
 /// long. The password is the Base64 of the UTF-8 bytes of challenge plus secret, and those bytes
 /// are zeroed once encoded. The returned token must be 1 to 512 chars with no control characters.
 /// It is stored URL-escaped as a Secure "token" cookie on path "/".
 /// </summary>
 void Login(){var challenge=Request("web",new{target="login",action="set",web="1"});var nonce=Value(challenge,"encrypt");if(nonce.Length==0||nonce.Length>256)throw new Exception("The Akuvox web login did not provide a valid challenge.");var seed=Encoding.UTF8.GetBytes(nonce+device.secret);string password;try{password=Convert.ToBase64String(seed);}finally{Array.Clear(seed,0,seed.Length);}var login=Request("web",new{target="login",action="login",web="1",data=new{userName=device.username,password=password}});var token=Value(login,"token");if(token.Length==0||token.Length>512||token.Any(char.IsControl))throw new Exception("The Akuvox web login did not provide a valid session.");cookies.Add(origin,new Cookie("token",Uri.EscapeDataString(token),"/"){Secure=true});}
 /// <summary>
 /// Searches page 1 only, so the reported "sum" must equal the number of object rows returned.
 /// Otherwise a match could sit on a later page, and the method throws. It returns the single row
 /// whose userID equals id exactly, null if there is none, and SingleOrDefault throws if two rows
 /// share it.
 /// </summary>
 Dictionary<string,object> FindMember(string id){var result=Request("web/user/get?page=1&search="+Uri.EscapeDataString(id)+"&type=0&facestatus=0&web=1");object raw;int total;if(result==null||!int.TryParse(Value(result,"sum"),out total)||!result.TryGetValue("userList",out raw)||!(raw is IList))throw new Exception("The Akuvox web directory returned an unsupported format.");var rows=((IList)raw).Cast<object>().OfType<Dictionary<string,object>>().ToArray();if(total!=rows.Length)throw new Exception("The Akuvox web directory did not return all matching members.");return rows.SingleOrDefault(row=>Value(row,"userID")==id);}
 /// <summary>
 /// The row must exist, hold every PersonFields key, carry the same name, have sources "0" and a
 /// numeric id. A faceID other than "0" must be a positive integer and returns alreadyPresent
 /// without uploading. The schedule must look like "3-1" or "3-1,7-1", and "3-0" fails. PIN and
 /// card are trimmed of ';' and ','. HttpUrl1 to HttpUrl10 are copied unchanged. The finally block
 /// re-reads the row even when the upload threw, and a changed non-face field throws instead.
 /// Enrolled is true only when faceID becomes a positive integer.
 /// </summary>
 TerminalBiometricResult Upload(Member member,byte[] jpeg){var row=FindMember(member.id);if(row==null||PersonFields.Any(key=>!row.ContainsKey(key))||Value(row,"name")!=member.name||Value(row,"sources")!="0"||!Regex.IsMatch(Value(row,"id"),@"\A[0-9]+\z"))throw new Exception("The Akuvox web directory did not confirm the matching local member.");var existing=Value(row,"faceID");if(existing!="0"){if(!Regex.IsMatch(existing,@"\A[1-9][0-9]*\z"))throw new Exception("Akuvox did not confirm the existing face credential.");return new TerminalBiometricResult{alreadyPresent=true,message="Already registered on this device. Existing credential kept."};}
// Resubmit the exact verified non-face record.
 var schedule=Value(row,"Schedule");if(!Regex.IsMatch(schedule,@"\A[0-9]+-1(,[0-9]+-1)*\z")||Value(row,"Schedule_SRelay")!=""||Value(row,"webRelay")!="0")throw new Exception("Akuvox face upload requires a verified BRARANIX schedule and no extra relays.");var fields=new Dictionary<string,string>{{"id",Value(row,"id")},{"UserID",member.id},{"name",member.name},{"faceID","0"},{"FaceStatus","1"},{"faceupload","1"},{"Schedule",schedule},{"Schedule1",schedule},{"Schedule_SRelay",""},{"relay","1"},{"PrivatePIN",Value(row,"privatePIN").Trim(';')},{"RFcard",Value(row,"card").Trim(',')},{"Floor",Value(row,"Floor")},{"WebRelay","0"},{"Phone",Value(row,"Phone")},{"Group",Value(row,"Group")},{"Priority",Value(row,"Priority")},{"DialAccount",Value(row,"DialAccount")},{"web","1"}};var relayKeys=Enumerable.Range(1,10).Select(index=>"HttpUrl"+index.ToString(CultureInfo.InvariantCulture)).ToArray();foreach(var key in relayKeys)fields.Add(key,Value(row,key));var query=string.Join("&",fields.Select(pair=>pair.Key+"="+Uri.EscapeDataString(pair.Value)));Dictionary<string,object> saved=null;try{Request("web/user/edit?"+query,null,jpeg);}finally{saved=FindMember(member.id);if(saved==null||relayKeys.Concat(PersonFields).Where(key=>key!="faceID").Any(key=>Value(row,key)!=Value(saved,key)))throw new Exception("Akuvox did not confirm that the member's access settings were preserved after face upload.");}var value=Value(saved,"faceID");var enrolled=Regex.IsMatch(value,@"\A[1-9][0-9]*\z");return new TerminalBiometricResult{enrolled=enrolled,message=enrolled?"Face enrollment confirmed by the destination.":"Akuvox did not confirm face enrollment."};}
 /// <summary>
 /// No proxy, no redirects, and Origin and Referer both point at the device. Timeouts are 12 s, and
 /// the pin is applied before sending. With neither a body nor an image the request stays a GET. A
 /// TLS trust failure gets its own message, and other web errors and ArgumentException become
 /// generic errors.
 /// </summary>
 Dictionary<string,object> Request(string path,object json=null,byte[] image=null){var request=(HttpWebRequest)WebRequest.Create(new Uri(origin,path));request.Proxy=null;request.CookieContainer=cookies;request.AllowAutoRedirect=false;request.Accept="application/json";request.Referer=origin.AbsoluteUri;request.Headers["Origin"]=origin.GetLeftPart(System.UriPartial.Authority);request.Timeout=request.ReadWriteTimeout=12000;request.ServicePoint.Expect100Continue=false;AkuvoxHttps.Configure(request,device.akuCertificateFingerprint);
// The multipart length is the exact sum of boundary header, image and trailer. JSON bytes are
// zeroed after writing because login bodies carry the password.
try{if(image!=null){var boundary="BRARANIX"+Guid.NewGuid().ToString("N");request.Method="POST";request.ContentType="multipart/form-data; boundary="+boundary;var leading=Encoding.ASCII.GetBytes("--"+boundary+"\r\nContent-Disposition: form-data; name=\"file\"; filename=\"face.jpg\"\r\nContent-Type: image/jpeg\r\n\r\n");var trailing=Encoding.ASCII.GetBytes("\r\n--"+boundary+"--\r\n");request.ContentLength=leading.Length+image.Length+trailing.Length;using(var stream=request.GetRequestStream()){stream.Write(leading,0,leading.Length);stream.Write(image,0,image.Length);stream.Write(trailing,0,trailing.Length);}}else if(json!=null){request.Method="POST";request.ContentType="application/json";var bytes=Encoding.UTF8.GetBytes(GymServer.Json().Serialize(json));request.ContentLength=bytes.Length;try{using(var stream=request.GetRequestStream())stream.Write(bytes,0,bytes.Length);}finally{Array.Clear(bytes,0,bytes.Length);}}
// At most 65536 chars are read, and a completely filled buffer counts as too large, so a response
// of exactly that size is rejected too. A retcode other than "0" throws. The device's code is
// appended only if it is an optional minus sign plus 1 to 5 digits. A missing or non-object "data"
// returns null.
using(var response=(HttpWebResponse)request.GetResponse())using(var reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8)){var buffer=new char[65536];var read=reader.ReadBlock(buffer,0,buffer.Length);if(read==buffer.Length)throw new Exception("Akuvox web response exceeded the supported size.");var result=GymServer.Json().Deserialize<Dictionary<string,object>>(new string(buffer,0,read));var code=Value(result,"retcode");if(code!="0")throw new Exception(image==null?"Akuvox did not confirm the web request. Check the device web administrator credentials.":"Akuvox rejected the face photo. Use a clear, front-facing photo."+(Regex.IsMatch(code,@"\A-?[0-9]{1,5}\z")?" Device status "+code+".":""));object data;return result.TryGetValue("data",out data)?data as Dictionary<string,object>:null;}
}catch(WebException error){var response=error.Response as HttpWebResponse;if(response!=null)response.Dispose();if(error.Status==WebExceptionStatus.TrustFailure)throw new Exception("The Akuvox HTTPS certificate failed verification. Compare it with the saved fingerprint.");throw new Exception("The Akuvox web request was not confirmed. Check the selected device before retrying.");}catch(ArgumentException){throw new Exception("The Akuvox web response was invalid.");}}
}
/// <summary>
/// Certificate pinning helpers that share one fingerprint format: 64 lowercase hex characters of
/// SHA-256 over the certificate's raw bytes.
/// </summary>
static class AkuvoxHttps {
 /// <summary>
 /// Strips whitespace, colons and hyphens and lowercases, so "AB:CD:…" becomes "abcd…". An empty
 /// result means no pin; anything else must be exactly 64 hex characters.
 /// </summary>
 internal static string NormalizeFingerprint(string value){var result=Regex.Replace(value??"",@"[\s:\-]","").ToLowerInvariant();if(result.Length!=0&&!Regex.IsMatch(result,@"\A[0-9a-f]{64}\z"))throw new Exception("Enter the SHA-256 fingerprint of the exact Akuvox HTTPS certificate.");return result;}
 internal static object ReadCertificate(string host,string transport,int port){System.Net.IPAddress address;System.Net.Sockets.TcpClient client=null;byte[] observed=null;if(transport!="https"||!System.Net.IPAddress.TryParse(host,out address)||address.AddressFamily!=System.Net.Sockets.AddressFamily.InterNetwork||address.ToString()!=host)throw new Exception("Read the certificate using the device's private IPv4 address and HTTPS.");var bytes=address.GetAddressBytes();if(!(bytes[0]==10||(bytes[0]==172&&bytes[1]>=16&&bytes[1]<=31)||(bytes[0]==192&&bytes[1]==168)))throw new Exception("Read the certificate using the device's private IPv4 address and HTTPS.");
 // Records the leaf certificate and always returns false, so the handshake aborts and nothing is
 // ever sent over the connection.
 System.Net.Security.RemoteCertificateValidationCallback capture=(sender,certificate,chain,errors)=>{if(certificate!=null)observed=certificate.GetRawCertData();return false;};
 // Connect waits 3.5 s and the handshake 4.5 s. The rejected handshake surfaces as an
 // AggregateException and is ignored, because only the captured certificate matters.
 try{client=new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);if(!client.ConnectAsync(address,port).Wait(3500))throw new TimeoutException();using(var tls=new System.Net.Security.SslStream(client.GetStream(),false,capture))tls.AuthenticateAsClientAsync(host,null,System.Security.Authentication.SslProtocols.Tls12,false).Wait(4500);}catch(AggregateException){}catch(TimeoutException){}finally{if(client!=null)client.Dispose();}
 // Returns host, port, subject, issuer, fingerprint and UTC expiry date, and refuses a certificate
 // outside its validity window.
 if(observed==null)throw new Exception("No HTTPS certificate was received. Check the device IP and HTTPS port.");using(var leaf=new System.Security.Cryptography.X509Certificates.X509Certificate2(observed)){if(!IsCurrent(leaf))throw new Exception("The device certificate is expired or not yet valid.");return new{host,port,subject=leaf.Subject,issuer=leaf.Issuer,fingerprint=Fingerprint(leaf),expires=leaf.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)};}}
 /// <summary>
 /// An empty fingerprint leaves the request's validation untouched. Otherwise HTTPS is required.
 /// Keep-alive is off and the connection group is keyed by fingerprint, so connections are not
 /// pooled across requests or shared with a different pin.
 /// </summary>
 internal static void Configure(HttpWebRequest request,string value){var fingerprint=NormalizeFingerprint(value);if(fingerprint.Length==0)return;if(request.RequestUri.Scheme!=Uri.UriSchemeHttps)throw new Exception("An Akuvox certificate fingerprint requires HTTPS.");request.KeepAlive=false;request.ConnectionGroupName="BRARANIX GYM Akuvox HTTPS "+fingerprint;request.ServerCertificateValidationCallback=(sender,certificate,chain,errors)=>Matches(certificate,chain,errors,fingerprint);}
 /// <summary>
 /// Chain errors are tolerated only when every status flag is UntrustedRoot or PartialChain, which
 /// lets self-signed device certificates pass. The leaf must then be currently valid and match the
 /// pinned fingerprint exactly.
 /// </summary>
 static bool Matches(System.Security.Cryptography.X509Certificates.X509Certificate certificate,System.Security.Cryptography.X509Certificates.X509Chain chain,System.Net.Security.SslPolicyErrors errors,string expected){if(certificate==null||(errors&System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable)!=0)return false;if((errors&System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)!=0&&(chain==null||chain.ChainStatus.Any(status=>(status.Status&~System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot&~System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.PartialChain)!=0)))return false;using(var leaf=new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate))return IsCurrent(leaf)&&string.Equals(Fingerprint(leaf),expected,StringComparison.Ordinal);}
 /// <summary>
 /// Both bounds are inclusive and compared in UTC.
 /// </summary>
 static bool IsCurrent(System.Security.Cryptography.X509Certificates.X509Certificate2 leaf){var now=DateTime.UtcNow;return now>=leaf.NotBefore.ToUniversalTime()&&now<=leaf.NotAfter.ToUniversalTime();}
 /// <summary>
 /// 32 hash bytes become 64 lowercase hex characters with the hyphens removed, the same form
 /// NormalizeFingerprint produces.
 /// </summary>
 static string Fingerprint(System.Security.Cryptography.X509Certificates.X509Certificate2 leaf){using(var sha=System.Security.Cryptography.SHA256.Create())return BitConverter.ToString(sha.ComputeHash(leaf.RawData)).Replace("-","").ToLowerInvariant();}
}
