// Stand-in for the Lorvevel phone app: one command a run against the helper found over mDNS, every reply
// frame printed opened. The clientID and the paired secret are kept in lorvevel-phone.json in the current folder.
using System.Text.Json.Nodes;
using Lorvevel.PhoneClient;

const string StatePath = "lorvevel-phone.json";
const string Usage = """
    usage: Lorvevel.PhoneClient hello | pair CODE | perform ACTION | confirm ACTION TOKEN | software ACTION
           | trigger ACTION PROCESSID NAME | schedule ACTION SECONDS | schedules | cancel ID | execute ID
    """;

var executeAt = args is ["schedule", _, var seconds] && long.TryParse(seconds, out var delay)
    ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() + delay
    : 0;
Func<PhoneClient, JsonObject>? build = args switch
{
    ["hello"] => phone => phone.Hello(),
    ["pair", var code] => phone => phone.Pair(code),
    ["perform", var action] => phone => phone.Perform(action),
    ["confirm", var action, var token] => phone => phone.Confirm(action, token),
    ["software", var action] => phone => phone.ListSoftware(action),
    ["trigger", var action, var processId, var name] => phone => phone.Trigger(action, processId, name),
    ["schedule", var action, _] when executeAt > 0 => phone => phone.Schedule(action, executeAt),
    ["schedules"] => phone => phone.ListSchedules(),
    ["cancel", var id] => phone => phone.Cancel(id),
    ["execute", var id] => phone => phone.Execute(id),
    _ => null
};
if (build is null)
{
    Console.Error.WriteLine(Usage);
    return 2;
}
var state = File.Exists(StatePath) ? JsonNode.Parse(File.ReadAllText(StatePath))! : new JsonObject { ["clientID"] = Guid.NewGuid().ToString() };
var secretText = state["secret"]?.GetValue<string>();
if (secretText is null && args[0] is not ("hello" or "pair"))
{
    Console.Error.WriteLine("Not paired yet: run pair CODE first.");
    return 2;
}
var helper = await PhoneClient.FindHelperAsync(TimeSpan.FromSeconds(10));
using var phone = await PhoneClient.ConnectAsync(helper, state["clientID"]!.GetValue<string>(),
    secretText is null ? null : Convert.FromBase64String(secretText));
Console.WriteLine($"helper at {helper}");
await phone.SendAsync(build(phone));
using var until = new CancellationTokenSource(executeAt > 0
    ? TimeSpan.FromSeconds(executeAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2)
    : TimeSpan.FromSeconds(30));
try
{
    do
    {
        Console.WriteLine((await phone.ReceiveAsync(until.Token)).ToJsonString());
    }
    while (executeAt > 0);
}
catch (OperationCanceledException) { }
if (phone.Secret is not null)
{
    state["secret"] = Convert.ToBase64String(phone.Secret);
    File.WriteAllText(StatePath, state.ToJsonString());
}
return 0;
