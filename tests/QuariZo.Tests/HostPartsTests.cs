/*
 * Tests three host parts on their own, without starting the service: the key and value settings
 * file, the file logger with its level filter, line format and size cap, and the client signature
 * gate. Each test gets a fresh temporary path, which the class deletes when xUnit disposes it
 * after that test. The gate test sets static configuration on ClientAuthenticator, so it changes
 * state that any later caller in the same process will see.
 */
using Microsoft.AspNetCore.Connections;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuariZo.src.Utils;
using Xunit;

namespace QuariZo.Tests;

/// <summary>
/// The settings file, the service log and the client signature gate.
/// </summary>
public class HostPartsTests : IDisposable
{
    /// <summary>
    /// A new unique file name per test instance, so tests never read each other's settings or log
    /// lines.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), "quarizo-test-" + Guid.NewGuid());

    /// <summary>
    /// File.Delete does not throw when the file is missing, so this also works for tests that never
    /// wrote the file.
    /// </summary>
    public void Dispose() => File.Delete(path);

    [Fact]
    public async Task FileSystem_KeepsValuesAndReadsAMissingFileAsNull()
    {
        var file = new FileSystem(path);
        Assert.Null(await file.GetValue("allow_lan"));

        // SetValue reports success with true; writing allow_lan a second time should replace its
        // value, not add a second entry.
        Assert.True(await file.SetValue("allow_lan", "True"));
        Assert.True(await file.SetValue("auto_connect_on_restart", "False"));
        Assert.True(await file.SetValue("allow_lan", "False"));

        // A second FileSystem on the same path reads the value back, which shows that values are
        // stored in the file and not only in the instance.
        Assert.Equal("False", await new FileSystem(path).GetValue("allow_lan"));
        Assert.Equal("False", await file.GetValue("auto_connect_on_restart"));
        Assert.Null(await file.GetValue("other"));
        // After the file is deleted, reads fall back to null, just as they do for a file that
        // never existed.
        file.DeleteFile();
        Assert.Null(await file.GetValue("allow_lan"));
    }

    [Fact]
    public void FileLoggerProvider_WritesOneLineALevelFromInformationUp()
    {
        // The category is a dotted name, and the expected line below shows only its last segment,
        // Sample.
        var logger = new FileLoggerProvider(path).CreateLogger("QuariZo.src.Utils.Sample");

        // Debug is below Information, so this message must not reach the file; the single-line
        // assertion depends on that.
        logger.LogDebug("dropped");
        logger.LogWarning("kept {Value}", 7);

        var line = Assert.Single(File.ReadAllLines(path));
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}Z\] \[WARN\] \[Sample\] kept 7$", line);
    }

    [Fact]
    public void FileLoggerProvider_PastTwoMegabytesKeepsTheNewestHalf()
    {
        var provider = new FileLoggerProvider(path);
        // 2100 lines of 4 digits plus 1000 characters come to more than 2,100,000 bytes, which is
        // past the 2 MiB limit of 2,097,152 bytes.
        File.WriteAllLines(path, Enumerable.Range(0, 2100).Select(i => i.ToString("D4") + new string('x', 1000)));

        provider.CreateLogger("Sample").LogInformation("newest");

        var lines = File.ReadAllLines(path);
        Assert.Equal(1051, lines.Length);
        Assert.StartsWith("1050", lines[0]);
        Assert.EndsWith("newest", lines[^1]);
    }

    [Fact]
    public async Task ClientSignatureGate_FailsClosedAndPassesOtherConnections()
    {
        // With the check turned off, even the test's own process is allowed through.
        ClientAuthenticator.Configure(null!, "Draberia", false);
        Assert.Equal(ClientAuthenticator.AuthResult.Allowed, ClientAuthenticator.Verify((uint)Environment.ProcessId).result);

        ClientAuthenticator.Configure(null!, "Draberia", true);
        // With the check turned on, the test process must be rejected, so verification refuses a
        // caller that it cannot confirm.
        Assert.Equal(ClientAuthenticator.AuthResult.Rejected, ClientAuthenticator.Verify((uint)Environment.ProcessId).result);

        var passed = false;
        var builder = new ConnectionBuilder(new ServiceCollection().BuildServiceProvider());
        builder.UseClientSignatureGate(NullLoggerFactory.Instance).Run(_ => { passed = true; return Task.CompletedTask; });
        // A DefaultConnectionContext is not a socket with a peer process, so the gate should pass
        // it on to the next delegate instead of refusing it.
        await builder.Build()(new DefaultConnectionContext());
        Assert.True(passed);
    }
}
