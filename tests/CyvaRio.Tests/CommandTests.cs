/*
 * Tests the command pipeline inside a TestAgent: signature checks on received commands, parsing of
 * command DTOs into command objects, pending-command polling across receivers, and the saved queue
 * of ordered commands. Commands are signed with one static RSA key. WriteSignedSettings stores
 * that key's public half in the agent settings and then initializes them, so tests that need
 * signatures to verify call it first. The fake API is registered as IAgentApi, and the assertions
 * count the calls it records, such as acknowledgements and pongs.
 */
using System.Security.Cryptography;
using System.Text;
using CyvaRio.Apis;
using CyvaRio.Commands.Execution.Handling;
using CyvaRio.Commands.Execution.Package;
using CyvaRio.Commands.Execution.Ping;
using CyvaRio.Commands.Execution.Settings;
using CyvaRio.Commands.Models;
using CyvaRio.Commands.Ordered;
using CyvaRio.Commands.Receivers;
using CyvaRio.Infra.Encryption;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Settings;
using CyvaRio.Settings.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace CyvaRio.Tests;

public class CommandTests : IDisposable
{
    /// <summary>
    /// Static, so every test instance and every agent created here signs and verifies with the same
    /// key pair.
    /// </summary>
    private static readonly RSA SigningKey = RSA.Create(2048);

    /// <summary>
    /// Injected as the agent's IAgentApi singleton, so assertions can count the agent's API calls
    /// by name.
    /// </summary>
    private readonly FakeAgentApi _agentApi = new();
    private readonly TestAgent _agent;

    public CommandTests()
    {
        _agent = new TestAgent(isCli: false, configure: services => services.AddSingleton<IAgentApi>(_agentApi));
    }

    public void Dispose() => _agent.Dispose();

