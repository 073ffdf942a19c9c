/*
 * Runs each CyvaRio.exe verb through IAgentCommandLineProcessor.RunCliCommand with console output
 * captured, checking exit codes and printed lines. Verbs that write settings are checked through
 * the settings repository, the legacy V1Settings and the Recovery copy; those that touch the
 * service are checked through the calls the test agent's ServiceController records. Network
 * failure is made by a handler whose connect callback throws. The last test creates
 * ServiceRestartPolicy several times over the same services to show its allowance outlives each
 * instance.
 */
using CyvaRio.Apis;
using CyvaRio.Cli;
using CyvaRio.Infra.Encryption;
using CyvaRio.Infra.FileAbstraction;
using CyvaRio.Infra.Scheduling;
using CyvaRio.Settings;
using CyvaRio.Settings.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace CyvaRio.Tests;

/// <summary>
/// Each verb of CyvaRio.exe, run the way the command-line host runs it.
/// </summary>
public class CliTests
{
    /// <summary>
    /// Plain account id; the legacy settings are expected to hold it in this form.
    /// </summary>
    private const string AccountId = "001234567890123456";
    /// <summary>
    /// Encrypted form passed with -c; the new settings keep it encrypted, while init-settings
    /// decrypts it for the legacy settings.
    /// </summary>
    private static readonly string EncryptedAccountId = new SymmetricCryptographer().Encrypt(AccountId);

    /// <summary>
    /// Returns the exit code and all console text written during the run.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> Run(TestAgent agent) =>
        await ConsoleOutput.Capture(async () => await agent.Get<IAgentCommandLineProcessor>().RunCliCommand(CancellationToken.None));

    [Fact]
    public async Task Version_PrintsTheAgentVersion()
    {
        using var agent = new TestAgent(["version"]);

        var (exitCode, output) = await Run(agent);

        Assert.Equal((0, agent.Get<IAgentSettings>().Version.ToString()), (exitCode, output.Trim()));
    }

    [Fact]
    public async Task Environment_PrintsTheEnvironmentOfTheSettingsFile_AndFailsWithoutOne()
    {
        using var agent = new TestAgent(["environment"]);

        // Runs the same verb twice on one agent: without a settings file it exits 1, after
        // WriteSettings with "Stage" it exits 0 and prints Stage.
        var (missingExitCode, missingOutput) = await Run(agent);
        await TestPackages.WriteSettings(agent, Guid.NewGuid(), "Stage");
        var (exitCode, output) = await Run(agent);

        Assert.Equal(1, missingExitCode);
        Assert.Contains("Could not read environment", missingOutput);
        Assert.Equal((0, "Stage"), (exitCode, output.Trim()));
    }

    [Fact]
    public async Task InitSettings_WritesTheSettingsFile_TheLegacySettings_AndTheRecoveryCopy()
    {
        var agentId = Guid.NewGuid();
        using var agent = new TestAgent(["init-settings", "-a", agentId.ToString(), "-c", EncryptedAccountId, "-e", "Production", "-u", "12"]);

        var (exitCode, _) = await Run(agent);

        Assert.Equal(0, exitCode);
        var settings = await agent.Get<IAgentSettingsRepository>().Read();
        var cryptographer = agent.Get<ICryptographer>();
        Assert.Equal((EncryptedAccountId, agentId.ToString(), "Production", 12L),
            (settings.AccountId, cryptographer.Decrypt(settings.AgentId), settings.Environment, settings.CustomerId));
        Assert.Equal((AccountId, agentId.ToString()), (agent.V1Settings.Settings.AccountId, agent.V1Settings.Settings.AgentId));
        Assert.Equal((settings.AccountId, settings.AgentId), (agent.Recovery.Settings.AccountId, agent.Recovery.Settings.AgentId));
    }

    [Fact]
    public async Task InitSettings_WithAnAccountIdThatDoesNotDecrypt_ExitsWith2_AndWritesNothing()
    {
        // "not-encrypted" cannot be decrypted, so the run exits 2 before either settings file is
        // written.
        using var agent = new TestAgent(["init-settings", "-a", Guid.NewGuid().ToString(), "-c", "not-encrypted", "-e", "Production"]);

        var (exitCode, _) = await Run(agent);

        Assert.Equal(2, exitCode);
        Assert.False(agent.Get<IAgentSettingsRepository>().IsSettingsExists());
        Assert.Null(agent.V1Settings.Settings);
    }

    [Fact]
    public async Task HealthCheck_ReportsEveryCheckInOrder()
    {
        // The agent API server is off line.
        using var agent = new TestAgent(["healthcheck"], configure: services => services.AddHttpClient(AgentApi.HttpClientName)
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler { ConnectCallback = (_, _) => throw new HttpRequestException("off line") }));
        var agentId = Guid.NewGuid();
        await TestPackages.WriteSettings(agent, agentId);
        agent.V1Settings.Settings = new() { AccountId = AccountId, AgentId = agentId.ToString() };

