/// <summary>
/// Data holders for a member's delivery to a device and a sync outcome; strings default empty,
/// status to "not-sent".
/// </summary>
class DeliveryRecord {
 public string memberId=""; public string deviceId=""; public string sentAt=""; public string checkedAt=""; public string status="not-sent"; public string message=""; public string fingerprint="";
}
class SyncOutcome {public VerificationResult verification; public string memberId=""; public string deviceId=""; public string status=""; public string message="";}
