/*
 * Drives casting end to end through the example host. Each test starts from a Game in which Alice
 * already holds the wand, feeds her typed text, spoken phrases or trigger pulls, and steps the
 * session enough frames for the charge and launch to finish. It then searches the printed lines.
 * The spell words are asked for with Alice("word N") because they are rolled per run, so no test
 * hard-codes one, while the expected launch lines spell out the final stats.
 */
namespace Magic.Tests;

/// <summary>Casting from typed and spoken words, fizzles, trigger pulls and Doom, through the example host.</summary>
public class CastingTests
{
    const string PlainFireball = "[Alice] fireball launched: size 1, damage 120, splash 30 within 0.8 m, speed 15, lifetime 5 s, knockback 10; charged 1.5 s, reload 1.01 s, 18 energy bars left";
    /// <summary>
    /// The word at index 3 put before the fireball word scales the plain stats. Size, damage and
    /// splash go by 0.8 (120 to 96, 30 to 24), speed doubles from 15 to 30, lifetime drops from 5
    /// to 4 s, knockback from 10 to 7, and the charge halves to 0.75 s. With no player prefix or
    /// energy tail, this line matches whoever prints it.
    /// </summary>
    const string HasteFireball = "fireball launched: size 0.8, damage 96, splash 24 within 0.8 m, speed 30, lifetime 4 s, knockback 7; charged 0.75 s, reload 1.01 s";

    static Game Holding()
    {
        var game = new Game();
        game.Alice("grab wand");
        game.Session.Frames(2);
        return game;
    }

    [Fact]
    public void TypingAShapeWordCastsThatShapeAndPlainChatCastsNothing()
    {
        using var game = Holding();
        game.Alice("type hello there");
        game.Session.Frames(100);
        Assert.False(game.Saw("launched"));

        game.Alice("type " + game.Alice("word 0"));
        game.Session.Frames(100);
        Assert.True(game.Saw(PlainFireball));
    }

    [Fact]
    public void ASpokenPhraseCastsTheSameAsTyped()
    {
        using var game = Holding();
        game.Session.Say(game.Alice, $"{game.Alice("word 3")} {game.Alice("word 0")}");
        game.Session.Frames(40);
        Assert.True(game.Saw(HasteFireball));
    }

    [Fact]
    public void AnUnknownWordNoShapeAndTwoShapesEachFizzleWithTheirMessage()
    {
        using var game = Holding();
        string other = game.Alice("other 1");
        game.Alice("type " + other);
        game.Session.Frames(80);
        game.Alice("type " + game.Alice("word 3"));
        game.Session.Frames(80);
        game.Alice($"type {game.Alice("word 0")} {game.Alice("word 1")}");
        game.Session.Frames(80);

        Assert.True(game.Saw($"[Alice] screen: fizzle: \"{other}\" is not this run's Bolt word"));
        Assert.True(game.Saw("[Alice] screen: fizzle: no shape word (the Writing Charm wrote it down)"));
        Assert.True(game.Saw("[Alice] screen: fizzle: two shape words"));
        // Each of the three fizzles still launches a fireball with this one weak fizzle profile,
        // so exactly three such launches are printed.
        Assert.Equal(3, game.Count("[Alice] fireball launched: size 2, damage 10, splash 20 within 5 m, speed 2, lifetime 0.05 s, knockback 30"));
    }

    [Fact]
    public void TheOtherPlayerReceivesThePlanAndOnlyTheHolderCastsIt()
    {
        using var game = Holding();
        game.Alice($"type {game.Alice("word 3")} {game.Alice("word 0")}");
        game.Session.Frames(100);
        // Bob's copy of the plan holds shape 0, no fizzle and the same numbers HasteFireball
        // prints, and it equals Alice's plan in full, yet nothing launches under Bob's name.
        Assert.StartsWith("shape 0, fizzle None, stats 96 24 0.8 30 4 7 0.75 1.01 2 0.8", game.Bob("plan"));
        Assert.Equal(game.Alice("plan"), game.Bob("plan"));
        Assert.False(game.Saw("[Bob] fireball launched"));
    }

    [Fact]
    public void ATriggerPullCastsAPlainFireballOnlyWhenTriggerCastsIsOn()
    {
        using var game = Holding();
        game.Alice("pull");
        game.Session.Frames(100);
        Assert.False(game.Saw("launched"));

        game.Alice("set General TriggerCasts true");
        game.Alice("pull");
        game.Session.Frames(100);
        Assert.True(game.Saw(PlainFireball));
    }

    [Fact]
    public void DoomFizzlesUntilWhisperedThenChargesWarnsAndExplodesAtItsRadiusWhateverIsTypedMeanwhile()
    {
        using var game = Holding();
        game.Alice("type doom");
        game.Session.Frames(80);
        Assert.True(game.Saw("[Alice] screen: fizzle: doom has not been whispered this run"));

        // A chance of 1 makes the Music Box's whisper of doom certain, so the test does not rest
        // on a roll.
        game.Alice("set Lore DoomChance 1");
        game.Alice("grab Music Box");
        game.Session.Frames(40);
        Assert.True(game.Saw("[Alice] [Info   :Ember Words] lore: Music Box whispered \"doom\" to Alice"));
        game.Session.Say(game.Alice, "doom");
        // The fireball word typed while doom charges must neither replace nor add to it, and the
        // last assert checks that no size 1 fireball launched.
        game.Alice("type " + game.Alice("word 0"));
        game.Session.Frames(260);

        Assert.True(game.Saw("[Alice] screen: ALICE DARES SPEAK DOOM"));
        Assert.True(game.Saw("[Alice] fireball launched: size 6, damage 1000, splash 1000 within 60 m, speed 8, lifetime 2 s, knockback 100; charged 3 s, reload 10 s, 0 energy bars left"));
        Assert.True(game.Saw("radius 60, knockback 100: Alice -1000, Bob -1000"));
        Assert.True(game.Saw("[Alice] [Info   :Ember Words] doom exploded: 60 m radius, 1000 damage"));
        Assert.False(game.Saw("[Alice] fireball launched: size 1,"));
    }
}