        var (exitCode, output) = await Run(agent);

        Assert.Equal(0, exitCode);
        var lines = output.Split(Environment.NewLine);
        // Takes the text after the prefix up to the first comma of each "Running health check: "
        // line, so order and names of the checks are both checked.
        Assert.Equal(["Agent settings", "Legacy settings", "Galromex server test", ".NET runtime"],
            lines.Where(line => line.StartsWith("Running health check: ")).Select(line => line["Running health check: ".Length..].Split(',')[0]));
        // The id is printed in N format, 32 hex digits without hyphens.
        Assert.Contains($"Agent id is valid: {agentId:N}.", lines);
        Assert.Contains("Legacy settings match agent settings.", lines);
        Assert.Contains("Server unreachable.", lines);
        Assert.Contains(".NET runtime is not available.", lines);
    }

    [Fact]
    public async Task Uninstall_ReportsThatTheUninstallCouldNotBeScheduled_WithoutAnInstalledProduct()
    {
        using var agent = new TestAgent(["uninstall", "--delay", "5"]);

        var (exitCode, output) = await Run(agent);

        // Only the last output line is compared; earlier lines may hold other messages.
        Assert.Equal((1, "Failed to schedule uninstallation."), (exitCode, output.Trim().Split(Environment.NewLine)[^1]));
    }

    [Fact]
    public async Task NewAgentId_WritesANewIdentity_WhileTheServiceIsStopped_AndStopsThePackagesOfTheOldOne()
    {
        using var agent = new TestAgent(["new-agent-id"]);
        var oldAgentId = Guid.NewGuid();
        await TestPackages.WriteSettings(agent, oldAgentId);
        var packageFolder = Directory.CreateDirectory(Path.Combine(agent.Get<IFileLocations>().Packages, "OldIdentityTool")).FullName;
        // A script that sleeps 60 seconds, run from the packages folder, stands for a package
        // started under the old identity.
        await File.WriteAllTextAsync(Path.Combine(packageFolder, "OldIdentityTool"), "#!/bin/sh\nsleep 60\n");
        // Unix file modes, so this test needs a Unix host.
        File.SetUnixFileMode(Path.Combine(packageFolder, "OldIdentityTool"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var packageProcess = System.Diagnostics.Process.Start(Path.Combine(packageFolder, "OldIdentityTool"));

        var (exitCode, _) = await Run(agent);

        Assert.Equal(0, exitCode);
        var settings = await agent.Get<IAgentSettingsRepository>().Read();
        var newAgentId = agent.Get<ICryptographer>().Decrypt(settings.AgentId);
        Assert.NotEqual(oldAgentId.ToString(), newAgentId);
        Assert.Equal(newAgentId, agent.V1Settings.Settings.AgentId);
        // Exactly a stop then a start, with no restart call.
        Assert.Equal(["stop", "start"], agent.ServiceController.Calls);
        Assert.True(packageProcess.HasExited);
        Assert.False(Directory.Exists(packageFolder));
    }

    [Fact]
    public async Task RestartService_RestartsTheService()
    {
        using var agent = new TestAgent(["restart-service"]);

        var (exitCode, output) = await Run(agent);

        Assert.Equal((0, "CyvaRio service restarted successfully."), (exitCode, output.Trim()));
        Assert.Equal(["restart"], agent.ServiceController.Calls);
    }

    [Fact]
    public async Task HelpAndAWrongVerb_PrintTheVerbs()
    {
        using var help = new TestAgent(["help"]);
        using var wrongVerb = new TestAgent(["bogus"]);

        var (helpExitCode, helpOutput) = await Run(help);
        var (wrongExitCode, wrongOutput) = await Run(wrongVerb);

        // A wrong verb still exits 0 and prints the verb list.
        Assert.Equal((0, 0), (helpExitCode, wrongExitCode));
        Assert.Contains("init-settings", helpOutput);
        Assert.DoesNotContain("ERROR(S)", helpOutput);
        Assert.Contains("Verb 'bogus' is not recognized.", wrongOutput);
        // The listing shows both the bare and the dashed form of each verb.
        Assert.Contains("restart-service, --restart-service", wrongOutput);
    }

    [Fact]
    public async Task RestartPolicy_KeepsItsAllowanceAcrossRestarts()
    {
        using var agent = new TestAgent();
        var granted = 0;
        // Each policy is created fresh from the same services, so anything carried over between
        // iterations is kept outside the policy object.
        for (var restart = 0; restart < 3; restart++)
        {
            // Every restart starts a new process with a new policy.
            if (await ActivatorUtilities.CreateInstance<ServiceRestartPolicy>(agent.Services).TryConsumeRestartAllowanceAsync())
                granted++;
        }

        Assert.Equal(3, granted);
        // After three grants the next fresh policy is refused, so the allowance here is three.
        Assert.False(await ActivatorUtilities.CreateInstance<ServiceRestartPolicy>(agent.Services).TryConsumeRestartAllowanceAsync());
    }
}
