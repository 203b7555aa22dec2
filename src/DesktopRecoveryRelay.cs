/*
 * Exceptions: an IOException-derived relay failure with a message, and a rejected code without
 * one.
 */
using System;
using System.IO;
using System.Net.Security;
sealed class DesktopRecoveryRelayException:IOException { internal DesktopRecoveryRelayException(string message):base(message){} }
sealed class DesktopRecoveryCodeRejectedException:Exception { }
/// <summary>
/// Asks the maker's recovery relay to email a code, and to check it, when no SMTP server is set.
/// Like the licence calls, it posts JSON to a fixed HTTPS address with no redirects, short timeouts
/// and no certificate error allowed. A 403 reply to a verify means the relay rejected the code.
/// </summary>
static class DesktopRecoveryRelay {
 const string Relay="https://license.vendor.example/desktop-recovery.php";
 internal static string RequestDesktopCode(string email,string purpose){var reply=Post(new{action="request",email,purpose});object id;if(!reply.TryGetValue("id",out id)||!(id is string)||((string)id).Length<1||((string)id).Length>128)throw new DesktopRecoveryRelayException("The recovery service returned an invalid answer. Try again later or set up SMTP in Settings.");return (string)id;}
 internal static void VerifyDesktopCode(string id,string email,string purpose,string code){var reply=Post(new{action="verify",id,email,purpose,code});if(!Equals(reply.ContainsKey("ok")?reply["ok"]:null,true))throw new DesktopRecoveryRelayException("The recovery service returned an invalid answer. Try again later or set up SMTP in Settings.");}
 static System.Collections.Generic.Dictionary<string,object> Post(object body){
  System.Net.ServicePointManager.SecurityProtocol|=System.Net.SecurityProtocolType.Tls12;
  var http=(System.Net.HttpWebRequest)System.Net.WebRequest.Create(Relay);http.Method="POST";http.ContentType="application/json";http.Timeout=10000;http.ReadWriteTimeout=10000;http.AllowAutoRedirect=false;
  http.ServerCertificateValidationCallback=(sender,certificate,chain,errors)=>errors==SslPolicyErrors.None;
  byte[] bytes=System.Text.Encoding.UTF8.GetBytes(GymServer.Json().Serialize(body));http.ContentLength=bytes.Length;
  try{using(var stream=http.GetRequestStream())stream.Write(bytes,0,bytes.Length);using(var response=(System.Net.HttpWebResponse)http.GetResponse())using(var reader=new StreamReader(response.GetResponseStream())){var value=GymServer.Json().DeserializeObject(reader.ReadToEnd()) as System.Collections.Generic.Dictionary<string,object>;if(value==null)throw new DesktopRecoveryRelayException("The recovery service returned an invalid answer. Try again later or set up SMTP in Settings.");return value;}}
  catch(System.Net.WebException ex){var response=ex.Response as System.Net.HttpWebResponse;try{if(response!=null&&response.StatusCode==System.Net.HttpStatusCode.Forbidden)throw new DesktopRecoveryCodeRejectedException();}finally{if(response!=null)response.Dispose();}throw new DesktopRecoveryRelayException("The recovery service could not be reached. Check the Internet connection, or set up SMTP in Settings.");}
  catch(ArgumentException){throw new DesktopRecoveryRelayException("The recovery service returned an invalid answer. Try again later or set up SMTP in Settings.");}
 }
}
