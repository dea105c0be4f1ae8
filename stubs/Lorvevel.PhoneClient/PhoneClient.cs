// Stand-in for the Lorvevel phone app, which this repository does not have: it speaks the phone's side of
// the helper's protocol as LorvevelServer.cs reads it (mDNS discovery, framing, pairing proof, sealed
// envelopes, signed requests). The tests use it as the phone; Program.cs makes it a command-line tool.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Makaretu.Dns;

namespace Lorvevel.PhoneClient;

internal sealed class PhoneClient : IDisposable
{
    private static readonly DomainName ServiceType = new("_lorvevel._tcp.local");
    private readonly TcpClient connection;
    private readonly NetworkStream stream;
    private byte[] pairingKey = Array.Empty<byte>();

    private PhoneClient(TcpClient connection, string clientId, byte[]? secret)
    {
        this.connection = connection;
        stream = connection.GetStream();
        ClientId = clientId;
        Secret = secret;
    }

    public string ClientId { get; }
    public byte[]? Secret { get; private set; }

    public static async Task<IPEndPoint> FindHelperAsync(TimeSpan timeout)
    {
        var found = new TaskCompletionSource<IPEndPoint>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var multicast = new MulticastService();
        multicast.AnswerReceived += (_, received) =>
        {
            var records = received.Message.Answers.Concat(received.Message.AdditionalRecords).ToArray();
            foreach (var pointer in records.OfType<PTRRecord>().Where(record => record.Name == ServiceType))
            {
                multicast.SendQuery(pointer.DomainName, type: DnsType.SRV);
            }
            var service = records.OfType<SRVRecord>()
                .FirstOrDefault(record => record.TTL > TimeSpan.Zero && record.Name.IsSubdomainOf(ServiceType));
            if (service is not null && received.RemoteEndPoint.AddressFamily == AddressFamily.InterNetwork)
            {
                found.TrySetResult(new IPEndPoint(received.RemoteEndPoint.Address, service.Port));
            }
        };
        multicast.Start();
        var deadline = DateTime.UtcNow + timeout;
        while (!found.Task.IsCompleted && DateTime.UtcNow < deadline)
        {
            multicast.SendQuery(ServiceType, type: DnsType.PTR);
            await Task.WhenAny(found.Task, Task.Delay(TimeSpan.FromSeconds(1)));
        }
        return found.Task.IsCompleted ? found.Task.Result : throw new TimeoutException("No Lorvevel helper found over mDNS.");
    }

    public static async Task<PhoneClient> ConnectAsync(IPEndPoint helper, string clientId, byte[]? secret)
    {
        var connection = new TcpClient();
        await connection.ConnectAsync(helper);
        return new PhoneClient(connection, clientId, secret);
    }

    public JsonObject Hello() => Case("hello", new JsonObject { ["clientID"] = ClientId });

    public JsonObject Pair(string code, string clientName = "Lorvevel phone stand-in")
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        pairingKey = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(code), salt, 50_000, HashAlgorithmName.SHA256, 32);
        var proof = HMACSHA256.HashData(pairingKey, Encoding.UTF8.GetBytes($"{ClientId}|{clientName}"));
        return Case("pair", new JsonObject
        {
            ["clientID"] = ClientId,
            ["clientName"] = clientName,
            ["salt"] = Convert.ToBase64String(salt),
            ["proof"] = Convert.ToBase64String(proof)
        });
    }

    public JsonObject Perform(string action) => Case("perform", Command(action));

    public JsonObject Confirm(string action, string token) =>
        Case("confirm", new JsonObject { ["confirmationToken"] = token, ["command"] = Command(action) });

    public JsonObject ListSoftware(string action) => Case("listSoftware", Command(action));

    public JsonObject Trigger(string action, string processId, string name) => Case("softwareTrigger", new JsonObject
    {
        ["command"] = Command(action),
        ["software"] = new JsonObject { ["id"] = processId, ["name"] = name }
    });

    public JsonObject Schedule(string action, long executeAt) => Case("schedule", Signed(
        new JsonObject { ["clientID"] = ClientId, ["action"] = action, ["executeAt"] = executeAt },
        $"schedule|{action}|{executeAt}"));

    public JsonObject ListSchedules() => Case("listSchedules", Command("listSchedules"));

    public JsonObject Cancel(string scheduleId) => Case("cancelSchedule", Signed(
        new JsonObject { ["clientID"] = ClientId, ["scheduleID"] = scheduleId }, $"cancel|{scheduleId}"));

    public JsonObject Execute(string scheduleId) => Case("executeSchedule", Signed(
        new JsonObject { ["clientID"] = ClientId, ["scheduleID"] = scheduleId }, $"execute-schedule|{scheduleId}"));

    /// <summary>Sends hello and pair as they are, and every other request sealed in a secure envelope.</summary>
    public async Task SendAsync(JsonObject request)
    {
        if (!request.ContainsKey("hello") && !request.ContainsKey("pair"))
        {
            var sealedPayload = Seal(Encoding.UTF8.GetBytes(request.ToJsonString()), Secret!);
            request = Case("secure", new JsonObject { ["clientID"] = ClientId, ["sealedPayload"] = sealedPayload });
        }
        var payload = Encoding.UTF8.GetBytes(request.ToJsonString());
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)payload.Length);
        await stream.WriteAsync(header);
        await stream.WriteAsync(payload);
    }

    /// <summary>Reads one frame: a secure one is opened, and a paired one keeps the secret it carries.</summary>
    public async Task<JsonNode> ReceiveAsync(CancellationToken token = default)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        var payload = new byte[BinaryPrimitives.ReadUInt32BigEndian(header)];
        await stream.ReadExactlyAsync(payload, token);
        var reply = JsonNode.Parse(payload)!;
        if (reply["secure"]?["_0"]?["sealedPayload"]?.GetValue<string>() is { } sealedReply)
        {
            return JsonNode.Parse(Open(sealedReply, Secret!))!;
        }
        if (reply["paired"]?["_0"]?.GetValue<string>() is { } sealedSecret)
        {
            Secret = JsonSerializer.Deserialize<byte[]>(Open(sealedSecret, pairingKey));
        }
        return reply;
    }

    public void Dispose() => connection.Dispose();

    private static JsonObject Case(string name, JsonNode value) => new() { [name] = new JsonObject { ["_0"] = value } };

    private JsonObject Command(string action) =>
        Signed(new JsonObject { ["clientID"] = ClientId, ["action"] = action }, action);

    private JsonObject Signed(JsonObject payload, string signedFields)
    {
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        var canonical = $"{ClientId}|{signedFields}|{timestamp}|{nonce}";
        payload["timestamp"] = timestamp;
        payload["nonce"] = nonce;
        payload["signature"] = Convert.ToBase64String(HMACSHA256.HashData(Secret!, Encoding.UTF8.GetBytes(canonical)));
        return payload;
    }

    private static string Seal(byte[] plaintext, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using var aesGcm = new AesGcm(key, tag.Length);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
        return Convert.ToBase64String([.. nonce, .. ciphertext, .. tag]);
    }

    private static byte[] Open(string sealedPayload, byte[] key)
    {
        var combined = Convert.FromBase64String(sealedPayload);
        var plaintext = new byte[combined.Length - 28];
        using var aesGcm = new AesGcm(key, 16);
        aesGcm.Decrypt(combined[..12], combined[12..^16], combined[^16..], plaintext);
        return plaintext;
    }
}
