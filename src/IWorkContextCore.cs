/*
 * A work context exposes a string id and announces its own disposal.
 */
namespace LanroVia;

public interface IWorkContextCore
{
    string ContextId { get; }

    event Action<IWorkContextCore>? Disposing;
}
