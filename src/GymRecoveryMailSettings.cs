/// <summary>
/// Recovery mail settings, off by default, with port 587 preset.
/// </summary>
class GymRecoveryMailSettings{
 public bool enabled=false;public string host="",from="",username="",password="";public int port=587;
}
