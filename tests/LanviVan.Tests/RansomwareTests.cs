/*
 * Checks the ransomware trap guard. It plants the files named in RansomwareGuard.TrapNames in its
 * folders, treats writing to or deleting a planted trap as an attack, stops the process involved,
 * records the attack and plants the trap again. Attacks come from bash processes that keep the
 * trap open, and /proc shows whether they were stopped. One test runs the guard inside the agent
 * host with its folder set through dependency injection. The others call RunAsync directly and end
 * it by cancelling its token.
 */
using System.Diagnostics;
using System.Text.Json;
using LanviVan.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace LanviVan.Tests;

public class RansomwareTests
{
    // Abre la trampa, escribe en ella y la deja abierta; $0 es la trampa.
    private const string Writer = "exec 3<>\"$0\"; echo x >&3; sleep 600 & echo $!; wait";

    /// <summary>
    /// The trap path follows the script in the arguments, so bash binds it to $0 inside the script.
    /// </summary>
    private static Process Bash(string script, string trap) =>
        Process.Start(new ProcessStartInfo("bash", ["-c", script, trap]) { RedirectStandardOutput = true })!;

    /// <summary>
    /// A pid counts as gone when /proc has no entry for it or its state is Z. A stopped child that
    /// nobody has reaped stays in /proc as a zombie.
    /// </summary>
    private static bool Gone(int pid) =>
        !File.Exists($"/proc/{pid}/stat") || File.ReadAllText($"/proc/{pid}/stat").Contains(") Z ");

    /// <summary>
    /// Builds a guard outside the host, with protection switched on and Folders limited to the one
    /// given folder.
    /// </summary>
    private static (RansomwareGuard Guard, HistoryStore History, SettingsStore Settings) Guard(string folder)
    {
        var paths = TestEnv.Data(s => s.RansomwareProtection = true);
        var settings = new SettingsStore(paths);
        var history = new HistoryStore(paths);
        var guard = new RansomwareGuard(settings, history, new EventHub(), NullLogger<RansomwareGuard>.Instance)
            { Folders = [folder] };
        return (guard, history, settings);
    }

    [Fact]
    public async Task Attack_OnTrap_IsRecordedAndItsProcessStopped()
    {
        var dir = TestEnv.Scratch();
        // Replaces the host's guard with one watching only the scratch folder. ActivatorUtilities
        // supplies its other dependencies from the container.
        using var agent = new AgentFactory(s => s.RansomwareProtection = true, s => s.AddSingleton(sp =>
        {
            var g = ActivatorUtilities.CreateInstance<RansomwareGuard>(sp);
            g.Folders = [dir];
            return g;
        }));
        var api = agent.Api();
        async Task<JsonElement> Ransomware() =>
            JsonDocument.Parse(await api.GetStringAsync("/api/status")).RootElement.GetProperty("ransomware");

        var rw = agent.Services.GetRequiredService<RansomwareGuard>();
        // Every trap must be planted before the write, or there would be no trap to touch.
        Assert.True(await TestEnv.WaitUntil(() => rw.Active && rw.TrapCount == RansomwareGuard.TrapNames.Length));
        var status = await Ransomware();
        Assert.True(status.GetProperty("active").GetBoolean());
        Assert.Equal(RansomwareGuard.TrapNames.Length, status.GetProperty("traps").GetInt32());

        var trap = Path.Combine(dir, RansomwareGuard.TrapNames[0]);
        // The trap's bytes are kept to check at the end that the replanted trap is identical.
        var bait = File.ReadAllBytes(trap);
        // Lower bound for the lastAttack time the guard records.
        var before = DateTimeOffset.Now;
        using var attacker = Bash(Writer, trap);
        try
        {
            var child = int.Parse(attacker.StandardOutput.ReadLine()!);
            // The 600-second sleep means neither the shell nor its child ends by itself in time,
            // so both must have been stopped by the guard.
            Assert.True(attacker.WaitForExit(20000), "el proceso que cambió la trampa sigue vivo");
            Assert.True(await TestEnv.WaitUntil(() => Gone(child)), "el hijo sigue vivo");
        }
        finally { if (!attacker.HasExited) attacker.Kill(true); }

        Assert.True(await TestEnv.WaitUntil(() => rw.Stopped == 1 && File.Exists(trap)));
        Assert.Equal(1, (await Ransomware()).GetProperty("stopped").GetInt32());
        var history = agent.Services.GetRequiredService<HistoryStore>();
        Assert.True(DateTimeOffset.TryParse(history.Get("ransomware.lastAttack"), out var at));
        Assert.InRange(at, before, DateTimeOffset.Now);
        Assert.Contains(history.EventsOfType("ransomware", 5), e => e.Message.Contains(trap));
        Assert.Equal(bait, File.ReadAllBytes(trap));        // la trampa se puso de nuevo
    }

    [Fact]
    public async Task DeletedTrap_WhileHeldOpen_IsAnAttackAndPlantedAgain()
    {
        var dir = TestEnv.Scratch();
        var (guard, history, _) = Guard(dir);
        using var cts = new CancellationTokenSource();
        var run = guard.RunAsync(cts.Token);
        Assert.True(await TestEnv.WaitUntil(() => guard.TrapCount == RansomwareGuard.TrapNames.Length));
        var trap = Path.Combine(dir, RansomwareGuard.TrapNames[1]);

        // The shell opens the trap for reading, then deletes it while keeping the descriptor, so
        // the deleting process still holds the file.
        using var attacker = Bash("exec 3<\"$0\"; rm \"$0\"; sleep 600", trap);
        try { Assert.True(attacker.WaitForExit(20000), "quien borró la trampa sigue vivo"); }
        finally { if (!attacker.HasExited) attacker.Kill(true); }

        Assert.True(await TestEnv.WaitUntil(() => guard.Stopped == 1 && File.Exists(trap)));
        Assert.NotNull(history.Get("ransomware.lastAttack"));
        cts.Cancel();
        // Cancelling the token ends RunAsync with an OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }

    [Fact]
    public async Task SettingOff_RemovesTraps_AndPlantingIsNoAttack()
    {
        var dir = TestEnv.Scratch();
        var (guard, history, settings) = Guard(dir);
        using var cts = new CancellationTokenSource();
        var run = guard.RunAsync(cts.Token);
        var traps = RansomwareGuard.TrapNames.Select(n => Path.Combine(dir, n)).ToList();
        Assert.True(await TestEnv.WaitUntil(() => guard.Active && traps.All(File.Exists)));
        await Task.Delay(1000);                             // los avisos de la propia escritura
        Assert.Null(history.Get("ransomware.lastAttack"));

        // Turning protection off through the settings store at runtime must remove every trap and
        // make the guard inactive. The guard's own deletions must not count as an attack.
        settings.Update(s => s.RansomwareProtection = false);
        Assert.True(await TestEnv.WaitUntil(() => !guard.Active && !traps.Any(File.Exists)));
        Assert.Equal(0, guard.TrapCount);
        Assert.Null(history.Get("ransomware.lastAttack"));
        Assert.Equal(0, guard.Stopped);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }
}
