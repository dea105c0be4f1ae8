/*
 * Starts one helper for the whole test class and waits until it can be found over mDNS; xUnit
 * calls InitializeAsync before the first test and DisposeAsync after the last. Before the server
 * is created, the environment is changed so its pairing data goes into a new temporary folder and
 * the programs it starts come from stubs/bin. These environment variables belong to the whole
 * process, so they reach every test and every child process.
 */
using System.Net;
using Xunit;
namespace Lorvevel.WindowsHelper.Tests;
using PhoneClient = Lorvevel.PhoneClient.PhoneClient;
/// <summary>One helper started as Program starts it, its pairing data in a temporary folder, found over mDNS as the phone finds it.</summary>
public sealed class HelperFixture : IAsyncLifetime
{
    /// <summary>
    /// A new folder name for each test run. HelperJobsTests also keeps its action logs under this
    /// folder, so DisposeAsync deletes them with it.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "lorvevel-tests-" + Guid.NewGuid().ToString("N"));
    internal LorvevelServer Server { get; private set; } = null!;
    internal IPEndPoint Helper { get; private set; } = null!;
    public async Task InitializeAsync()
    {
        // Walks up from the test output folder, one parent at a time, until it reaches a folder
        // that contains stubs/bin.
        var repository = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repository, "stubs", "bin")))
        {
            repository = Path.GetDirectoryName(repository.TrimEnd(Path.DirectorySeparatorChar))!;
        }
        // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, so PairingStore's
        // pairings.json lands under Root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Root).FullName);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repository, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Server = new LorvevelServer();
        // Not awaited, because the server keeps running. The discovery below waits up to 20
        // seconds for the server to start advertising.
        _ = Server.StartAsync();
        Helper = await PhoneClient.FindHelperAsync(TimeSpan.FromSeconds(20));
    }
    public Task DisposeAsync()
    {
        Server.Dispose();
        Directory.Delete(Root, true);
        return Task.CompletedTask;
    }
}
