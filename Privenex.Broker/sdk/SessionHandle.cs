using System.Diagnostics.CodeAnalysis;

namespace Privenex.Broker.Sdk;

/// <summary>
/// A window or document a task's step opened. <paramref name="Hwnd"/> is 0 for sessions without a
/// window of their own; <paramref name="State"/> is the adapter's own data about it.
/// </summary>
public sealed record SessionHandle(
    string AdapterId,
    string AppId,
    int ProcessId,
    nint Hwnd,
    string? DocumentPath,
    object? State);

/// <summary>One task's sessions, keyed by the logical session key the steps name.</summary>
public interface ITaskSessions
{
    Guid TaskId { get; }
    bool TryGet(string sessionKey, [MaybeNullWhen(false)] out SessionHandle handle);
    bool TryAdd(string sessionKey, SessionHandle handle);
    void Update(string sessionKey, SessionHandle handle);
    bool Remove(string sessionKey);
    int Count { get; }
    bool IsEmpty { get; }
}
