/*
 * Wraps a host Session with Alice, who joins first, and Bob, and keeps every printed line for Saw
 * and Count to search. Test parallelization is off for the assembly, so only one session runs at a
 * time.
 */
using System.Collections.Generic;
using System.Linq;
using MagicExampleHost;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Magic.Tests;

/// <summary>A session of the example host with Alice (master client) and Bob, keeping every printed line.</summary>
public sealed class Game : System.IDisposable
{
    readonly List<string> lines = new();
    public readonly Session Session;
    public readonly System.Func<string, string> Alice, Bob;

    public Game()
    {
        Session = new Session(line => { lock (lines) lines.Add(line); });
        Alice = Session.Join("Alice");
        Bob = Session.Join("Bob");
        // Forty frames let start-up finish, so its lines are recorded before a test begins.
        Session.Frames(40);
    }

    public string[] Lines { get { lock (lines) return lines.ToArray(); } }

    public bool Saw(string text) => Lines.Any(l => l.Contains(text));

    public int Count(string text) => Lines.Count(l => l.Contains(text));

    public void Clear() { lock (lines) lines.Clear(); }

    public void Dispose() => Session.Dispose();
}
