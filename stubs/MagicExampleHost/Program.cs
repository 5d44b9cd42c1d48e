// The example host: stands in for the game and the Photon room. Two players, Alice (the master
// client) and Bob, play a short run; everything each client logs, sends and shows is printed.
using System;

namespace MagicExampleHost;

static class Program
{
    static void Main()
    {
        using var session = new Session(Console.WriteLine);
        Console.WriteLine("game folders: " + session.Root);
        Func<string, string> alice = session.Join("Alice"), bob = session.Join("Bob");
        session.Frames(25);

        Step("word roll and sync");
        session.Frames(30);
        string fireball = alice("word 0"), haste = alice("word 3");
        Console.WriteLine($"room words: {alice("room")}");
        Console.WriteLine($"Alice listens for: {alice("listening")}");
        Console.WriteLine($"Bob listens for: {bob("listening")}");

        Step("speaking without the wand: nothing is sent");
        session.Say(alice, fireball);

        Step("speaking with the wand in hand: the word reaches chat");
        alice("grab wand");
        session.Frames(10);
        session.Say(alice, fireball);

        Step("a phrase of spell words is spoken faster than plain chat");
        bob("type hello there");
        session.Frames(5);
        bob("type " + haste + " " + fireball);
        session.Frames(5);

        Step("reload sparks while the wand reloads");
        alice("pull");
        session.Frames(60);
        alice("sparks");
        session.Frames(100);
        alice("sparks");

        Step("word test");
        alice("set Voice TestWords true");
        session.Say(alice, "comet");
        alice("set Voice TestWords false");

        Step("lore whispers");
        alice("grab Crystal Ball");
        session.Frames(10);
        bob("grab Snow Globe");
        session.Frames(10);
        Console.WriteLine(Environment.NewLine + "done");
    }

    static void Step(string title) => Console.WriteLine($"{Environment.NewLine}== {title} ==");
}
