/*
 * Drives every helper job the way the phone does: each test connects one or more clients, usually
 * pairs them, sends requests and checks the reply frames. Each reply has the shape {name: {"_0":
 * value}} built by ProtocolMessages. Results of system actions are checked through a per-test log
 * file that the programs in stubs/bin append to. ActionsAsync waits for the log and gives it a
 * short extra wait, so an action that should not run shows up too. All tests share the single
 * server from HelperFixture, so a test restores any server setting it changes.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;
namespace Lorvevel.WindowsHelper.Tests;
using PhoneClient = Lorvevel.PhoneClient.PhoneClient;
/// <summary>Each job as the phone asks for it over the network; actions reach the stand-ins in stubs/bin, which log them.</summary>
public sealed class HelperJobsTests : IClassFixture<HelperFixture>, IDisposable
{
    private const string Lock = "rundll32.exe user32.dll,LockWorkStation";
    private readonly HelperFixture helper;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own log file and sees no
    /// lines from the others.
    /// </summary>
    private readonly string actionLog = Path.Combine(HelperFixture.Root, Guid.NewGuid().ToString("N") + ".log");
    private readonly List<PhoneClient> phones = new();
    public HelperJobsTests(HelperFixture helper)
    {
        this.helper = helper;
        Environment.SetEnvironmentVariable("LORVEVEL_ACTION_LOG", actionLog);
        // Reset on every test, because PerformNow switches it off and a failed assertion there
        // could leave it off.
        helper.Server.AllowSystemActions = true;
    }
    [Fact]
    public async Task HelloAndPairing()
    {
        var phone = await ConnectAsync();
        Assert.False((bool)(await AskAsync(phone, phone.Hello()))["info"]!["_0"]!["paired"]!);
        var code = helper.Server.PairingCode;
        // Shifts the code by one and wraps it to six digits, so it always differs from the real
        // code: "123456" gives "123457", and "999999" gives 1000000 % 1000000 = 0, which is
        // "000000".
        var wrongCode = ((int.Parse(code) + 1) % 1_000_000).ToString("D6");
        Assert.Equal(Localizer.Get("wrongCode"), (string?)(await AskAsync(phone, phone.Pair(wrongCode)))["rejected"]!["_0"]);
        // A rejected code must not pair the client.
        Assert.False((bool)(await AskAsync(phone, phone.Hello()))["info"]!["_0"]!["paired"]!);
        Assert.NotNull((await AskAsync(phone, phone.Pair(code)))["paired"]);
        Assert.NotNull(phone.Secret);
        // A successful pairing makes the server rotate its pairing code.
        Assert.NotEqual(code, helper.Server.PairingCode);
        var info = (await AskAsync(phone, phone.Hello()))["info"]!["_0"]!;
        Assert.True((bool)info["paired"]!);
        Assert.True((bool)info["allowSystemActions"]!);
    }
    [Fact]
    public async Task PerformNow()
    {
        var phone = await PairedPhoneAsync();
        // "hibernate" has no entry in SystemActionExecutor's command table.
        Assert.Equal(Localizer.Get("unsupported"), Rejection(await AskAsync(phone, phone.Perform("hibernate"))));
        helper.Server.AllowSystemActions = false;
        // The switch also blocks supported actions. It is turned back on at once so the next
        // request is accepted.
        Assert.Equal(Localizer.Get("actionsLocked"), Rejection(await AskAsync(phone, phone.Perform("lock"))));
        helper.Server.AllowSystemActions = true;
        Assert.Equal("lock", (string?)(await AskAsync(phone, phone.Perform("lock")))["accepted"]!["_0"]);
        // Comparing the whole log to one line also shows that neither rejected request ran
        // anything.
        Assert.Equal(new[] { Lock }, await ActionsAsync(1));
    }
    [Fact]
    public async Task RestartAfterConfirmation()
    {
        var phone = await PairedPhoneAsync();
        // A restart is not carried out at once. The reply lists busy apps, possibly none, and
        // gives a token to confirm with.
        var confirmation = (await AskAsync(phone, phone.Perform("restart")))["confirmationRequired"]!["_0"]!;
        Assert.Equal("restart", (string?)confirmation["action"]);
        Assert.NotNull(confirmation["busyApps"]!.AsArray());
        // A wrong token is reported in the same way as an expired one.
        Assert.Equal(Localizer.Get("confirmationExpired"), Rejection(await AskAsync(phone, phone.Confirm("restart", "not-the-token"))));
        var token = (string)confirmation["confirmationToken"]!;
        Assert.Equal("restart", (string?)(await AskAsync(phone, phone.Confirm("restart", token)))["accepted"]!["_0"]);
        Assert.Equal(new[] { "shutdown.exe /r /t 0" }, await ActionsAsync(1));
    }
    [Fact]
    public async Task ListSoftwareOnlySigned()
    {
        var phone = await PairedPhoneAsync();
        // Built once and sent twice, so the second send repeats the same timestamp, nonce and
        // signature.
        var request = phone.ListSoftware("shutDown");
        var list = (await AskAsync(phone, request))["softwareList"]!["_0"]!;
        Assert.Equal("shutDown", (string?)list["action"]);
        Assert.NotNull(list["software"]!.AsArray());
        // Replaying an identical signed request is rejected.
        Assert.Equal(Localizer.Get("softwareUnauthenticated"), Rejection(await AskAsync(phone, request)));
        var forged = phone.ListSoftware("shutDown");
        // A signature of the right length that was not computed from the shared secret.
        forged["listSoftware"]!["_0"]!["signature"] = Convert.ToBase64String(new byte[32]);
        Assert.Equal(Localizer.Get("softwareUnauthenticated"), Rejection(await AskAsync(phone, forged)));
    }
    [Fact]
    public async Task ActionWhenAppExits()
    {
        var phone = await PairedPhoneAsync();
        // A process id that no live process is expected to have cannot be armed.
        Assert.Equal(Localizer.Get("softwareTrigger"), Rejection(await AskAsync(phone, phone.Trigger("lock", int.MaxValue.ToString(), "gone"))));
        // A real process that exits by itself after about two seconds. It needs a sleep executable
        // on PATH.
        using var app = Process.Start("sleep", "2");
        var armed = (await AskAsync(phone, phone.Trigger("lock", app.Id.ToString(), "sleep")))["softwareTriggerArmed"]!["_0"]!;
        Assert.Equal("sleep", (string?)armed["softwareName"]);
        // Arming must not act while the process still runs.
        Assert.False(File.Exists(actionLog));
        Assert.Equal(new[] { Lock }, await ActionsAsync(1));
        Assert.True(app.HasExited);
    }
    [Fact]
    public async Task ScheduledActions()
    {
        var phone = await PairedPhoneAsync();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Assert.Equal(Localizer.Get("invalidSchedule"), Rejection(await AskAsync(phone, phone.Schedule("lock", now - 1))));
        // Three schedules, all nine seconds ahead. One is cancelled, one is run early and one is
        // left to fire on time.
        var scheduled = (await AskAsync(phone, phone.Schedule("lock", now + 9)))["scheduled"]!["_0"]!;
        var id = (string)scheduled["id"]!;
        var cancelled = (string)(await AskAsync(phone, phone.Schedule("shutDown", now + 9)))["scheduled"]!["_0"]!["id"]!;
        var executed = (string)(await AskAsync(phone, phone.Schedule("sleep", now + 9)))["scheduled"]!["_0"]!["id"]!;
        var listed = (await AskAsync(phone, phone.ListSchedules()))["schedules"]!["_0"]!.AsArray();
        // Both sides are sorted, so the order in which the server lists schedules does not matter.
        Assert.Equal(new[] { cancelled, executed, id }.Order(), listed.Select(schedule => (string)schedule!["id"]!).Order());
        Assert.Equal(cancelled, (string?)(await AskAsync(phone, phone.Cancel(cancelled)))["scheduleCancelled"]!["_0"]);
        // Cancelling the same id twice fails the second time.
        Assert.Equal(Localizer.Get("scheduleNotFound"), Rejection(await AskAsync(phone, phone.Cancel(cancelled))));
        Assert.Equal(executed, (string?)(await AskAsync(phone, phone.Execute(executed)))["scheduleExecuted"]!["_0"]);
        Assert.Equal(new[] { "rundll32.exe powrprof.dll,SetSuspendState 0,1,0" }, await ActionsAsync(1));
        // The lock schedule fires by itself, and the server sends this frame without a request.
        // The 15-second receive timeout covers the nine-second wait.
        Assert.Equal(id, (string?)(await ReceiveAsync(phone))["scheduleExecuted"]!["_0"]);
        Assert.Single((await AskAsync(phone, phone.ListSchedules()))["schedules"]!["_0"]!.AsArray());
        Assert.Equal(Lock, (await ActionsAsync(2))[1]);
        // Shows the schedule did not fire before its second.
        Assert.True(DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= now + 9);
    }
    /// <summary>
    /// xUnit calls this after each test, which closes every connection the test opened.
    /// </summary>
    public void Dispose() => phones.ForEach(phone => phone.Dispose());
    private async Task<PhoneClient> ConnectAsync()
    {
        // A fresh random client id and no secret, so each connection starts unpaired and tests
        // cannot see each other's pairings.
        var phone = await PhoneClient.ConnectAsync(helper.Helper, Guid.NewGuid().ToString(), null);
        phones.Add(phone);
        return phone;
    }
    private async Task<PhoneClient> PairedPhoneAsync()
    {
        var phone = await ConnectAsync();
        // Reads the code again each time, because every successful pairing rotates it.
        Assert.NotNull((await AskAsync(phone, phone.Pair(helper.Server.PairingCode)))["paired"]);
        return phone;
    }
    /// <summary>
    /// Assumes the next frame is the reply to this request.
    /// </summary>
    private static async Task<JsonNode> AskAsync(PhoneClient phone, JsonObject request)
    {
        await phone.SendAsync(request);
        return await ReceiveAsync(phone);
    }
    private static async Task<JsonNode> ReceiveAsync(PhoneClient phone)
    {
        // After 15 seconds the wait is cancelled, so a missing reply fails the test instead of
        // hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        return await phone.ReceiveAsync(timeout.Token);
    }
    /// <summary>
    /// Null when the reply is anything other than a rejection, so Assert.Equal fails with both
    /// values instead of throwing.
    /// </summary>
    private static string? Rejection(JsonNode reply) => (string?)reply["rejected"]?["_0"];
    /// <summary>The command lines the stand-ins logged, once there are at least <paramref name="count"/>, and a moment more for any that should not be there.</summary>
    private async Task<string[]> ActionsAsync(int count)
    {
        // Polls every 100 ms, at most 150 times (about 15 seconds), until the log has at least
        // count lines.
        for (var waited = 0; waited < 150 && (!File.Exists(actionLog) || File.ReadAllLines(actionLog).Length < count); waited++)
        {
            await Task.Delay(100);
        }
        // The extra 300 ms lets an action that should not have run also reach the log before it is
        // read.
        await Task.Delay(300);
        return File.Exists(actionLog) ? File.ReadAllLines(actionLog) : Array.Empty<string>();
    }
}
