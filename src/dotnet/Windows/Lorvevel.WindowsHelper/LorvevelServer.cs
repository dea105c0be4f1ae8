/*
 * Runs a TCP server that advertises itself through DNS service discovery and serves phone clients
 * that send 4-byte big-endian length-prefixed JSON frames. StartAsync accepts connections and
 * gives each one its own HandleClientAsync loop. Before pairing, a client can only say hello or
 * pair. Pairing checks a proof derived from the current six-digit code and stores a fresh 32-byte
 * secret in PairingStore. After that, requests arrive in a "secure" envelope sealed with AES-GCM
 * under that secret. Each inner request carries an HMAC signature, a timestamp and a nonce.
 * Nonces, pending confirmations and scheduled actions live in dictionaries that are only touched
 * under nonceGate, and Dispose cancels the shared token to stop everything.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lorvevel.WindowsHelper;

internal sealed class LorvevelServer : IDisposable
{
    /// <summary>
    /// Largest accepted incoming frame body: 65,536 bytes, checked against the length header in
    /// ReadFrameAsync.
    /// </summary>
    private const int MaximumPayloadSize = 64 * 1024;
    private readonly CancellationTokenSource cancellation = new();
    /// <summary>
    /// Port 0 lets the operating system choose a free port; StartAsync reads the chosen port back
    /// and advertises it.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Any, 0);
    private readonly PairingStore pairingStore = new();
    /// <summary>
    /// One lock guards all four dictionaries below, so a schedule id is added to or removed from
    /// schedules and scheduledActions together.
    /// </summary>
    private readonly object nonceGate = new();
    /// <summary>
    /// Maps each accepted nonce to the time it was accepted; AcceptNonce drops entries older than
    /// one minute.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> usedNonces = new();
    /// <summary>
    /// Keyed by a single-use confirmation token; each entry records the client, the action and an
    /// expiry 30 seconds after it was issued.
    /// </summary>
    private readonly Dictionary<string, PendingConfirmation> confirmations = new();
    /// <summary>
    /// Holds the cancellation source of each pending schedule; whichever code path removes an entry
    /// here is the one that disposes its source.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> schedules = new();
    /// <summary>
    /// Mirrors schedules with the data reported by listSchedules and used by executeSchedule.
    /// </summary>
    private readonly Dictionary<string, ScheduledAction> scheduledActions = new();
    /// <summary>
    /// Loaded once at construction; the property setter writes changes back through HelperSettings.
    /// </summary>
    private bool allowSystemActions = HelperSettings.LoadAllowSystemActions();
    private Makaretu.Dns.ServiceDiscovery? discovery;
    private Makaretu.Dns.ServiceProfile? advertisedProfile;

    public event Action<string>? StatusChanged;
    public event Action<string>? PairingCodeChanged;
    public string PairingCode { get; private set; } = CreatePairingCode();

    public bool AllowSystemActions
    {
        get => allowSystemActions;
        set
        {
            // Persists only on a real change, so setting the same value again does not call
            // SaveAllowSystemActions.
            if (allowSystemActions == value)
            {
                return;
            }

            allowSystemActions = value;
            HelperSettings.SaveAllowSystemActions(value);
        }
    }

    /// <summary>
    /// The old code stops working at once, because pairing always checks against the current
    /// PairingCode; listeners get the new value.
    /// </summary>
    public void RotatePairingCode()
    {
        PairingCode = CreatePairingCode();
        PairingCodeChanged?.Invoke(PairingCode);
    }

    /// <summary>
    /// Runs until Dispose cancels the token; every accepted client is handled without being
    /// awaited, so one slow connection does not block the accept loop.
    /// </summary>
    public async Task StartAsync()
    {
        try
        {
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            discovery = new Makaretu.Dns.ServiceDiscovery();
            // The service name is the machine name and the service type is "_lorvevel._tcp"; the
            // two text properties are sent with each advertisement.
            var profile = new Makaretu.Dns.ServiceProfile(Environment.MachineName, "_lorvevel._tcp", (ushort)port);
            profile.AddProperty("version", "9");
            profile.AddProperty("platform", "windows");
            discovery.Advertise(profile);
            advertisedProfile = profile;
            discovery.Announce(profile);
            // Re-announcing runs in the background on the same token, so Dispose stops it as well.
            _ = AnnouncePeriodicallyAsync(profile, cancellation.Token);
            StatusChanged?.Invoke(Localizer.Get("visible"));

            // A cancellation from Dispose surfaces as OperationCanceledException and ends the
            // method silently; any other failure is reported through StatusChanged with the
            // exception message.
            while (!cancellation.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(cancellation.Token);
                _ = HandleClientAsync(client, cancellation.Token);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception error) { StatusChanged?.Invoke(Localizer.Format("networkError", error.Message)); }
    }

    /// <summary>
    /// Announces a second time 2 seconds after start, then once a minute until the token is
    /// cancelled.
    /// </summary>
    private async Task AnnouncePeriodicallyAsync(Makaretu.Dns.ServiceProfile profile, CancellationToken token)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), token);
            discovery?.Announce(profile);
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            while (await timer.WaitForNextTickAsync(token))
            {
                discovery?.Announce(profile);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Serves one connection, one frame at a time, until the peer closes it, an I/O error occurs or
    /// the server shuts down. Requests are tried in this order: hello, pair, then the secure
    /// envelope. Inside the envelope the order is listSoftware, softwareTrigger, cancelSchedule,
    /// executeSchedule, schedule, listSchedules, and finally perform or confirm. Each reply inside
    /// the envelope is sealed with the client's secret. Other exceptions end the task, and the
    /// using declaration still disposes the connection.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken token)
    {
        // Disposing the TcpClient when the method exits also closes the stream used by any
        // schedule task started from this connection.
        using var connection = client;
        try
        {
            var stream = client.GetStream();
            while (!token.IsCancellationRequested)
            {
                // Each parsed document is disposed at the end of its loop iteration, including
                // after continue.
                using var request = await ReadFrameAsync(stream, token);
                if (TryReadClientId(request.RootElement, "hello", out var helloClientId))
                {
                    // Hello needs no authentication; the reply only says whether this client id
                    // has a stored secret and whether system actions are enabled.
                    await WriteFrameAsync(
                        stream,
                        ProtocolMessages.Info(pairingStore.Get(helloClientId) is not null, AllowSystemActions),
                        token);
                    continue;
                }

                if (TryReadPairingRequest(request.RootElement, out var pairing))
                {
                    // accessCode is the PBKDF2 key derived from the current code and the client's
                    // salt; it is used only to seal the new secret for this reply.
                    if (!TryVerifyPairing(pairing, PairingCode, out var accessCode))
                    {
                        await WriteFrameAsync(stream, ProtocolMessages.Rejected(Localizer.Get("wrongCode")), token);
                        continue;
                    }

                    // A new random secret replaces any earlier one stored for the same client id,
                    // so a device can pair again with a fresh code.
                    var pairedSecret = RandomNumberGenerator.GetBytes(32);
                    // Persist trust before proving it to the phone client so a verified
                    // client can never end up registered on this computer but not on the phone.
                    if (!pairingStore.Set(pairing.ClientId, pairedSecret))
                    {
                        await WriteFrameAsync(stream, ProtocolMessages.Rejected(Localizer.Get("saveKey")), token);
                        continue;
                    }

                    // System.Text.Json writes a byte array as a base64 JSON string, so the sealed
                    // plaintext is that quoted string, not the raw 32 bytes.
                    var sealedSecret = Seal(JsonSerializer.SerializeToUtf8Bytes(pairedSecret), accessCode);
                    await WriteFrameAsync(stream, ProtocolMessages.Paired(sealedSecret), token);
                    // Rotating only after a successful pairing makes each code good for one
                    // pairing; wrong-code attempts leave it unchanged.
                    RotatePairingCode();
                    continue;
                }

                if (!TryReadSecureEnvelope(request.RootElement, out var envelope))
                {
                    await WriteFrameAsync(stream, ProtocolMessages.Rejected(Localizer.Get("unknownCommand")), token);
                    continue;
                }

                var secret = pairingStore.Get(envelope.ClientId);
                // An unknown client id and a payload that fails AES-GCM authentication get the
                // same rejection.
                if (secret is null || !TryOpen(envelope.SealedPayload, secret, out var plaintext))
                {
                    await WriteFrameAsync(stream, ProtocolMessages.Rejected(Localizer.Get("unauthenticated")), token);
                    continue;
                }

                using var secureRequest = JsonDocument.Parse(plaintext);
                if (TryReadListSoftware(secureRequest.RootElement, out var softwareCommand))
                {
                    // The checks short-circuit: Verify runs before AcceptNonce, so a request with
                    // a bad signature or a stale timestamp never uses up a nonce. Listing running
                    // apps does not depend on AllowSystemActions.
                    var response = softwareCommand.ClientId != envelope.ClientId ||
                        !Verify(softwareCommand, secret) ||
                        !AcceptNonce(softwareCommand.Nonce)
                        ? ProtocolMessages.Rejected(Localizer.Get("softwareUnauthenticated"))
                        : ProtocolMessages.SoftwareList(softwareCommand.Action,
                            Process.GetProcesses()
                            .Where(SystemActionExecutor.IsApp)
                            .Select(process => new { id = process.Id.ToString(), name = process.ProcessName })
                            .DistinctBy(item => item.id).OrderBy(item => item.name).Cast<object>().ToArray());
                    // Ids are process ids as decimal strings, duplicates by id are dropped, and
                    // the list is sorted by process name.
                    await WriteFrameAsync(stream, ProtocolMessages.Secure(envelope.ClientId, Seal(response, secret)), token);
                    continue;
                }

                if (TryReadSoftwareTrigger(secureRequest.RootElement, out var softwareTrigger))
                {
                    var triggerCommand = softwareTrigger.Command;
                    // All six checks must pass. The process id must belong to a running process at
                    // the moment the request arrives.
                    var response = !AllowSystemActions ||
                        triggerCommand.ClientId != envelope.ClientId ||
                        !Verify(triggerCommand, secret) ||
                        !AcceptNonce(triggerCommand.Nonce) ||
                        !SystemActionExecutor.IsSupported(triggerCommand.Action) ||
                        !ProcessExists(softwareTrigger.SoftwareId)
                        ? ProtocolMessages.Rejected(Localizer.Get("softwareTrigger"))
                        : (ExecuteWhenProcessEndsAsync(
                            softwareTrigger.SoftwareId,
                            triggerCommand.Action),
                            ProtocolMessages.SoftwareTriggerArmed(triggerCommand.Action, softwareTrigger.SoftwareName)).Item2;
                    await WriteFrameAsync(stream, ProtocolMessages.Secure(envelope.ClientId, Seal(response, secret)), token);
                    continue;
                }

                if (TryReadCancellation(secureRequest.RootElement, out var cancellationRequest))
                {
                    // Stays null unless the request is verified and the id is still pending, so
                    // both a bad signature and an unknown id produce scheduleNotFound.
                    CancellationTokenSource? scheduleToCancel = null;
                    if (cancellationRequest.ClientId == envelope.ClientId &&
                        Verify(cancellationRequest, secret) &&
                        AcceptNonce(cancellationRequest.Nonce))
                    {
                        lock (nonceGate)
                        {
                            // Removing the entry here makes this handler responsible for disposing
                            // the source; the finally block in ExecuteScheduleAsync then finds
                            // nothing to remove.
                            if (schedules.Remove(cancellationRequest.ScheduleId, out var scheduled))
                            {
                                scheduleToCancel = scheduled;
                            }
                            scheduledActions.Remove(cancellationRequest.ScheduleId);
                        }
                    }

                    byte[] response;
                    if (scheduleToCancel is null)
                    {
                        response = ProtocolMessages.Rejected(Localizer.Get("scheduleNotFound"));
                    }
                    else
                    {
                        // Cancelling wakes ExecuteScheduleAsync if it is still waiting for its
                        // notice time, so it skips the action.
                        scheduleToCancel.Cancel();
                        scheduleToCancel.Dispose();
                        response = ProtocolMessages.ScheduleCancelled(cancellationRequest.ScheduleId);
                    }
                    await WriteFrameAsync(
                        stream,
                        ProtocolMessages.Secure(envelope.ClientId, Seal(response, secret)),
                        token);
                    continue;
                }

                if (TryReadScheduleExecution(secureRequest.RootElement, out var executionRequest))
                {
                    CancellationTokenSource? scheduleToRun = null;
                    ScheduledAction? actionToRun = null;
                    if (executionRequest.ClientId == envelope.ClientId &&
                        Verify(executionRequest, secret) &&
                        AcceptNonce(executionRequest.Nonce) &&
                        AllowSystemActions)
                    {
                        lock (nonceGate)
                        {
                            if (schedules.Remove(executionRequest.ScheduleId, out var scheduled))
                            {
                                scheduleToRun = scheduled;
                            }
                            if (scheduledActions.Remove(executionRequest.ScheduleId, out var scheduled2))
                            {
                                actionToRun = scheduled2;
                            }
                        }
                    }

                    byte[] response;
                    // Both maps must have yielded an entry before the action runs early.
                    if (scheduleToRun is null || actionToRun is null)
                    {
                        response = ProtocolMessages.Rejected(Localizer.Get("scheduleNotFound"));
                    }
                    else
                    {
                        // Cancelling the waiting task before starting the action keeps the
                        // scheduled copy from also running at ExecuteAt.
                        scheduleToRun.Cancel();
                        scheduleToRun.Dispose();
                        response = ProtocolMessages.ScheduleExecuted(executionRequest.ScheduleId);
                        _ = PerformAfterResponseAsync(actionToRun.Value.Action);
                    }
                    await WriteFrameAsync(
                        stream,
                        ProtocolMessages.Secure(envelope.ClientId, Seal(response, secret)),
                        token);
                    continue;
                }

                if (TryReadSchedule(secureRequest.RootElement, out var schedule))
                {
                    // The schedule Verify also requires ExecuteAt to be in the future and not too
                    // far ahead; see its checks below.
                    if (schedule.ClientId != envelope.ClientId ||
                        !Verify(schedule, secret) ||
                        !AcceptNonce(schedule.Nonce) ||
                        !SystemActionExecutor.IsSupported(schedule.Action) || !AllowSystemActions)
                    {
                        await WriteFrameAsync(stream, ProtocolMessages.Secure(envelope.ClientId, Seal(
                            ProtocolMessages.Rejected(Localizer.Get("invalidSchedule")), secret)), token);
                        continue;
                    }

                    // The "N" format gives 32 hex digits without hyphens; this id is the key in
                    // both maps and is returned to the client.
                    var id = Guid.NewGuid().ToString("N");
                    var cancellationSource = new CancellationTokenSource();
                    lock (nonceGate)
                    {
                        schedules[id] = cancellationSource;
                        scheduledActions[id] = new ScheduledAction(id, schedule.Action, schedule.ExecuteAt);
                    }
                    // The schedule task writes its notice on this connection's stream. If
                    // ExecuteAt is under five seconds away, that notice goes out without waiting
                    // and can reach the stream before the Scheduled reply below.
                    _ = ExecuteScheduleAsync(id, schedule, cancellationSource.Token, stream, envelope.ClientId, secret);
                    await WriteFrameAsync(
                        stream,
                        ProtocolMessages.Secure(
                            envelope.ClientId,
                            Seal(ProtocolMessages.Scheduled(id, schedule.Action, schedule.ExecuteAt), secret)),
                        token);
                    continue;
                }

                if (TryReadListSchedules(secureRequest.RootElement, out var listRequest))
                {
                    byte[] response;
                    if (listRequest.ClientId != envelope.ClientId ||
                        !Verify(listRequest, secret) ||
                        !AcceptNonce(listRequest.Nonce))
                    {
                        response = ProtocolMessages.Rejected(Localizer.Get("unauthenticated"));
                    }
                    else
                    {
                        ScheduledAction[] visible;
                        lock (nonceGate)
                        {
                            // The copy is taken under the lock and serialized outside it; it
                            // contains every pending schedule, whichever client created it.
                            visible = scheduledActions.Values.ToArray();
                        }
                        response = ProtocolMessages.Schedules(visible.Select(schedule =>
                                new { id = schedule.Id, action = schedule.Action, executeAt = schedule.ExecuteAt })
                                .Cast<object>().ToArray());
                    }
                    await WriteFrameAsync(stream, ProtocolMessages.Secure(envelope.ClientId, Seal(response, secret)), token);
                    continue;
                }

                // Handles both "perform" and "confirm". A request that fails to parse or verify
                // gets a sealed rejection, so only the paired client can read it.
                if (!TryReadCommand(secureRequest.RootElement, out var command, out var confirmationToken) ||
                    command.ClientId != envelope.ClientId ||
                    !Verify(command, secret) ||
                    !AcceptNonce(command.Nonce))
                {
                    var rejected = Seal(ProtocolMessages.Rejected(Localizer.Get("unauthenticated")), secret);
                    await WriteFrameAsync(stream, ProtocolMessages.Secure(envelope.ClientId, rejected), token);
                    continue;
                }

                byte[] ack;
                // Checks run in a fixed order: unsupported action, then actions locked, then the
                // confirmation steps, so a locked computer never issues confirmation tokens.
                if (!SystemActionExecutor.IsSupported(command.Action))
                {
                    ack = ProtocolMessages.Rejected(Localizer.Get("unsupported"));
                }
                else if (!AllowSystemActions)
                {
                    ack = ProtocolMessages.Rejected(Localizer.Get("actionsLocked"));
                }
                else if (RequiresConfirmation(command.Action) && confirmationToken is null)
                {
                    // The first request for logOut, restart or shutDown gets a fresh token valid
                    // for 30 seconds; the client repeats the command as "confirm" with that token.
                    var tokenValue = Guid.NewGuid().ToString("N");
                    lock (nonceGate)
                    {
                        confirmations[tokenValue] = new PendingConfirmation(
                            envelope.ClientId,
                            command.Action,
                            DateTimeOffset.UtcNow.AddSeconds(30));
                    }
                    // The token is already stored before the usage query is awaited, so its 30
                    // seconds start before the reply is written.
                    var busyApps = await SystemActionExecutor.GetHighUsageAppsAsync();
                    ack = ProtocolMessages.ConfirmationRequired(command.Action, busyApps, tokenValue);
                }
                else if (RequiresConfirmation(command.Action) && !AcceptConfirmation(confirmationToken, envelope.ClientId, command.Action))
                {
                    // The token has already been used up by AcceptConfirmation, even when it did
                    // not match, so a retry needs a new token.
                    ack = ProtocolMessages.Rejected(Localizer.Get("confirmationExpired"));
                }
                else
                {
                    ack = ProtocolMessages.Accepted(command.Action);
                    // Started without awaiting; the delay inside PerformAfterResponseAsync lets
                    // the awaited write below send the acknowledgement before the action runs.
                    _ = PerformAfterResponseAsync(command.Action);
                }
                await WriteFrameAsync(
                    stream,
                    ProtocolMessages.Secure(envelope.ClientId, Seal(ack, secret)),
                    token);
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// Recognizes the shape {requestName: {"_0": {"clientID": ...}}} and succeeds only for a
    /// non-empty id; a JSON null id counts as empty.
    /// </summary>
    private static bool TryReadClientId(JsonElement root, string requestName, out string clientId)
    {
        clientId = string.Empty;
        if (root.TryGetProperty(requestName, out var request) &&
            request.TryGetProperty("_0", out var payload) &&
            payload.TryGetProperty("clientID", out var identifier))
        {
            clientId = identifier.GetString() ?? string.Empty;
            return clientId.Length > 0;
        }
        return false;
    }

    /// <summary>
    /// Any missing property makes GetProperty throw, and the catch turns that into false. Client
    /// name may be empty, but id, salt and proof must not be.
    /// </summary>
    private static bool TryReadPairingRequest(JsonElement root, out PairingPayload pairing)
    {
        pairing = default;
        if (!root.TryGetProperty("pair", out var request) ||
            !request.TryGetProperty("_0", out var payload))
        {
            return false;
        }

        try
        {
            var clientId = payload.GetProperty("clientID").GetString() ?? string.Empty;
            var clientName = payload.GetProperty("clientName").GetString() ?? string.Empty;
            var salt = payload.GetProperty("salt").GetString() ?? string.Empty;
            var proof = payload.GetProperty("proof").GetString() ?? string.Empty;
            pairing = new PairingPayload(clientId, clientName, salt, proof);
            return clientId.Length > 0 && salt.Length > 0 && proof.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Both the client id and the sealed base64 payload must be present and non-empty; decryption
    /// happens later in TryOpen.
    /// </summary>
    private static bool TryReadSecureEnvelope(JsonElement root, out SecureEnvelopePayload envelope)
    {
        envelope = default;
        if (!root.TryGetProperty("secure", out var secure) ||
            !secure.TryGetProperty("_0", out var payload))
        {
            return false;
        }

        try
        {
            envelope = new SecureEnvelopePayload(
                payload.GetProperty("clientID").GetString() ?? string.Empty,
                payload.GetProperty("sealedPayload").GetString() ?? string.Empty);
            return envelope.ClientId.Length > 0 && envelope.SealedPayload.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// "perform" carries the command directly. "confirm" wraps it with a token. A JSON null token
    /// leaves confirmationToken null, so the request is then treated like a first, unconfirmed
    /// perform.
    /// </summary>
    private static bool TryReadCommand(
        JsonElement root,
        out CommandPayload command,
        out string? confirmationToken)
    {
        command = default;
        confirmationToken = null;
        JsonElement payload;
        if (root.TryGetProperty("perform", out var perform) &&
            perform.TryGetProperty("_0", out var commandPayload))
        {
            payload = commandPayload;
        }
        else if (root.TryGetProperty("confirm", out var confirm) &&
            confirm.TryGetProperty("_0", out var confirmationPayload))
        {
            try
            {
                confirmationToken = confirmationPayload.GetProperty("confirmationToken").GetString();
                payload = confirmationPayload.GetProperty("command");
            }
            catch
            {
                return false;
            }
        }
        else
        {
            return false;
        }

        try
        {
            command = new CommandPayload(
                payload.GetProperty("clientID").GetString() ?? string.Empty,
                payload.GetProperty("action").GetString() ?? string.Empty,
                payload.GetProperty("timestamp").GetInt64(),
                payload.GetProperty("nonce").GetString() ?? string.Empty,
                payload.GetProperty("signature").GetString() ?? string.Empty);
            // Only id and action are checked here; an empty nonce or signature is left for Verify
            // to reject.
            return command.ClientId.Length > 0 && command.Action.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Same command fields as a perform, read through TryParseCommand and checked with the same
    /// signature format.
    /// </summary>
    private static bool TryReadListSoftware(JsonElement root, out CommandPayload command)
    {
        command = default;
        return root.TryGetProperty("listSoftware", out var request) &&
            request.TryGetProperty("_0", out var payload) &&
            TryParseCommand(payload, out command);
    }

    private static bool TryReadListSchedules(JsonElement root, out CommandPayload command)
    {
        command = default;
        return root.TryGetProperty("listSchedules", out var request) &&
            request.TryGetProperty("_0", out var payload) &&
            TryParseCommand(payload, out command);
    }

    /// <summary>
    /// Expects a signed command plus a software object whose id and name were taken from a
    /// listSoftware reply; both must be non-empty.
    /// </summary>
    private static bool TryReadSoftwareTrigger(JsonElement root, out SoftwareTriggerPayload trigger)
    {
        trigger = default;
        if (!root.TryGetProperty("softwareTrigger", out var request) ||
            !request.TryGetProperty("_0", out var payload))
        {
            return false;
        }

        try
        {
            if (!TryParseCommand(payload.GetProperty("command"), out var command))
            {
                return false;
            }
            var software = payload.GetProperty("software");
            trigger = new SoftwareTriggerPayload(
                command,
                software.GetProperty("id").GetString() ?? string.Empty,
                software.GetProperty("name").GetString() ?? string.Empty);
            return trigger.SoftwareId.Length > 0 && trigger.SoftwareName.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A missing property throws KeyNotFoundException and a wrong JSON kind throws
    /// InvalidOperationException; both are caught and turned into false.
    /// </summary>
    private static bool TryParseCommand(JsonElement payload, out CommandPayload command)
    {
        command = default;
        try
        {
            command = new CommandPayload(
                payload.GetProperty("clientID").GetString() ?? string.Empty,
                payload.GetProperty("action").GetString() ?? string.Empty,
                payload.GetProperty("timestamp").GetInt64(),
                payload.GetProperty("nonce").GetString() ?? string.Empty,
                payload.GetProperty("signature").GetString() ?? string.Empty);
            return command.ClientId.Length > 0 && command.Action.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// executeAt and timestamp are read as Unix seconds; a non-integer value fails GetInt64 and the
    /// request is not treated as a schedule.
    /// </summary>
    private static bool TryReadSchedule(JsonElement root, out SchedulePayload schedule)
    {
        schedule = default;
        if (!root.TryGetProperty("schedule", out var request) || !request.TryGetProperty("_0", out var payload))
        {
            return false;
        }
        try
        {
            schedule = new SchedulePayload(
                payload.GetProperty("clientID").GetString() ?? string.Empty,
                payload.GetProperty("action").GetString() ?? string.Empty,
                payload.GetProperty("executeAt").GetInt64(),
                payload.GetProperty("timestamp").GetInt64(),
                payload.GetProperty("nonce").GetString() ?? string.Empty,
                payload.GetProperty("signature").GetString() ?? string.Empty);
            return schedule.ClientId.Length > 0 && schedule.Action.Length > 0;
        }
        catch { return false; }
    }

    private static bool TryReadCancellation(JsonElement root, out CancellationPayload cancellationRequest)
    {
        cancellationRequest = default;
        if (!root.TryGetProperty("cancelSchedule", out var request) || !request.TryGetProperty("_0", out var payload))
        {
            return false;
        }
        try
        {
            cancellationRequest = new CancellationPayload(
                payload.GetProperty("clientID").GetString() ?? string.Empty,
                payload.GetProperty("scheduleID").GetString() ?? string.Empty,
                payload.GetProperty("timestamp").GetInt64(),
                payload.GetProperty("nonce").GetString() ?? string.Empty,
                payload.GetProperty("signature").GetString() ?? string.Empty);
            return cancellationRequest.ClientId.Length > 0 && cancellationRequest.ScheduleId.Length > 0;
        }
        catch { return false; }
    }

    private static bool TryReadScheduleExecution(JsonElement root, out ScheduleExecutionPayload executionRequest)
    {
        executionRequest = default;
        if (!root.TryGetProperty("executeSchedule", out var request) || !request.TryGetProperty("_0", out var payload))
        {
            return false;
        }
        try
        {
            executionRequest = new ScheduleExecutionPayload(
                payload.GetProperty("clientID").GetString() ?? string.Empty,
                payload.GetProperty("scheduleID").GetString() ?? string.Empty,
                payload.GetProperty("timestamp").GetInt64(),
                payload.GetProperty("nonce").GetString() ?? string.Empty,
                payload.GetProperty("signature").GetString() ?? string.Empty);
            return executionRequest.ClientId.Length > 0 && executionRequest.ScheduleId.Length > 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Accepts a timestamp within 30 seconds either way of the local clock. With now = 1,000,
    /// timestamp 970 passes and 969 fails. The signature is base64 HMAC-SHA256 over
    /// "id|action|timestamp|nonce", for example "p1|restart|1000|n1". Invalid base64 returns false,
    /// and FixedTimeEquals also returns false when the lengths differ.
    /// </summary>
    private static bool Verify(CommandPayload command, byte[] secret)
    {
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - command.Timestamp) > 30)
        {
            return false;
        }

        var canonical = $"{command.ClientId}|{command.Action}|{command.Timestamp}|{command.Nonce}";
        var expected = HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(canonical));
        try
        {
            var supplied = Convert.FromBase64String(command.Signature);
            return CryptographicOperations.FixedTimeEquals(expected, supplied);
        }
        catch { return false; }
    }

    /// <summary>
    /// Besides the 30-second timestamp window, ExecuteAt must be after now and at most 2,678,400
    /// seconds later. With now = 1,000, ExecuteAt 1,000 fails, 2,679,400 passes and 2,679,401
    /// fails.
    /// </summary>
    private static bool Verify(SchedulePayload schedule, byte[] secret)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (Math.Abs(now - schedule.Timestamp) > 30 || schedule.ExecuteAt <= now || schedule.ExecuteAt > now + 2_678_400)
        {
            return false;
        }
        var canonical =
            $"{schedule.ClientId}|schedule|{schedule.Action}|{schedule.ExecuteAt}|{schedule.Timestamp}|{schedule.Nonce}";
        var expected = HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(canonical));
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                expected,
                Convert.FromBase64String(schedule.Signature));
        }
        catch { return false; }
    }

    private static bool Verify(CancellationPayload cancellationRequest, byte[] secret)
    {
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - cancellationRequest.Timestamp) > 30)
        {
            return false;
        }
        // The literal "cancel" separates these signatures from the schedule and execute-schedule
        // formats, which otherwise carry the same fields.
        var canonical = $"{cancellationRequest.ClientId}|cancel|{cancellationRequest.ScheduleId}|{cancellationRequest.Timestamp}|{cancellationRequest.Nonce}";
        var expected = HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(canonical));
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                expected,
                Convert.FromBase64String(cancellationRequest.Signature));
        }
        catch { return false; }
    }

    private static bool Verify(ScheduleExecutionPayload executionRequest, byte[] secret)
    {
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - executionRequest.Timestamp) > 30)
        {
            return false;
        }
        // Uses "execute-schedule" as its tag; a signature made for cancelling the same id does not
        // verify here.
        var canonical = $"{executionRequest.ClientId}|execute-schedule|{executionRequest.ScheduleId}|{executionRequest.Timestamp}|{executionRequest.Nonce}";
        var expected = HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(canonical));
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                expected,
                Convert.FromBase64String(executionRequest.Signature));
        }
        catch { return false; }
    }

    /// <summary>
    /// Derives a 32-byte key with PBKDF2-SHA256 using 50,000 iterations over the code and the
    /// client's salt. The client proves it knows the code with base64 HMAC-SHA256 of
    /// "clientId|clientName" under that key. Bad base64 or a mismatch leaves key empty and returns
    /// false.
    /// </summary>
    private static bool TryVerifyPairing(PairingPayload pairing, string code, out byte[] key)
    {
        key = Array.Empty<byte>();
        try
        {
            var salt = Convert.FromBase64String(pairing.Salt);
            key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(code), salt, 50_000, HashAlgorithmName.SHA256, 32);
            var expected = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes($"{pairing.ClientId}|{pairing.ClientName}"));
            var actual = Convert.FromBase64String(pairing.Proof);
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch { key = Array.Empty<byte>(); return false; }
    }

    /// <summary>
    /// The output is base64 of a 12-byte random nonce, then the ciphertext, then the 16-byte tag. A
    /// 10-byte plaintext gives 38 bytes before encoding. The key must be a valid AES length; both
    /// the 32-byte secret and the 32-byte pairing key qualify.
    /// </summary>
    private static string Seal(byte[] plaintext, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[16];
        using var aesGcm = new AesGcm(key, tag.Length);
        aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
        var combined = new byte[nonce.Length + ciphertext.Length + tag.Length];
        Buffer.BlockCopy(nonce, 0, combined, 0, nonce.Length);
        Buffer.BlockCopy(ciphertext, 0, combined, nonce.Length, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, combined, nonce.Length + ciphertext.Length, tag.Length);
        return Convert.ToBase64String(combined);
    }

    /// <summary>
    /// Reverses Seal. 28 bytes is nonce plus tag, so an empty ciphertext still decrypts. A wrong
    /// key or altered bytes make Decrypt throw, which is caught and returns false with an empty
    /// plaintext.
    /// </summary>
    private static bool TryOpen(string sealedPayload, byte[] key, out byte[] plaintext)
    {
        plaintext = Array.Empty<byte>();
        try
        {
            var combined = Convert.FromBase64String(sealedPayload);
            if (combined.Length < 28)
            {
                return false;
            }

            var nonce = combined[..12];
            var tag = combined[^16..];
            var ciphertext = combined[12..^16];
            plaintext = new byte[ciphertext.Length];
            using var aesGcm = new AesGcm(key, tag.Length);
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
            return true;
        }
        catch { plaintext = Array.Empty<byte>(); return false; }
    }


    /// <summary>
    /// Nonces are global across clients and request types. An entry is kept for one minute, longer
    /// than the 30-second timestamp window. A replayed signed message is therefore caught by this
    /// table or fails the clock check in Verify. Stale entries are pruned on every call, under the
    /// same lock as the other dictionaries.
    /// </summary>
    private bool AcceptNonce(string nonce)
    {
        lock (nonceGate)
        {
            var cutoff = DateTimeOffset.UtcNow.AddMinutes(-1);
            foreach (var stale in usedNonces.Where(x => x.Value < cutoff).Select(x => x.Key).ToArray())
            {
                usedNonces.Remove(stale);
            }
            if (usedNonces.ContainsKey(nonce))
            {
                return false;
            }
            usedNonces[nonce] = DateTimeOffset.UtcNow;
            return true;
        }
    }

    /// <summary>
    /// Remove happens before any check, so a token can be tried only once. It must also belong to
    /// the same client and action and must not have expired.
    /// </summary>
    private bool AcceptConfirmation(string? token, string clientId, string action)
    {
        if (token is null)
        {
            return false;
        }
        lock (nonceGate)
        {
            if (!confirmations.Remove(token, out var confirmation))
            {
                return false;
            }
            return confirmation.ClientId == clientId &&
                confirmation.Action == action &&
                confirmation.Expires > DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Only these three actions go through the confirm-token round trip; every other supported
    /// action runs right after it is acknowledged.
    /// </summary>
    private static bool RequiresConfirmation(string action) =>
        action is "logOut" or "restart" or "shutDown";

    /// <summary>
    /// Waits 750 ms before acting, so the acknowledgement written after this task starts has time
    /// to go out.
    /// </summary>
    private static async Task PerformAfterResponseAsync(string action)
    {
        await Task.Delay(TimeSpan.FromMilliseconds(750));
        SystemActionExecutor.Perform(action);
    }

    /// <summary>
    /// Succeeds only when the id parses as an int and a currently running process has that id.
    /// </summary>
    private static bool ProcessExists(string processId) =>
        int.TryParse(processId, out var id) && Process.GetProcesses().Any(process => process.Id == id);

    /// <summary>
    /// The id is parsed again here because it is stored as a string. If the process has already
    /// exited, GetProcessById throws ArgumentException, which is caught, so the action is skipped.
    /// The action runs only after the process exits.
    /// </summary>
    private static async Task ExecuteWhenProcessEndsAsync(string processId, string action)
    {
        if (!int.TryParse(processId, out var id))
        {
            return;
        }
        try
        {
            using var process = Process.GetProcessById(id);
            await process.WaitForExitAsync();
            SystemActionExecutor.Perform(action);
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Waits until five seconds before ExecuteAt, then sends a sealed ScheduleExecuted notice and
    /// performs the action at ExecuteAt. With ExecuteAt at 10:00:00, the notice goes at 09:59:55.
    /// The remaining wait does not observe the token. If writing the notice throws, the action is
    /// skipped. In every case, finally clears whatever entries are still in the maps.
    /// </summary>
    private async Task ExecuteScheduleAsync(
        string id,
        SchedulePayload schedule,
        CancellationToken token,
        NetworkStream stream,
        string clientId,
        byte[] secret)
    {
        try
        {
            var executeAt = DateTimeOffset.FromUnixTimeSeconds(schedule.ExecuteAt);
            var notifyIn = executeAt - TimeSpan.FromSeconds(5) - DateTimeOffset.UtcNow;
            if (notifyIn > TimeSpan.Zero)
            {
                await Task.Delay(notifyIn, token);
            }
            if (!token.IsCancellationRequested)
            {
                await WriteFrameAsync(
                    stream,
                    ProtocolMessages.Secure(
                        clientId,
                        Seal(ProtocolMessages.ScheduleExecuted(id), secret)),
                    CancellationToken.None);
                var executeIn = executeAt - DateTimeOffset.UtcNow;
                if (executeIn > TimeSpan.Zero)
                {
                    await Task.Delay(executeIn, CancellationToken.None);
                }
                SystemActionExecutor.Perform(schedule.Action);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        finally
        {
            lock (nonceGate)
            {
                // The entry is gone here if a cancel or execute request already removed it; that
                // handler has then disposed the source, so it is not disposed twice.
                if (schedules.Remove(id, out var source))
                {
                    source.Dispose();
                }
                scheduledActions.Remove(id);
            }
        }
    }

    /// <summary>
    /// Uniform over 0 to 999,999 and zero-padded, so 4,217 becomes "004217".
    /// </summary>
    private static string CreatePairingCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    /// <summary>
    /// Reads a 4-byte big-endian length, then exactly that many bytes. Casting to int turns lengths
    /// of 2^31 and above negative. FF FF FF FF becomes -1 and is rejected, as is 65,537. A peer
    /// closing mid-frame makes ReadExactlyAsync throw EndOfStreamException.
    /// </summary>
    private static async Task<JsonDocument> ReadFrameAsync(NetworkStream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        var size = (int)BinaryPrimitives.ReadUInt32BigEndian(header);
        if (size <= 0 || size > MaximumPayloadSize)
        {
            throw new InvalidDataException(Localizer.Get("invalidSize"));
        }

        var payload = new byte[size];
        await stream.ReadExactlyAsync(payload, token);
        return JsonDocument.Parse(payload);
    }

    /// <summary>
    /// Mirrors ReadFrameAsync's framing. Outgoing frames are not limited to MaximumPayloadSize, and
    /// the checked cast only guards against lengths above the uint range.
    /// </summary>
    private static async Task WriteFrameAsync(NetworkStream stream, byte[] payload, CancellationToken token)
    {
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(header, checked((uint)payload.Length));
        await stream.WriteAsync(header, token);
        await stream.WriteAsync(payload, token);
    }

    /// <summary>
    /// Cancels before stopping the listener so the accept loop's filter sees a requested
    /// cancellation and exits without reporting a network error.
    /// </summary>
    public void Dispose()
    {
        cancellation.Cancel();
        listener.Stop();
        if (discovery is not null && advertisedProfile is not null)
        {
            discovery.Unadvertise(advertisedProfile);
        }
        discovery?.Dispose();
        cancellation.Dispose();
    }

    /// <summary>
    /// Fields as read from JSON; Timestamp is Unix seconds and Signature is base64 HMAC-SHA256.
    /// </summary>
    private readonly record struct CommandPayload(
        string ClientId,
        string Action,
        long Timestamp,
        string Nonce,
        string Signature);

    private readonly record struct PairingPayload(
        string ClientId,
        string ClientName,
        string Salt,
        string Proof);

    private readonly record struct SecureEnvelopePayload(
        string ClientId,
        string SealedPayload);

    /// <summary>
    /// Expires is set 30 seconds after the token is issued and is checked in AcceptConfirmation.
    /// </summary>
    private readonly record struct PendingConfirmation(
        string ClientId,
        string Action,
        DateTimeOffset Expires);

    private readonly record struct SchedulePayload(
        string ClientId,
        string Action,
        long ExecuteAt,
        long Timestamp,
        string Nonce,
        string Signature);
    /// <summary>
    /// What listSchedules reports and what executeSchedule runs early; ExecuteAt is Unix seconds.
    /// </summary>
    private readonly record struct ScheduledAction(
        string Id,
        string Action,
        long ExecuteAt);

    private readonly record struct CancellationPayload(
        string ClientId,
        string ScheduleId,
        long Timestamp,
        string Nonce,
        string Signature);

    private readonly record struct ScheduleExecutionPayload(
        string ClientId,
        string ScheduleId,
        long Timestamp,
        string Nonce,
        string Signature);

    /// <summary>
    /// SoftwareId is the decimal process id string taken from a listSoftware reply, and
    /// SoftwareName is echoed back in the armed reply.
    /// </summary>
    private readonly record struct SoftwareTriggerPayload(
        CommandPayload Command,
        string SoftwareId,
        string SoftwareName);
}
