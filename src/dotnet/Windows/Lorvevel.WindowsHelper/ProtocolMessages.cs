/*
 * Builds every frame the helper sends as UTF-8 JSON. Each has a single property named after the
 * message, whose "_0" holds the value. For example, Accepted("lock") gives
 * {"accepted":{"_0":"lock"}}, and Info(true,false) gives
 * {"info":{"_0":{"paired":true,"allowSystemActions":false}}}. No naming policy is set, so
 * anonymous members keep their spelling. Secure writes clientID with that exact casing.
 */
using System.Text.Json;
namespace Lorvevel.WindowsHelper;
internal static class ProtocolMessages
{
    public static byte[] Info(bool paired, bool allowSystemActions) => Frame("info", new { paired, allowSystemActions });
    public static byte[] Rejected(string reason) => Frame("rejected", reason);
    public static byte[] Paired(string sealedSecret) => Frame("paired", sealedSecret);
    public static byte[] Secure(string clientId, string sealedPayload) => Frame("secure", new { clientID = clientId, sealedPayload });
    public static byte[] Accepted(string action) => Frame("accepted", action);
    public static byte[] ConfirmationRequired(string action, string[] busyApps, string token) =>
        Frame("confirmationRequired", new { action, busyApps, confirmationToken = token });
    public static byte[] SoftwareList(string action, object[] software) => Frame("softwareList", new { action, software });
    public static byte[] SoftwareTriggerArmed(string action, string softwareName) => Frame("softwareTriggerArmed", new { action, softwareName });
    public static byte[] Scheduled(string id, string action, long executeAt) => Frame("scheduled", new { id, action, executeAt });
    public static byte[] Schedules(object[] schedules) => Frame("schedules", schedules);
    public static byte[] ScheduleCancelled(string id) => Frame("scheduleCancelled", id);
    public static byte[] ScheduleExecuted(string id) => Frame("scheduleExecuted", id);
    private static byte[] Frame(string name, object value) =>
        JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> { [name] = new { _0 = value } });
}
