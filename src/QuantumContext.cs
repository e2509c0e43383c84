/*
 * Global, settable holder for the root services and bootstrap logger; it is null until assigned.
 */
using Microsoft.Extensions.Logging;

namespace LanroVia;

public class QuantumContext
{
    public required IServiceProvider RootServiceProvider { get; init; }

    public required ILogger BootstrapLogger { get; init; }
}

public static class QuantumContexts
{
    public static QuantumContext Context { get; set; } = null!;
}
