using System.Collections.Concurrent;
using Privenex.Broker.Sdk;

namespace Privenex.Broker;

/// <summary>
/// The broker's standing sessions — the window it opened stays and each later request is
/// actuated INTO it, which is the difference between this and a fresh process per verb.
///
/// Keyed by task id then a logical key, scoped to the task: a session is ambient
/// authority once it exists, so one task must never type into another task's editor.
/// The adapters never hold a key; this class does, and hands them a narrowed view via
/// <see cref="ForTask"/>.
///
/// NOTHING is persisted. When the broker restarts every session is gone and the next request
/// re-establishes.
/// </summary>
public sealed class SessionStore
{
    /// <summary>
    /// Task entries are created on first ForTask and never removed here, so an emptied task keeps
    /// its empty map.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskSessions> _tasks = new();

    /// <summary>
    /// Who started each task, so a session is never reused across users or orgs.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (Guid Tenant, Guid User)> _owners = new();

    /// <summary>Remember who began a task. Called once, before anything keys into it.</summary>
    public void RecordOwner(Guid taskId, Guid tenantId, Guid userId)
        => _owners.TryAdd(taskId, (tenantId, userId));

    /// <summary>True only for the user who actually started <paramref name="taskId"/>. Unknown
    /// tasks belong to nobody, so they are refused rather than adopted.</summary>
    public bool IsOwnedBy(Guid taskId, Guid tenantId, Guid userId)
        => _owners.TryGetValue(taskId, out var owner) && owner.Tenant == tenantId && owner.User == userId;


    /// <summary>
    /// Sums a live snapshot, so under concurrent adds or removals the total may not match any
    /// single instant.
    /// </summary>
    public int Count => _tasks.Values.Sum(t => t.Count);

    /// <summary>
    /// The adapter-facing view for one task.
    /// </summary>
    public ITaskSessions ForTask(Guid taskId) => _tasks.GetOrAdd(taskId, id => new TaskSessions(id));

    /// <summary>
    /// Reclaim every session that is no longer alive.
    /// </summary>
    /// <param name="isAlive">Supplied per adapter, because "is a window handle or a document path
    /// alive" is a question only the owning adapter knows.</param>
    public int PruneDead(Func<SessionHandle, bool> isAlive)
    {
        var removed = 0;
        // Enumerating the concurrent maps takes no lock; sessions added during a prune may or may
        // not be checked.
        foreach (var task in _tasks.Values)
            removed += task.PruneDead(isAlive);
        return removed;
    }

    public bool TryGet(Guid taskId, string sessionKey, out SessionHandle handle)
    {
        if (_tasks.TryGetValue(taskId, out var task)) return task.TryGet(sessionKey, out handle);
        // On false the handle is null despite the non-nullable type; callers must check the result
        // first.
        handle = null!;
        return false;
    }

    /// <summary>
    /// One task's sessions. Deliberately a thin wrapper around a concurrent map rather than a plain
    /// id: the isolation property is enforced AT this object, where every adapter call passes through,
    /// instead of trusting each adapter to pick the right inner key.
    /// </summary>
    private sealed class TaskSessions(Guid taskId) : ITaskSessions
    {
        private readonly ConcurrentDictionary<string, SessionHandle> _map = new(StringComparer.Ordinal);

        public Guid TaskId { get; } = taskId;

        public bool TryGet(string sessionKey, out SessionHandle handle) => _map.TryGetValue(sessionKey, out handle!);

        public bool TryAdd(string sessionKey, SessionHandle handle) => _map.TryAdd(sessionKey, handle);

        /// <summary>
        /// Overwrites unconditionally, unlike TryAdd, which leaves an existing session in place.
        /// </summary>
        public void Update(string sessionKey, SessionHandle handle) => _map[sessionKey] = handle;

        public bool Remove(string sessionKey) => _map.TryRemove(sessionKey, out _);

        public int PruneDead(Func<SessionHandle, bool> isAlive)
        {
            var removed = 0;
            foreach (var (key, handle) in _map)
                if (!isAlive(handle) && _map.TryRemove(key, out _)) removed++;
            return removed;
        }

        public int Count => _map.Count;
        public bool IsEmpty => _map.IsEmpty;
    }
}
