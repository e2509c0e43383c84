/*
 * Starts a host, makes one named work-context scope per command-line argument, waits, disposes
 * only the first, then prints each still-tracked context and the total count.
 */
using LanroVia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var host = Host.CreateDefaultBuilder(args).Build();
QuantumContexts.Context = new QuantumContext
{
    RootServiceProvider = host.Services,
    BootstrapLogger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Bootstrap"),
};
await host.StartAsync();
// With no arguments the list is empty, and the null-conditional below skips Dispose.
var scopes = args.Select(host.Services.CreateWorkContextScope).ToList();
await Task.Delay(1500);
scopes.FirstOrDefault()?.Dispose();
foreach (var info in WorkContextMonitorTable.Instance.GetWorkContexts())
{
    Console.WriteLine($"{info.Name} {info.ContextId} {info.Elapsed} ms: {string.Join(" < ", info.StackTrace)}");
}
Console.WriteLine($"Count: {WorkContextMonitorTable.Instance.CountWorkContexts()}");
await host.StopAsync();
