/*
 * Tests WorkContextMonitorTable through its shared Instance and through fresh tables; the static
 * constructor wires QuantumContexts to a test host and a FakeLogger so logged failures can be read
 * from Logger.LatestRecord.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Testing;
using Xunit;

namespace LanroVia.Tests;

public class WorkContextMonitorTableTests
{
    private static readonly IHost TestHost = new HostBuilder().Build();
    private static readonly FakeLogger Logger = new();

    static WorkContextMonitorTableTests()
    {
        QuantumContexts.Context = new QuantumContext { RootServiceProvider = TestHost.Services, BootstrapLogger = Logger };
    }

    [Fact]
    public void ScopeIsListedNewestFirstWithCallerPathAndLeavesOnDispose()
    {
        var first = TestHost.Services.CreateWorkContextScope("first");
        // Spaces the creation times so the newest-first order is deterministic.
        Thread.Sleep(20);
        using var second = TestHost.Services.CreateWorkContextScope("second");
        var ids = new[] { first.ContextId, second.ContextId };
        // Filtered by id because Instance is shared and may hold other tests' entries.
        var listed = WorkContextMonitorTable.Instance.GetWorkContexts(x => ids.Contains(x.ContextId));
        Assert.Equal(new[] { "second", "first" }, listed.Select(x => x.Name));
        // Expects the first recorded frame to be a method of this test class.
        Assert.StartsWith(typeof(WorkContextMonitorTableTests).FullName + ".", listed[0].StackTrace[0]);
        first.Dispose();
        Assert.Equal(0, WorkContextMonitorTable.Instance.CountWorkContexts(x => x.ContextId == first.ContextId));
        // The entry is already gone, so the second Dispose should log the removal failure for this
        // id.
        first.Dispose();
        Assert.Equal("RemoveWorkContextMonitor Fail #" + first.ContextId, Logger.LatestRecord.Message);
    }

    [Fact]
    public void DisposingRefusedDuplicateKeepsOriginalEntry()
    {
        var table = new WorkContextMonitorTable();
        var original = new TestContext();
        var duplicate = new TestContext();
        table.AddWorkContextMonitor(original, "original");
        // Both contexts report the id "same", so this add is expected to be refused and logged.
        table.AddWorkContextMonitor(duplicate, "duplicate");
        Assert.Equal("AddWorkContextMonitor Fail #same", Logger.LatestRecord.Message);
        // The refused duplicate's Dispose must not remove the original's entry.
        duplicate.Dispose();
        Assert.Equal("original", Assert.Single(table.GetWorkContexts()).Name);
        original.Dispose();
        Assert.Equal(0, table.CountWorkContexts());
    }

    [Fact]
    public async Task MonitorPrintsCountUntilHostStops()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        await TestHost.StartAsync();
        // A fresh table is expected to write its count to the console while the host runs.
        new WorkContextMonitorTable();
        await Task.Delay(2000);
        Assert.Contains("WorkContexts Counts: 0", output.ToString());
        await TestHost.StopAsync();
        // After stopping, output length is sampled across two waits to check that writing has
        // ended.
        await Task.Delay(1100);
        var length = output.ToString().Length;
        await Task.Delay(1100);
        Assert.Equal(length, output.ToString().Length);
    }

    private class TestContext : IWorkContextCore
    {
        public string ContextId => "same";

        public event Action<IWorkContextCore>? Disposing;

        public void Dispose() => Disposing?.Invoke(this);
    }
}
