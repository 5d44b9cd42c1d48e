/*
 * Tests the rules beneath the jobs without a game session. These are the keyword encoder that
 * writes phrases as the voice model's pieces, packing a Spell into floats and back, and
 * SpellBook's parsing of words into a spell.
 */
using System;
using System.IO;
using BepInEx.Configuration;

namespace Magic.Tests;

/// <summary>The rules the jobs rest on: the voice model's piece writing, spell packing for transfer, and how words build a spell.</summary>
public class RuleTests
{
    static readonly string Model = Path.Combine(AppContext.BaseDirectory, "voice", "ember-words", "model");

    /// <summary>
    /// Repeated spaces count as one break, and zap is spelt out a piece per letter. A phrase
    /// holding a word the pieces cannot write, such as r2, gives null.
    /// </summary>
    [Theory]
    [InlineData("fireball", "▁FIRE BALL")]
    [InlineData("haste  fireball", "▁HA STE ▁FIRE BALL")]
    [InlineData("zap", "▁Z A P")]
    [InlineData("fireball r2", null)]
    public void TheEncoderWritesEachWordAsTheBestScoringPiecesOrGivesUp(string phrase, string pieces)
    {
        var encoder = new KeywordEncoder(Path.Combine(Model, "tokens.txt"), Path.Combine(Model, "bpe.model"));
        Assert.Equal(pieces, encoder.Encode(phrase));
        // Line writes the pieces, the two numbers after ':' and '#', and the phrase after '@' with
        // spaces turned into underscores.
        Assert.Equal("▁FIRE BALL :1.5 #0.06 @fire_ball", KeywordEncoder.Line("▁FIRE BALL", "fire ball", 1.5f, 0.06f));
    }

    [Fact]
    public void AModelWithNoPieceTheTokensListIsRefused()
    {
        string tokens = Path.GetTempFileName();
        File.WriteAllText(tokens, "<blk> 0\nQQ 1\n");
        try
        {
            Assert.Throws<InvalidDataException>(() => new KeywordEncoder(tokens, Path.Combine(Model, "bpe.model")));
        }
        finally { File.Delete(tokens); }
    }

    [Fact]
    public void ASpellSurvivesTransferAndForeignArraysAreRefused()
    {
        var spell = new Spell { ShapeId = SpellBook.Nova, Fizzle = Fizzle.TwoShapes, Detail = 102 };
        spell.Roles.AddRange(new[] { 3, 2 });
        for (int i = 0; i < Spell.StatCount; i++) spell.Stats[i] = i * 1.5f;
        float[] packed = spell.Encode();

        Spell back = Spell.Decode(packed);
        Assert.Equal((spell.ShapeId, spell.Fizzle, spell.Detail), (back.ShapeId, back.Fizzle, back.Detail));
        Assert.Equal(spell.Stats, back.Stats);
        Assert.Equal(spell.Roles, back.Roles);

        // A 15-float prefix is refused as too short, and so is a changed first or second value,
        // while 17 floats still decode with only the first role.
        Assert.Null(Spell.Decode(packed[..15]));
        Assert.Null(Spell.Decode(With(packed, 0, 4241f)));
        Assert.Null(Spell.Decode(With(packed, 1, 3f)));
        Assert.Equal(new[] { 3 }, Spell.Decode(packed[..17]).Roles);
    }

    static float[] With(float[] f, int at, float value)
    {
        float[] copy = (float[])f.Clone();
        copy[at] = value;
        return copy;
    }

    static string Word(int role) => SpellBook.ActiveWord(SpellBook.RoleById(role));

    static void Book()
    {
        // SpellBook is static, so each test binds it to its own uniquely named config file and
        // rolls fresh words before parsing.
        SpellBook.Bind(new ConfigFile(Path.Combine(Path.GetTempPath(), "ember-rules-" + Guid.NewGuid().ToString("N") + ".cfg"), false));
        SpellBook.RollWords();
    }

    [Fact]
    public void ALaterModifierWeighsHeavierOnlyWhereItHurtsAndCostsRoundUpToWholeBars()
    {
        Book();
        Spell spell = SpellBook.Parse($"{Word(SpellBook.Speed)} {Word(SpellBook.Power)} {Word(SpellBook.Fireball)}");
        Assert.Equal(Fizzle.None, spell.Fizzle);
        // Charge 1.5 x 0.5 (haste), then x 1.15 (scorch's 1.1 at weight 1.5); energy 2 + 1.5 = 3.5 bars, rounded up.
        Assert.Equal(0.8625f, spell[Stat.ChargeSeconds], 4);
        Assert.Equal(4f, spell[Stat.EnergyCost]);
        // Helpful parts keep their value: scorch's damage x 1.6 after haste's x 0.8.
        Assert.Equal(153.6f, spell[Stat.Damage], 3);
    }

    [Fact]
    public void WordsPastMaxWordsAreNotHeardSoALateShapeLeavesNoShape()
    {
        Book();
        // Four words go past MaxWords, so the fireball word at the end is never heard and the
        // spell fizzles with the fizzle shape.
        Spell spell = SpellBook.Parse($"{Word(SpellBook.Speed)} {Word(SpellBook.Power)} {Word(SpellBook.Wide)} {Word(SpellBook.Fireball)}");
        Assert.Equal(Fizzle.NoShape, spell.Fizzle);
        Assert.Equal(SpellBook.FizzleShape, spell.ShapeId);
        Assert.Null(SpellBook.Parse("hello there"));
    }
}
