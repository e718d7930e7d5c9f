using LanviVan.Core;
using Microsoft.Extensions.Logging.Abstractions;

namespace LanviVan.Tests;

public class EngineTests
{
    private static (FileScanner Scanner, AppPaths Paths, HistoryStore History, QuarantineManager Quarantine) Scanner(Action<AvSettings>? change = null)
    {
        TestEnv.EnsureClamd();
        var paths = TestEnv.Data(change);
        var history = new HistoryStore(paths);
        var quarantine = new QuarantineManager(paths);
        return (new FileScanner(new SettingsStore(paths), paths, quarantine, history, new EventHub()), paths, history, quarantine);
    }

    [Fact]
    public async Task FileScanner_MapsClamdReplies_CleanInfectedAndError()
    {
        var (scanner, _, history, quarantine) = Scanner();
        var dir = TestEnv.Scratch();
        File.WriteAllText(Path.Combine(dir, "limpio.txt"), "hola");
        File.WriteAllText(Path.Combine(dir, "eicar.com"), TestEnv.Eicar);

        Assert.Equal(ScanVerdict.Clean, (await scanner.ScanAsync(Path.Combine(dir, "limpio.txt"), ScanSource.Manual)).Verdict);
        var hit = await scanner.ScanAsync(Path.Combine(dir, "eicar.com"), ScanSource.Manual);
        Assert.Equal(ScanVerdict.Infected, hit.Verdict);
        Assert.Equal(TestEnv.EicarSignature, hit.Signature);
        Assert.False(File.Exists(Path.Combine(dir, "eicar.com")));
        Assert.Equal(hit.QuarantineId, Assert.Single(quarantine.List()).Id);
        Assert.Equal("En cuarentena", Assert.Single(history.Detections()).Action);

        var error = ClamdClient.Parse("INSTREAM size limit exceeded. ERROR");
        Assert.Equal((ScanVerdict.Error, "INSTREAM size limit exceeded."), (error.Verdict, error.Error));

        // Sin clamd escuchando, el escaneo no lanza: responde Error.
        var (offline, _, _, _) = Scanner(s => s.ClamdPort = 1);
        Assert.Equal(ScanVerdict.Error, (await offline.ScanAsync(Path.Combine(dir, "limpio.txt"), ScanSource.Manual)).Verdict);
    }

    [Fact]
    public void Status_ParsesVersionAndSignatureDate()
    {
        var s = EngineManager.Parse("ClamAV 1.4.6/27480/Mon Dec  7 09:00:00 2026");
        Assert.Equal("ClamAV 1.4.6/27480", s.Version);
        Assert.Equal(new DateTime(2026, 12, 7, 9, 0, 0), s.SignatureDate?.DateTime);
        Assert.True(s.Online);
        Assert.Null(EngineManager.Parse("ClamAV 1.4.6").SignatureDate);
    }

    [Fact]
    public async Task Update_WithExtrasOff_WithdrawsPacksAndReloads()
    {
        TestEnv.EnsureClamd();
        var paths = TestEnv.Data(s => s.ExtraSignatures = false);
        var history = new HistoryStore(paths);
        var engine = new EngineManager(new SettingsStore(paths), paths, history, new EventHub(),
            new ExtraSignatures(paths, history, NullLogger<ExtraSignatures>.Instance), NullLogger<EngineManager>.Instance);
        File.WriteAllText(Path.Combine(paths.Signatures, "badmacro.ndb"), "Prueba.Otro:0:*:6162636465666768\n");
        var changed = 0;
        engine.SignaturesChanged += () => changed++;

        Assert.Equal("Firmas actualizadas", await engine.UpdateAsync(manual: true, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(paths.Signatures, "badmacro.ndb")));
        Assert.Equal(1, changed);
        Assert.True(engine.Status().Online);   // recargado y vuelto a consultar
        Assert.Equal("Las firmas ya estaban al día", await engine.UpdateAsync(manual: true, CancellationToken.None));
        Assert.Equal(1, changed);
    }
}
