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
        string fireball = alice("word 0"), bolt = alice("word 1"), haste = alice("word 3");
        Console.WriteLine($"room words: {alice("room")}");
        Console.WriteLine($"Alice listens for: {alice("listening")}");
        Console.WriteLine($"Bob listens for: {bob("listening")}");

        Step("speaking without the wand: nothing is sent");
        session.Say(alice, fireball);

        Step("speaking with the wand in hand: the word reaches chat and casts");
        alice("grab wand");
        session.Frames(10);
        session.Say(alice, fireball);

        Step("reload sparks while the wand reloads");
        Console.WriteLine("sparks at the muzzle while reloading: " + (session.Until(alice, "sparks", "emitting") ? "emitting" : "none"));
        Console.WriteLine("sparks once reloaded: " + (session.Until(alice, "sparks", "stopped") ? "stopped" : "still emitting"));
        session.Frames(250);

        Step("typing spell words casts them");
        Cast(session, alice, "type " + fireball);
        Cast(session, alice, $"type {haste} {fireball}");

        Step("a spoken phrase casts the same as typed");
        session.Say(alice, $"{haste} {fireball}");
        session.Frames(250);

        Step("the other player has the plan");
        Console.WriteLine("Alice's plan: " + alice("plan"));
        Console.WriteLine("Bob's plan:   " + bob("plan"));

        Step("fizzles: a word of another run, no shape, two shapes");
        Cast(session, alice, "type " + alice("other 1"));
        Cast(session, alice, "type " + haste);
        Cast(session, alice, $"type {fireball} {bolt}");

        Step("trigger pulls: nothing while TriggerCasts is off, a plain fireball when on");
        Cast(session, alice, "pull");
        alice("set General TriggerCasts true");
        Cast(session, alice, "pull");

        Step("a phrase of spell words is spoken faster than plain chat");
        bob("type hello there");
        session.Frames(5);
        bob($"type {haste} {fireball}");
        session.Frames(5);

        Step("word test");
        alice("set Voice TestWords true");
        session.Say(alice, "comet");
        alice("set Voice TestWords false");

        Step("lore whispers");
        alice("grab Crystal Ball");
        session.Frames(10);
        bob("grab Snow Globe");
        session.Frames(10);

        Step("doom: whispered, then spoken");
        alice("set Lore DoomChance 1");
        alice("grab Music Box");
        session.Frames(40);
        session.Say(alice, "doom");
        session.Frames(250);
        Console.WriteLine(Environment.NewLine + "done");
    }

    static void Cast(Session session, Func<string, string> player, string command)
    {
        player(command);
        session.Frames(200);
    }

    static void Step(string title) => Console.WriteLine($"{Environment.NewLine}== {title} ==");
}
