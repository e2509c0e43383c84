/*
 * Wraps a new DI scope in a WorkContextScope with a random id and registers it in the shared
 * monitor table under a given name; on Dispose it raises Disposing before the inner scope is
 * disposed.
 */
using Microsoft.Extensions.DependencyInjection;

namespace LanroVia;

public static class WorkContextScopeCreateExtensions
{
    public static WorkContextScope CreateWorkContextScope(this IServiceProvider serviceProvider, string scopeName)
    {
        var workContext = new WorkContextScope(serviceProvider.CreateScope());
        WorkContextMonitorTable.Instance.AddWorkContextMonitor(workContext, scopeName);
        return workContext;
    }
}

public class WorkContextScope : IWorkContextCore, IServiceScope
{
    private readonly IServiceScope scope;

    public string ContextId { get; } = Guid.NewGuid().ToString("N");

    public IServiceProvider ServiceProvider => scope.ServiceProvider;

    public event Action<IWorkContextCore>? Disposing;

    public WorkContextScope(IServiceScope scope)
    {
        this.scope = scope;
    }

    public void Dispose()
    {
        // Raised first so handlers run while the inner scope's services are still undisposed; a
        // second Dispose raises it again.
        Disposing?.Invoke(this);
        scope.Dispose();
    }
}
