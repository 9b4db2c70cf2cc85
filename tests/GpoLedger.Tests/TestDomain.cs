using GpoLedger.Cli;
using GpoLedger.Core.Licensing;
using SOLMEVIO.Tools;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GpoLedger.Tests;

/// <summary>
/// A copy of the sample domain for the domain stand-in, and a data folder of the test's own. Paid
/// tests reach the paid commands through the licence stand-in's test-only call.
/// </summary>
public sealed class TestDomain : IDisposable
{
    public const string Baseline = "6f1c2a7e-3d4b-4c5a-9e8f-0a1b2c3d4e5f";
    public const string DriveMaps = "a3d5e7f9-1b2c-4d6e-8f0a-2b4c6d8e0f1a";

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "gpoledger-tests", Guid.NewGuid().ToString("N"));
    public string Domain => Path.Combine(Root, "domains", "corp.example.com");
    public string Data => Path.Combine(Root, "data");

    public TestDomain(bool paid = true, string? maxDomains = null)
    {
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "domains"), "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(Root, Path.GetRelativePath(AppContext.BaseDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        Environment.SetEnvironmentVariable("GPOLEDGER_DATA", Data);
        Environment.SetEnvironmentVariable("GPOLEDGER_DOMAINS", Path.Combine(Root, "domains"));
        AppLicense.Core.SetStateForTests(paid ? (maxDomains is null ? AppLicenseTier.Trial : AppLicenseTier.Licensed) : AppLicenseTier.Free,
            paid ? DateTime.UtcNow.AddDays(30) : null, maxDomains);
    }

    public string Report(string gpoId) => Path.Combine(Domain, gpoId + ".xml");

    /// <summary>A change made in the domain: the report file is rewritten.</summary>
    public void Edit(string gpoId, string from, string to)
    {
        var text = File.ReadAllText(Report(gpoId));
        Assert.Contains(from, text);
        File.WriteAllText(Report(gpoId), text.Replace(from, to));
        File.SetLastWriteTimeUtc(Report(gpoId), DateTime.UtcNow.AddSeconds(1));
    }

    /// <summary>A first capture, then Workstation Baseline's scheduled install time goes from 3 to 4 and is captured.</summary>
    public async Task CaptureAChange()
    {
        await Cli("capture");
        Edit(Baseline, "<q2:Value>3</q2:Value>", "<q2:Value>4</q2:Value>");
        await Cli("capture");
    }

    public async Task<(int Code, string Out, string Err)> Cli(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var code = await CliApp.RunAsync(args, output, error);
        return (code, output.ToString(), error.ToString());
    }

    /// <summary>The version ids of a policy, newest first, as history prints them.</summary>
    public async Task<string[]> VersionIds(string gpo) =>
        (await Cli("history", "--gpo", gpo)).Out.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(' ')[0]).ToArray();

    public void Dispose()
    {
        AppLicense.Core.SetStateForTests(AppLicenseTier.Free, null, null);
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
