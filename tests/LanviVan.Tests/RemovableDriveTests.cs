/*
 * Fakes USB sticks by bind-mounting a scratch folder holding an infected file under /media. It
 * then checks the agent's removable-drive watcher. A new mount starts a USB scan that finds the
 * file, and a remount is scanned again. With scan-on-insert off the drive is only logged. A drive
 * mounted before start is not scanned, and a second drive during a USB scan is logged and skipped.
 * The tests need the mount and umount commands and the rights to run them.
 */
using System.Diagnostics;
using LanviVan.Core;
using Microsoft.Extensions.DependencyInjection;

namespace LanviVan.Tests;

public class RemovableDriveTests
{
    /// <summary>
    /// Runs a command and returns its exit code. args[0] is the program and the rest are its
    /// arguments.
    /// </summary>
    static int Run(params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(args[0], args[1..]))!;
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>Un pendrive de pega: carpeta con EICAR montada con mount --bind bajo /media/; siempre se desmonta y borra.</summary>
    static async Task WithStick(Func<string, string, Task> body)
    {
        var src = TestEnv.Scratch();
        File.WriteAllText(Path.Combine(src, "eicar.com"), TestEnv.Eicar);
        var root = Directory.CreateDirectory("/media/lanvivan-" + Guid.NewGuid().ToString("N")).FullName;
        try
        {
            // The bind mount makes the scratch folder show up as a new mount point under /media.
            Assert.Equal(0, Run("mount", "--bind", src, root));
            await body(src, root);
        }
        finally
        {
            // Unmounted before the folders are deleted. The exit code is not checked, since the
            // body may already have unmounted it.
            Run("umount", root);
            Directory.Delete(root);
            Directory.Delete(src, true);
        }
    }

    /// <summary>Arranca el agente y espera a que el vigilante haya tomado la línea base.</summary>
    static async Task<HistoryStore> Start(AgentFactory agent)
    {
        agent.Api();
        var h = agent.Services.GetRequiredService<HistoryStore>();
        // The "servicio" event marks that the agent has started. The extra second gives the
        // watcher time to record the drives already present.
        Assert.True(await TestEnv.WaitUntil(() => h.EventsOfType("servicio", 5).Count > 0));
        await Task.Delay(1000);
        return h;
    }

    static List<ScanJobRecord> UsbScans(HistoryStore h) => h.Scans().Where(s => s.Kind == ScanSource.Usb).ToList();

    [Fact]
    public async Task Insert_StartsUsbScanThatFindsEicar_AndReplugScansAgain()
    {
        using var agent = new AgentFactory(s => s.WatchRemovableDrives = true);
        var h = await Start(agent);
        await WithStick(async (src, root) =>
        {
            Assert.True(await TestEnv.WaitUntil(() =>
                h.Detections().Any(d => d.Source == ScanSource.Usb && d.Path!.StartsWith(root + "/"))));
            // The list pattern requires exactly one USB scan, and that scan completed.
            Assert.True(await TestEnv.WaitUntil(() => UsbScans(h) is [{ Status: "completed" }]));

            // Se quita y se vuelve a conectar: se analiza otra vez.
            Assert.Equal(0, Run("umount", root));
            // The drive stays away for 4.5 seconds so the watcher sees it removed before it comes
            // back.
            await Task.Delay(4500);
            Assert.Equal(0, Run("mount", "--bind", src, root));
            Assert.True(await TestEnv.WaitUntil(() => UsbScans(h).Count == 2));
        });
    }

    [Fact]
    public async Task ScanOnInsertOff_OnlyRecordsTheDrive()
    {
        using var agent = new AgentFactory(s => { s.WatchRemovableDrives = true; s.ScanRemovableOnInsert = false; });
        var h = await Start(agent);
        await WithStick(async (_, root) =>
        {
            // The drive is logged as a usb event naming its mount root, but no USB scan follows.
            Assert.True(await TestEnv.WaitUntil(() => h.EventsOfType("usb", 5).Any(e => e.Message.Contains(root))));
            await Task.Delay(1000);
            Assert.Empty(UsbScans(h));
        });
    }

    [Fact]
    public async Task DrivePresentAtStart_IsBaselineAndNotScanned()
    {
        await WithStick(async (_, root) =>
        {
            using var agent = new AgentFactory(s => s.WatchRemovableDrives = true);
            var h = await Start(agent);
            // Seven seconds with a drive mounted since before start: no usb event and no scan.
            await Task.Delay(7000);
            Assert.Empty(h.EventsOfType("usb", 5));
            Assert.Empty(UsbScans(h));
        });
    }

    [Fact]
    public async Task SecondDriveWhileUsbScanRuns_IsLoggedAndNotRetried()
    {
        using var agent = new AgentFactory(s => s.WatchRemovableDrives = true);
        var h = await Start(agent);
        // Nested sticks: the second drive is mounted while the USB scan of the first may still be
        // running.
        await WithStick((_, a) => WithStick(async (_, b) =>
        {
            Assert.True(await TestEnv.WaitUntil(() => h.EventsOfType("usb", 5).Any(e => e.Message.StartsWith("No se analiza"))));
            Assert.True(await TestEnv.WaitUntil(() => UsbScans(h) is [{ Status: "completed" }]));
            // After the first scan ends and a long wait, there is still one USB scan, so the
            // skipped drive was not retried.
            await Task.Delay(7000);
            Assert.Single(UsbScans(h));
        }));
    }
}