    /// <summary>
    /// RSA signature with SHA-256 and PKCS#1 v1.5 padding over the UTF-8 bytes of the text,
    /// returned as Base64.
    /// </summary>
    internal static string Sign(string text) =>
        Convert.ToBase64String(SigningKey.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    /// <summary>
    /// The PublicKey written is SigningKey's SubjectPublicKeyInfo in Base64, and the account and
    /// agent ids are encrypted with SymmetricCryptographer. Initialize is awaited only after the
    /// write completes. Each call writes a new random agent id.
    /// </summary>
    internal static async Task WriteSignedSettings(TestAgent agent)
    {
        var cryptographer = new SymmetricCryptographer();
        await agent.Get<IAgentSettingsRepository>().Write(new AgentSettingsDto
        {
            AccountId = cryptographer.Encrypt("001234567890123456"),
            AgentId = cryptographer.Encrypt(Guid.NewGuid().ToString()),
            Environment = "Production",
            PublicKey = Convert.ToBase64String(SigningKey.ExportSubjectPublicKeyInfo())
        });
        await agent.Get<IAgentSettingsManager>().Initialize();
    }

    /// <summary>
    /// The signature covers Command followed directly by Args, and a null Args adds nothing. So
    /// Signed("Ping") signs "Ping" and Signed("Uninstall", "5") signs "Uninstall5". Each DTO gets a
    /// new CommandId.
    /// </summary>
    internal static CommandDto Signed(string command, string args = null) => new()
    {
        CommandId = Guid.NewGuid(), Command = command, Args = args, Signature = Sign(command + args)
    };

    [Fact]
    public async Task Handler_RefusesACommandWhoseSignatureFails_AndAcknowledgesAndRunsASignedOne()
    {
        await WriteSignedSettings(_agent);
        var handler = _agent.Get<IReceivedCommandsHandler>();
        var forged = Signed("Ping");
        // The signature was made over "Ping"; the text to verify is now "Pingchanged", so this
        // command must fail verification.
        forged.Args = "changed";
        var ping = Signed("Ping");

        await handler.Handle([forged, ping]);

        // Only the valid command is acknowledged and run: one pong, and none for the forged
        // command.
        Assert.Equal([ping.CommandId], _agentApi.Acknowledged);
        Assert.Equal(1, _agentApi.Count(nameof(IAgentApi.Pong)));
    }

    [Fact]
    public void Parser_CreatesTheNamedCommand_AndQueuesAPackageCommandWhenAsked()
    {
        var parser = _agent.Get<ICommandParser>();
        var uninstall = Signed("Uninstall", "5");
        var sync = Signed("sync");
        // Package args are a JSON array of four strings. The parsed command takes Name from the
        // first and RunArguments from the fourth.
        var package = Signed("Package", """["Tool","Tool.exe","false","-run"]""");
        package.WindowsPackageVersion = "2.1.0";
        package.WindowsDownloadUrl = TestPackages.DownloadHost + "Tool.zip";
        package.WindowsChecksum = "abc";
        package.ShouldEnqueue = true;
        package.SleepBeforeNextCommandSeconds = 3;
        package.QueueTtlSeconds = 60;

        // Names match regardless of case, as "PING" and "sync" show. An unknown name such as
        // "Reboot" parses to null rather than throwing.
        Assert.IsType<PingCommand>(parser.Parse(Signed("PING")));
        Assert.Equal(sync.CommandId, Assert.IsType<SyncCommand>(parser.Parse(sync)).Id);
        // The Uninstall argument counts minutes: "5" becomes a delay of five minutes.
        Assert.Equal(TimeSpan.FromMinutes(5), Assert.IsType<UninstallCommand>(parser.Parse(uninstall)).Delay);
        Assert.Null(parser.Parse(Signed("Reboot")));
        // With ShouldEnqueue set, the package command comes back wrapped in an OrderedCommand that
        // carries the sleep and TTL values. Once the flag is cleared at the end, the same DTO
        // parses to a bare PackageCommand.
        var ordered = Assert.IsType<OrderedCommand>(parser.Parse(package));
        Assert.Equal((3, 60), (ordered.SleepBeforeNextCommandSeconds, ordered.QueueTtlSeconds));
        var command = ordered.Command;
        // The inner command keeps the DTO's id, parses WindowsPackageVersion "2.1.0" into Version
        // 2.1.0, copies the URL and checksum, and reports IsFromGui as true.
        Assert.Equal((package.CommandId, "Tool", "-run", new Version(2, 1, 0), package.WindowsDownloadUrl, "abc", true),
            (command.Id, command.Name, command.RunArguments, command.Version, command.DownloadUrl, command.Checksum, command.IsFromGui));
        package.ShouldEnqueue = false;
        Assert.IsType<PackageCommand>(parser.Parse(package));
    }

    [Fact]
    public async Task PendingCommands_ArePolledOnlyWhileNoReceiverIsConnected()
    {
        await WriteSignedSettings(_agent);
        var receivers = _agent.Get<IReceiversPendingCommands>();
        _agentApi.PendingCommandsToHand.Add(Signed("Ping"));

        // Registering both receivers starts polling; the pending Ping is fetched and run, giving
        // one pong.
        receivers.RegisterReceiver(ReceiverType.Pubnub);
        receivers.RegisterReceiver(ReceiverType.AwsIot);
        Assert.True(await Eventually.True(() => _agentApi.Count(nameof(IAgentApi.Pong)) == 1));
        // Baseline count of polling calls, compared after the receivers change state.
        var polls = _agentApi.Count(nameof(IAgentApi.PendingCommandsPolling));

        // Cleared so later fetches hand out nothing and cannot add pongs.
        _agentApi.PendingCommandsToHand.Clear();
        // Stopping polling for one receiver makes exactly one direct PendingCommands fetch. While
        // that receiver stays stopped, asking the other receiver to start polling must not resume
        // polling.
        await receivers.StopPollingAndExecute(ReceiverType.Pubnub);
        receivers.StartPollingIfNeeded(ReceiverType.AwsIot);
        // A 300 ms window in which a resumed poll loop would have raised the polling count.
        await Task.Delay(300);
        Assert.Equal(polls, _agentApi.Count(nameof(IAgentApi.PendingCommandsPolling)));
        Assert.Equal(1, _agentApi.Count(nameof(IAgentApi.PendingCommands)));

        // Once neither receiver is stopped, polling resumes; Eventually waits for the count to
        // pass the baseline.
        receivers.StartPollingIfNeeded(ReceiverType.Pubnub);
        Assert.True(await Eventually.True(() => _agentApi.Count(nameof(IAgentApi.PendingCommandsPolling)) > polls));
    }

    /// <summary>
    /// Builds a signed package command for the ordered queue. The checksum is the hex SHA-1 of the
    /// given zip bytes, so verification of that zip can pass. Sleep is zero, so the next queued
    /// command starts without a pause. Each call makes a new CommandId.
    /// </summary>
    private static CommandDto QueuedPackage(string args, byte[] zip)
    {
        var queued = Signed("Package", args);
        queued.WindowsPackageVersion = "1.0.0";
        queued.WindowsDownloadUrl = TestPackages.DownloadHost + "Queued.zip";
        queued.WindowsChecksum = TestPackages.HexSha1(zip);
        queued.ShouldEnqueue = true;
        queued.SleepBeforeNextCommandSeconds = 0;
        return queued;
    }

    [Fact]
    public async Task OrderedCommand_ThatFails_DoesNotStopTheCommandsQueuedAfterIt()
    {
        var zip = TestPackages.MakeZip("Queued", "1.0.0");
        // Serves the zip at the URL the queued commands download from, and counts requests.
        var packageHost = new PackageHost(new() { [TestPackages.DownloadHost + "Queued.zip"] = zip });
        // A separate agent, so that its "PackageDownloader" HttpClient can use the fake package
        // host as its primary handler.
        using var agent = new TestAgent(isCli: false, configure: services =>
        {
            services.AddSingleton<IAgentApi>(_agentApi);
            services.AddHttpClient("PackageDownloader").ConfigurePrimaryHttpMessageHandler(() => packageHost);
        });
        await WriteSignedSettings(agent);
        // Raises the starting event so the ordered commands service begins working the queue.
        await agent.Get<IOrderedCommandsService>().Handle(new AgentStartingEvent());

        // The first command names no package, so running it throws.
        await agent.Get<IReceivedCommandsHandler>().Handle([
            QueuedPackage("""[null,"Queued.exe","false","first"]""", zip),
            QueuedPackage("""["Queued","Queued.exe","false","second"]""", zip)]);

        // Waits up to ten seconds for ran.txt in the deployed package folder; a null on timeout
        // makes EndsWith fail. The content must end with "second", the second command's run
        // arguments, so the first command's failure did not stop the queue.
        var ran = await TestPackages.WaitForFile(Path.Combine(agent.Get<IFileLocations>().Packages, "Queued", "ran.txt"), TimeSpan.FromSeconds(10));
        Assert.EndsWith("second", ran?.Trim());
    }

    [Fact]
    public async Task OrderedQueue_ThatCannotBeSaved_FailsTheCall_AndStaysUsable()
    {
        await WriteSignedSettings(_agent);
        var repository = _agent.Get<IOrderedCommandsRepository>();
        var parser = _agent.Get<ICommandParser>();
        // Parses a fresh queued package on each call, so each OrderedCommand has its own id. The
        // one-byte zip only feeds the checksum.
        OrderedCommand Ordered() => (OrderedCommand)parser.Parse(QueuedPackage("""["Queued","Queued.exe","false",""]""", [1]));
        // Loads the queue first, while the file path is still free.
        await repository.ReadAll();
        // A folder where the queue file goes: every write of the queue fails.
        var queueFile = Directory.CreateDirectory(Path.Combine(_agent.Get<IFileLocations>().Data, "OrderedCommands.txt")).FullName;

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => repository.Append(Ordered()).AsTask());
        // WaitAsync bounds Remove to 30 seconds. A hang ends in TimeoutException, which fails
        // ThrowsAsync instead of blocking the run.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => repository.Remove(Ordered()).AsTask().WaitAsync(TimeSpan.FromSeconds(30)));

        // Once the folder is gone, the same repository must append the new command and read it
        // back, showing the earlier failures left it usable.
        Directory.Delete(queueFile);
        var saved = Ordered();
        await repository.Append(saved).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains(saved.Id, (await repository.ReadAll()).Select(command => command.Id));
    }

