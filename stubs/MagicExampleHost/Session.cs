// One game session of the example host: a Photon room that players join, each as its own client in
// its own load context (as on its own machine), and the frame loop that runs them all.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;

namespace MagicExampleHost;

public sealed class Session : IDisposable
{
    readonly List<Func<string, string>> clients = new();
    readonly Action<string> output;
    readonly string room = Guid.NewGuid().ToString("N");

    /// <summary>Where the players' game folders are made.</summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "ember-words-" + Guid.NewGuid().ToString("N")[..8]);

    public Session(Action<string> output) { this.output = output; }

    /// <summary>A player joins the room (the first is the master client); the result runs that client's commands.</summary>
    public Func<string, string> Join(string name)
    {
        var context = new ClientContext(name);
        Assembly self = context.LoadFromAssemblyPath(typeof(Session).Assembly.Location);
        var client = (Func<string, string>)self.GetType("MagicExampleHost.Client").GetMethod("Start")
            .Invoke(null, new object[] { room, name, Path.Combine(Root, name), AppContext.BaseDirectory, output });
        clients.Add(client);
        return client;
    }

    /// <summary>Runs game frames on every client in turn, 20 ms each, giving the speech threads time to keep up.</summary>
    public void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            foreach (var client in clients) client("frame");
            Thread.Sleep(4);
        }
    }

    /// <summary>
    /// The player speaks: frames run until the microphone has played the words out, then 60 more,
    /// with at least a second for the speech threads to hear them.
    /// </summary>
    public void Say(Func<string, string> client, string words)
    {
        client("say " + words);
        while (client("mic") != "0") Frames(1);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        Frames(60);
        Thread.Sleep(Math.Max(0, 1000 - (int)clock.ElapsedMilliseconds));
        Frames(1);
    }

    /// <summary>Runs frames until the answer to a command is the one wanted (at most the given number of frames).</summary>
    public bool Until(Func<string, string> client, string command, string answer, int most = 500)
    {
        for (int i = 0; i < most; i++)
        {
            if (client(command) == answer) return true;
            Frames(1);
        }
        return false;
    }

    public void Dispose()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }

    /// <summary>
    /// Each client gets its own copy of the host, the plug-in and the stand-ins. Harmony is one for
    /// the process, as in the game (its code generator also works only from the default context).
    /// </summary>
    sealed class ClientContext : AssemblyLoadContext
    {
        public ClientContext(string name) : base(name) { }

        protected override Assembly Load(AssemblyName name)
        {
            string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            return File.Exists(path) && name.Name != "0Harmony" ? LoadFromAssemblyPath(path) : null;
        }
    }
}
