/*
 * Checks the plug-in's background jobs through the example host. These are start-up (config,
 * patches, bridge check), rolling and sharing the room's spell words, voice casting and the word
 * test, speech pacing, wand sparks, and the carriers' whispers with their volume dip. Each test
 * builds a fresh Game, acts as Alice or Bob, and reads the printed lines or a player's status
 * commands.
 */
namespace Magic.Tests;

/// <summary>The plug-in's jobs, each run through the example host with the stand-ins.</summary>
public class PluginJobTests
{
    [Fact]
    public void StartUpWritesTheConfigAppliesEveryPatchAndChecksTheBridge()
    {
        using var game = new Game();
        Assert.True(game.Saw("[Alice] config sections: General, Lore, Modifier.Blast, Modifier.Crush, Modifier.Haste, Modifier.Rapid, Modifier.Scorch, Rules, Shape.Bolt, Shape.Doom, Shape.Fireball, Shape.Fizzle, Shape.Nova, Voice"));
        Assert.True(game.Saw("[Alice] patched: TTSVoice.StartSpeakingWithHighlight, EmberWand.ChargeTick, AudioLowPassLogic.LowPassValuesApply, PhysGrabObject.GrabPlayerAddRPC, ChargedWand.LateUpdate, PlayerVoiceChat.PhotonVoiceCreated, "
            + "ChargedWand.TriggerPull, EmberFireball.Launch, EmberFireball.Explode, PlayerAvatar.ChatMessageSendRPC"));
        Assert.True(game.Saw("[Alice] [Info   :Ember Words] game and wand members found"));
        Assert.False(game.Saw("hook "));
    }

    [Fact]
    public void HostRollsAndPublishesTheWordsAndTheClientAdoptsThem()
    {
        using var game = new Game();
        string room = game.Alice("room");
        // The host, Photon actor 1, publishes the words as the ew.words room property, with the
        // same text Alice's room command returns.
        Assert.True(game.Saw("[Alice] photon: actor 1 set room properties ew.words=\"" + room + "\""));
        // The property holds eight comma-separated id:word entries, and Bob's listening list is
        // the part after each colon, in the same order.
        Assert.Equal(8, room.Split(',').Length);
        Assert.Equal(game.Alice("listening"), game.Bob("listening"));
        Assert.Equal(room.Split(',').Select(p => p.Split(':')[1]), game.Bob("listening").Split(", "));
    }

    [Fact]
    public void ANewHostAtTheFirstLevelKeepsTheRoomWordsAndDoom()
    {
        using var game = new Game();
        game.Alice("set Lore DoomChance 1");
        game.Alice("grab Music Box");
        game.Session.Frames(40);
        string room = game.Alice("room");
        Assert.Contains("8:doom", room);
        // Once Alice, the host, leaves, Bob must keep the same room string, the doom entry
        // included, and listen for the same words.
        game.Alice("leave");
        game.Session.Frames(40);
        Assert.Equal(room, game.Bob("room"));
        Assert.Equal(room.Split(',').Select(p => p.Split(':')[1]), game.Bob("listening").Split(", "));
    }

    [Fact]
    public void ASpokenSpellWordReachesChatOnlyWithTheWandInHand()
    {
        using var game = new Game();
        string fireball = game.Alice("word 0");
        game.Session.Say(game.Alice, fireball);
        Assert.False(game.Saw("chat Alice"));

        game.Alice("grab wand");
        game.Session.Frames(10);
        game.Session.Say(game.Alice, fireball);
        Assert.True(game.Saw($"[Alice] [Info   :Ember Words] voice cast: \"{fireball}\""));
        // The voice cast is logged on Alice's side and arrives at Bob as her chat message.
        Assert.True(game.Saw($"[Bob] chat Alice: \"{fireball}\""));
    }

    [Fact]
    public void WordTestShowsWhatItHearsAndSendsNothing()
    {
        using var game = new Game();
        game.Alice("grab wand");
        game.Alice("set Voice TestWords true");
        game.Session.Frames(10);
        game.Session.Say(game.Alice, "eclipse");
        Assert.True(game.Saw("[Alice] screen: word test heard: eclipse"));
        Assert.False(game.Saw("chat Alice"));
    }

    [Fact]
    public void SpellPhrasesAreSpokenFasterThanPlainChat()
    {
        using var game = new Game();
        game.Bob("type hello there");
        game.Bob($"type {game.Alice("word 3")} {game.Alice("word 0")}");
        game.Session.Frames(2);
        Assert.True(game.Saw("[Alice] tts speaks \"hello there\" at 60 ms per speech frame"));
        Assert.True(game.Saw($"[Alice] tts speaks \"{game.Alice("word 3")} {game.Alice("word 0")}\" at 38 ms per speech frame"));
    }

    [Fact]
    public void SparksShowOnlyWhileTheWandReloads()
    {
        using var game = new Game();
        game.Alice("grab wand");
        game.Session.Frames(2);
        game.Alice("type " + game.Alice("word 0"));
        game.Session.Frames(70);
        Assert.Equal("none", game.Alice("sparks"));
        // Sparks stay off through the charge and launch, must turn on within the limit of 10
        // passed to Until while the wand reloads, and are stopped 60 frames later.
        Assert.True(game.Session.Until(game.Alice, "sparks", "emitting", 10));
        game.Session.Frames(60);
        Assert.Equal("stopped", game.Alice("sparks"));
    }

    [Fact]
    public void ACarrierWhispersOnceToTheHostLocallyAndToAnotherPlayerByEvent()
    {
        using var game = new Game();
        game.Alice("grab Crystal Ball");
        game.Session.Frames(5);
        Assert.True(game.Saw("[Alice] [Info   :Ember Words] lore: Crystal Ball whispered"));
        // Alice is the host, so her whisper plays locally and no event 177 goes out.
        Assert.False(game.Saw("event 177"));

        game.Bob("grab Snow Globe");
        game.Session.Frames(5);
        // Bob's carrier reaches him as event 177 from actor 1 to actor 2, and he hears it spoken
        // once.
        Assert.True(game.Saw("[Alice] photon: actor 1 -> actor 2: event 177"));
        Assert.Equal(1, game.Count("[Bob] tts speaks"));

        game.Bob("grab Crystal Ball");
        game.Session.Frames(5);
        // The Crystal Ball has already whispered to Alice, so Bob grabbing it adds no third
        // whisper.
        Assert.Equal(2, game.Count("whispered"));
    }

    [Fact]
    public void AWhisperIsQuietWhileItSpeaksThenTheVolumeComesBack()
    {
        using var game = new Game();
        game.Alice("grab Crystal Ball");
        game.Session.Frames(2);
        Assert.Equal("0.4", game.Alice("volume"));
        game.Session.Frames(100);
        Assert.Equal("1", game.Alice("volume"));
    }
}