    [Fact]
    public async Task OrderedCommand_StillQueuedWhenTheAgentStops_RunsWhenItStartsAgain()
    {
        var zip = TestPackages.MakeZip("Queued", "1.0.0");
        var packageHost = new PackageHost(new() { [TestPackages.DownloadHost + "Queued.zip"] = zip });
        void Configure(IServiceCollection services)
        {
            services.AddSingleton<IAgentApi>(_agentApi);
            services.AddHttpClient("PackageDownloader").ConfigurePrimaryHttpMessageHandler(() => packageHost);
        }

        var before = new TestAgent(isCli: false, configure: Configure);
        await WriteSignedSettings(before);
        var queued = QueuedPackage("""["Queued","Queued.exe","false","from-queue"]""", zip);
        // The queue is loaded at start; this agent stops before its queue runs.
        await before.Get<IOrderedCommandsRepository>().ReadAll();
        // The command goes to the handler, but the ordered service was never started on this
        // agent.
        await before.Get<IReceivedCommandsHandler>().Handle(queued);
        before.Stop();

        // Shares BasePath with the stopped agent, so it finds the same settings and queue files on
        // disk.
        using var after = new TestAgent(isCli: false, configure: Configure, basePath: before.BasePath);
        // The settings already exist on disk, so they are only initialized, not written again.
        await after.Get<IAgentSettingsManager>().Initialize();
        await after.Get<IOrderedCommandsService>().Handle(new AgentStartingEvent());

        var ran = await TestPackages.WaitForFile(Path.Combine(after.Get<IFileLocations>().Packages, "Queued", "ran.txt"), TimeSpan.FromSeconds(10));
        Assert.EndsWith("from-queue", ran?.Trim());
        // Once the queued command has run, it must be removed from the saved queue. .Result blocks
        // inside the condition because Eventually takes a synchronous function.
        Assert.True(await Eventually.True(() => after.Get<IOrderedCommandsRepository>().ReadAll().AsTask().Result.Count == 0));
    }
}
