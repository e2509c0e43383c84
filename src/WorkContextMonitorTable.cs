/*
 * Keeps a process-wide concurrent table of live work contexts keyed by context id, recording a
 * name, creation time and filtered call stack for each. AddWorkContextMonitor registers an entry
 * and hooks the context's Disposing event so RemoveWorkContextMonitor drops it again. A background
 * loop started by the constructor prints the entry count every second until the host starts
 * stopping. GetWorkContexts and CountWorkContexts read the current entries with an optional
 * filter.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LanroVia;

public class WorkContextMonitorTable
{
    public ConcurrentDictionary<string, WorkContextMonitorInfo> WorkContexts { get; } = new();

    public WorkContextMonitorTable()
    {
        // Not awaited; the loop reads QuantumContexts.Context only once the task runs.
        Task.Run(ConsoleMonitor);
    }
    public IReadOnlyList<WorkContextMonitorInfo> GetWorkContexts(Func<WorkContextMonitorInfo, bool>? predicate = null)
    {
        // Either branch ends in a new list sorted newest first by CreateTs.
        var query = predicate != null ? WorkContexts.Values.Where(predicate).ToList() : WorkContexts.Values;
        return query.OrderByDescending(x => x.CreateTs).ToList();
    }
    
    public int CountWorkContexts(Func<WorkContextMonitorInfo, bool>? predicate = null)
    {
        return predicate != null ? WorkContexts.Values.Where(predicate).Count() : WorkContexts.Values.Count;
    }
    
    /// <summary>
    /// The static initializer constructs the table when the type initializes, which starts the
    /// console loop at that point.
    /// </summary>
    public static WorkContextMonitorTable Instance = new WorkContextMonitorTable();

    private async Task ConsoleMonitor()
    {
        var application = QuantumContexts.Context.RootServiceProvider.GetRequiredService<IHostApplicationLifetime>();

        // Cancellation is checked once per second, so the loop ends within about a second of
        // stopping.
        while (!application.ApplicationStopping.IsCancellationRequested)
        {
            Console.WriteLine($"WorkContexts Counts: {WorkContexts.Count}");
            await Task.Delay(1000);
        }
    }

    private static Regex IgnoreNamespacePattern = new Regex("^System|^Microsoft|^LanroVia.WorkContextScopeCreateExtensions|^LanroVia.QuantumContextExtensions|^LanroVia.WorkContextMonitorTable", RegexOptions.Compiled);
    private static Regex IgnoreMethodNamePattern = new Regex("^lambda", RegexOptions.Compiled);
    
    internal void AddWorkContextMonitor(IWorkContextCore workContext, string scopeName)
    {
        var st = new StackTrace();
        
        List<string> stacks = new List<string>(st.FrameCount);
        // Frame 0 is this method; it and System, Microsoft, lambda and monitor-helper frames are
        // skipped, leaving callers as "Type.Method".
        for (var i = 0; i < st.FrameCount; i++)
        {
            var m = st.GetFrame(i)?.GetMethod();
            if (m?.DeclaringType == null)
                continue;

            if (IgnoreMethodNamePattern.IsMatch(m.Name))
                continue;

            if (IgnoreNamespacePattern.IsMatch(m.DeclaringType.FullName))
            {
                continue;
            }

            stacks.Add($"{m.DeclaringType.FullName}.{m.Name}");
        }
        var monitor = new WorkContextMonitorInfo(workContext.ContextId, scopeName, stacks.ToArray());
        // On a duplicate id the first entry stays and no Disposing handler is attached for the new
        // context.
        if (!WorkContexts.TryAdd(workContext.ContextId, monitor))
        {
            QuantumContexts.Context.BootstrapLogger.LogWarning("AddWorkContextMonitor Fail #" + workContext.ContextId);
            return;
        }
        
        workContext.Disposing += RemoveWorkContextMonitor;
    }

    private void RemoveWorkContextMonitor(IWorkContextCore workContext)
    {
        if (!WorkContexts.TryRemove(workContext.ContextId, out _))
        {
            QuantumContexts.Context.BootstrapLogger.LogWarning("RemoveWorkContextMonitor Fail #" + workContext.ContextId);
        }
    }
    
    public class WorkContextMonitorInfo
    {
        public string ContextId { get; set; }
        
        public string Name { get; set; }
    
        public string[] StackTrace { get; set; }
    
        public long CreateTs { get; set; }

        /// <summary>
        /// Milliseconds since construction, e.g. CreateTs 1000 and now 3500 give 2500.
        /// </summary>
        public long Elapsed => DateTime.Now.GetEpochMilliseconds() - CreateTs;

        public WorkContextMonitorInfo(string contextId, string name, string[] stackTrace)
        {
            ContextId = contextId;
            Name = name;
            StackTrace = stackTrace;
            CreateTs = DateTime.Now.GetEpochMilliseconds();
        }
    }
}
