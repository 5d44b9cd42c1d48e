/*
 * Spell holds a spell's ten stats, its role ids, its shape, its fizzle and its detail, and it
 * packs them into a flat float array with a two-value header for transfer and back. Role holds one
 * word role's config entries: its spoken words and per-stat values and additions, with defaults
 * for entries that are missing.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using System.Linq;

namespace Magic
{
    public sealed class Spell
    {
        public const int StatCount = 10;
        private const float Magic = 4242f;
        private const float Version = 4f;

        public readonly float[] Stats = new float[StatCount];
        public readonly List<int> Roles = new List<int>();
        public int ShapeId;
        public Fizzle Fizzle;
        public int Detail;

        public float this[Stat s] { get { return Stats[(int)s]; } set { Stats[(int)s] = value; } }

        /// <summary>
        /// Layout: header constant, version, ShapeId, Fizzle, Detail, the 10 stats, the role count,
        /// then the role ids. For example, two roles give 5 + 10 + 1 + 2 = 18 floats.
        /// </summary>
        public float[] Encode()
        {
            var floats = new List<float> { Magic, Version, ShapeId, (float)Fizzle, Detail };
            floats.AddRange(Stats);
            floats.Add(Roles.Count);
            foreach (int role in Roles) floats.Add(role);
            return floats.ToArray();
        }

        public static Spell Decode(float[] f)
        {
            // Sixteen is the fixed part: 5 header values, 10 stats and the role count. Arrays with
            // another header constant or version return null.
            if (f == null || f.Length < 16 || f[0] != Magic || f[1] != Version)
                return null;
            var s = new Spell { ShapeId = (int)f[2], Fizzle = (Fizzle)(int)f[3], Detail = (int)f[4] };
            for (int i = 0; i < StatCount; i++) s.Stats[i] = f[5 + i];
            int roles = (int)f[15];
            // Stops at the end of the array even if the stored count is larger.
            for (int i = 0; i < roles && 16 + i < f.Length; i++) s.Roles.Add((int)f[16 + i]);
            return s;
        }
    }

    public sealed class Role
    {
        public int Id;
        public string Name;
        public ConfigEntry<string> WordsEntry;
        public readonly ConfigEntry<float>[] Values = new ConfigEntry<float>[Spell.StatCount];
        public readonly ConfigEntry<float>[] Adds = new ConfigEntry<float>[Spell.StatCount];
        public bool IsShape;

        public string[] Words
        {
            get
            {
                // For example, " Fire, ,ICE " gives ["fire", "ice"]. A null entry gives an empty
                // array.
                return (WordsEntry?.Value ?? "")
                    .Split(',')
                    .Select(w => w.Trim().ToLowerInvariant())
                    .Where(w => w.Length > 0).ToArray();
            }
        }

        public bool Rotates { get { return Words.Length > 1; } }

        public float Value(int stat)
        {
            var e = Values[stat];
            // A missing entry defaults to 0 for a shape and 1 for a modifier.
            return e == null ? (IsShape ? 0f : 1f) : e.Value;
        }
        /// <summary>
        /// A missing addition counts as 0.
        /// </summary>
        public float AddOf(int stat) { return Adds[stat]?.Value ?? 0f; }
    }
}
