/*
 * Builds the doom spell's charge-up and blast effects from generated sound, lights, GUI text and
 * camera shake. DoomFx synthesizes three mono clips the first time each is read, caches them in
 * static fields, and supplies helpers for silent audio sources and red point lights. Charge spawns
 * a DoomCharge object that follows the wand tip and ramps light, volume, pitch, heartbeat rate and
 * shake with the channel's progress. It draws the warning each GUI pass and destroys itself when
 * the channel ends. DoomTipHook resizes the tip fireball after every charge tick, and Explode
 * fires the game blast and then spawns a self-destroying DoomBlast.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Magic;

/// <summary>The Doom spell's effects: generated audio, lights, the charge-up and the explosion.</summary>
internal static class DoomFx
{
    /// <summary>An additive-looking FX material, made once.</summary>
    internal static UnityEngine.Material Glow
    {
        get
        {
            // Unity's overloaded null test also catches a destroyed material, so the material is
            // rebuilt if it was destroyed.
            if (material == null)
            {
                UnityEngine.Shader shader = UnityEngine.Shader.Find("Sprites/Default");
                // If the shader is missing, the property returns null and tries again on the next
                // read; DoomBlast checks for that null.
                if (shader != null)
                    material = new UnityEngine.Material(shader);
            }

            return material;
        }
    }

    private static UnityEngine.Material material;

    /// <summary>
    /// The sample rate for every generated clip, so a clip holds seconds × Rate samples: the 8 s
    /// drone is 352,800 samples.
    /// </summary>
    private const int Rate = 44100;
    private static readonly UnityEngine.Color Red = new(1f, 0.12f, 0.03f, 1f);
    private static readonly UnityEngine.Color Fire = new(1f, 0.45f, 0.08f, 1f);

    /// <summary>Generated audio for the charge hum and the heartbeat.</summary>
    internal static UnityEngine.AudioClip Drone => drone != null ? drone : (drone = Make(
        "Ember Words doom drone", 8f, t =>
        {
            // Swings between 0.2 and 1.0 with a 4 s period, crossfading the 77.75 Hz partial
            // against the 116.5 Hz one.
            float phase = 0.6f + 0.4f * UnityEngine.Mathf.Sin(MathF.PI / 2f * t);
            // The near pairs 55/58.25 Hz and 110/116.5 Hz beat at 3.25 and 6.5 Hz. Every partial
            // makes a whole number of cycles in 8 s (for example 58.25 × 8 = 466), so the looping
            // clip wraps without a click.
            float wave = Sine(55f, t) * 0.35f + Sine(58.25f, t) * 0.3f + Sine(77.75f, t) * 0.22f * phase
                       + Sine(110f, t) * 0.18f + Sine(116.5f, t) * 0.14f * (1f - phase) + Sine(220.25f, t) * 0.05f;
            // A slow swell between 0.5 and 1.0 of level with a period of 2/0.75 ≈ 2.67 s, exactly
            // three periods per 8 s clip. The partials' weights can sum past 1, which Make's clamp
            // catches.
            return wave * (0.75f + 0.25f * UnityEngine.Mathf.Sin(MathF.PI * 0.75f * t));
        }));

    /// <summary>
    /// Built once on first read and shared by every charge.
    /// </summary>
    internal static UnityEngine.AudioClip Rumble => rumble != null ? rumble : (rumble = MakeNoise("Ember Words doom rumble", 6f));

    /// <summary>
    /// A one-shot 0.6 s clip: a full-level thump at 0 s and a 65% one at 0.22 s.
    /// </summary>
    internal static UnityEngine.AudioClip Beat => beat != null ? beat : (beat = Make(
        "Ember Words doom beat", 0.6f, t => Thump(t, 0f, 1f) + Thump(t, 0.22f, 0.65f)));   // a double heartbeat

    private static float Sine(float hz, float t) => UnityEngine.Mathf.Sin(2f * MathF.PI * hz * t);

    /// <summary>A low thump with a descending pitch.</summary>
    private static float Thump(float t, float at, float loud)
    {
        float since = t - at;
        // Before its start time a thump adds nothing, so the second thump is silent for the first
        // 0.22 s.
        if (since < 0f)
            return 0f;
        // The level decays as e^(-18s) while the pitch slides from 88 Hz toward 48 Hz. At 0.1 s
        // the pitch is about 48 + 40 × 0.05 = 50 Hz and the level is about 0.165 of loud.
        return loud * UnityEngine.Mathf.Exp(-since * 18f) * UnityEngine.Mathf.Sin(2f * MathF.PI * (48f + 40f * UnityEngine.Mathf.Exp(-since * 30f)) * since);
    }

    private static UnityEngine.AudioClip Make(string name, float seconds, Func<float, float> wave)
    {
        // Sample count rounded from the duration: 0.6 s gives 26,460.
        int length = UnityEngine.Mathf.RoundToInt(seconds * Rate);
        float[] data = new float[length];
        for (int i = 0; i < length; i++)
            data[i] = UnityEngine.Mathf.Clamp(wave(i / (float)Rate), -1f, 1f);
        // One channel at Rate, not streamed; SetData then fills it from sample 0.
        UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create(name, length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>A looped brown-noise clip -- the quake's bassy body.</summary>
    private static UnityEngine.AudioClip MakeNoise(string name, float seconds)
    {
        int length = UnityEngine.Mathf.RoundToInt(seconds * Rate);
        // Half a second, 22,050 samples.
        int fade = Rate / 2;                            // only the loop seam gets a crossfade
        // Generates fade extra samples past the clip's end; they are only mixed into the start.
        float[] noise = new float[length + fade];
        System.Random random = new(666);                 // fixed seed: the same rumble every round
        float raw = 0f, walked = 0f;
        for (int i = 0; i < noise.Length; i++)
        {
            // A random step of at most ±0.02. The 0.995 leak stops the walk from drifting away,
            // and the 0.05 one-pole filter below smooths it into low rumble.
            raw += ((float)random.NextDouble() * 2f - 1f) * 0.02f;
            raw *= 0.995f;
            walked += (raw - walked) * 0.05f;
            noise[i] = walked;
        }
        // The small floor keeps the division below finite even if every sample were zero.
        float peak = 0.0001f;
        foreach (float v in noise)
            peak = UnityEngine.Mathf.Max(peak, UnityEngine.Mathf.Abs(v));
        float[] data = new float[length];
        for (int i = 0; i < length; i++)
        {
            float v = noise[i];
            // At i = 0 the start is replaced by noise[length], the sample that directly follows
            // the clip's last one; by i = fade it is pure original signal.
            if (i < fade)
                v = UnityEngine.Mathf.Lerp(noise[length + i], v, i / (float)fade);   // the continued signal rides in under the start, so the loop joins seamlessly
            // Scaled so the loudest sample in the whole generated buffer would reach 0.9.
            data[i] = v / peak * 0.9f;
        }
        UnityEngine.AudioClip clip = UnityEngine.AudioClip.Create(name, length, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    /// <summary>
    /// Returns a stopped source at volume 0, so nothing is heard until the caller sets a volume and
    /// plays it. spatial 0 is flat 2D and 1 is fully positioned, with linear falloff from 10 m to
    /// maxDistance.
    /// </summary>
    internal static UnityEngine.AudioSource MakeSource(UnityEngine.GameObject go, UnityEngine.AudioClip clip, bool loop, float spatial, float maxDistance)
    {
        UnityEngine.AudioSource source = go.AddComponent<UnityEngine.AudioSource>();
        source.clip = clip;
        source.loop = loop;
        source.playOnAwake = false;
        source.spatialBlend = spatial;
        source.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
        source.minDistance = 10f;
        source.maxDistance = maxDistance;
        // Keeps a moving wand tip from bending the pitch.
        source.dopplerLevel = 0f;
        source.volume = 0f;
        // Without an AudioManager or its group, the source keeps Unity's default output.
        UnityEngine.Audio.AudioMixerGroup group = AudioManager.instance != null ? AudioManager.instance.SoundMasterGroup : null;
        if (group != null)
            source.outputAudioMixerGroup = group;              // straight to the master sound group
        return source;
    }

    internal static UnityEngine.Light MakeLight(UnityEngine.GameObject go, float range, float intensity)
    {
        UnityEngine.Light light = go.AddComponent<UnityEngine.Light>();
        light.type = UnityEngine.LightType.Point;
        light.color = Red;
        light.range = range;
        light.intensity = intensity;
        light.shadows = UnityEngine.LightShadows.None;
        return light;
    }

    /// <summary>Starts the charge-up effect at the gun's muzzle (or the wand itself) for the length of the channel.</summary>
    public static void Charge(HatterWeaponsPack.ChargedWand wand, float seconds)
    {
        // Failures are logged and swallowed, so a broken effect never stops the cast itself.
        try
        {
            // When no ItemGun with a muzzle comes back, the effect anchors to the wand's own
            // transform.
            ItemGun gun = R.Gun?.GetValue(wand) as ItemGun;
            UnityEngine.Transform tip = gun != null && gun.gunMuzzle != null ? gun.gunMuzzle : wand.transform;
            // A new standalone object; DoomCharge.Update destroys it, taking its light and audio
            // sources with it.
            UnityEngine.GameObject doom = new("Ember Words doom charge");
            // Begin must run right after AddComponent, because Update and OnGUI read the fields it
            // sets.
            doom.AddComponent<DoomCharge>().Begin(wand, tip, seconds);
        }
        catch (Exception ex) { Plugin.Log.LogError($"doom charge effect failed: {ex}"); }
    }

    /// <summary>A red point light riding along the flying fireball.</summary>
    public static void Trail(UnityEngine.Transform fireball)
    {
        try
        {
            UnityEngine.GameObject glow = new("Ember Words doom glow");
            // Parented without keeping world position, so the glow sits at the fireball's center
            // and is destroyed with it.
            glow.transform.SetParent(fireball, false);
            UnityEngine.Light light = glow.AddComponent<UnityEngine.Light>();
            light.type = UnityEngine.LightType.Point;
            light.color = Red;
            light.range = 15f;
            light.intensity = 4f;
            light.shadows = UnityEngine.LightShadows.None;
        }
        catch (Exception ex) { Plugin.Log.LogError($"doom glow failed: {ex}"); }
    }

    /// <summary>Doom detonates where it lands: the game's small explosion and its blast at the spell's radius, damage and knockback, then the red blast art and a camera shake sized to the radius.</summary>
    public static void Explode(UnityEngine.Vector3 at, Spell s)
    {
        // Radius and rounded damage come from the spell's stats and are also used for the art and
        // the log line.
        float radius = s[Stat.SplashRadius];
        int damage = UnityEngine.Mathf.RoundToInt(s[Stat.SplashDamage]);

        // The game blast and the art have separate try blocks, so a failing blast still shows the
        // flash and shake, and the reverse.
        try
        {
            R.SpawnSmall?.Invoke(null, new object[] { at, 3f, 0.05f, 0, 0f });             // the game's small explosion animation
            R.Blast?.Invoke(null, new object[] { at, radius, damage, damage, s[Stat.Knockback], true }); // the blast at the spell's radius, damage and knockback
        }
        catch (Exception ex) { Plugin.Log.LogError($"doom blast failed: {ex}"); }

        try
        {
            UnityEngine.GameObject flash = new("Ember Words doom blast");
            flash.AddComponent<DoomBlast>().Begin(at, radius);
            // a camera shake sized to the blast, strongest near the center and fading toward the edge
            GameDirector.instance?.CameraShake?.ShakeDistance(10f, radius * 0.3f, radius * 1.5f, at, 2.5f);
            // A second, shorter shake with the same reach. With radius 20 both are full within 6 m
            // and fade out by 30 m.
            GameDirector.instance?.CameraImpact?.ShakeDistance(10f, radius * 0.3f, radius * 1.5f, at, 0.5f);
        }
        catch (Exception ex) { Plugin.Log.LogError($"doom blast effect failed: {ex}"); }

        Plugin.Log.LogInfo($"doom exploded: {radius:0} m radius, {damage} damage");
    }
    /// <summary>
    /// Caches behind the lazy clip properties, built once and shared by all charges.
    /// </summary>
    private static UnityEngine.AudioClip drone;
    private static UnityEngine.AudioClip rumble;
    private static UnityEngine.AudioClip beat;
}

/// <summary>Doom's tip fireball grows up to 6 m. Postfix: it only resizes and moves the growing fireball, the game does the rest.</summary>
[HarmonyPatch(typeof(HatterWeaponsPack.EmberWand), "ChargeTick")]
internal static class DoomTipHook
{
    /// <summary>
    /// Caps the grown size even when the spell's Size stat is larger.
    /// </summary>
    private const float MaxSize = 6f;
    /// <summary>
    /// Resolved once by AccessTools; if either lookup is null, Postfix returns without touching
    /// anything.
    /// </summary>
    private static readonly FieldInfo Growing = AccessTools.Field(typeof(HatterWeaponsPack.EmberWand), "growing");
    private static readonly MethodInfo Tip = AccessTools.PropertyGetter(typeof(HatterWeaponsPack.ChargedWand), "Tip");

    /// <summary>
    /// Runs after every ChargeTick; __0 is that method's first argument, used here as the 0-to-1
    /// growth factor.
    /// </summary>
    private static void Postfix(HatterWeaponsPack.EmberWand __instance, float __0)
    {
        try
        {
            // Acts only on wands with a current plan in Casts under their instance ID and with
            // the Doom shape; every other cast is left as the game made it.
            if (!Casts.Current.TryGetValue(__instance.GetInstanceID(), out Spell plan) || plan.ShapeId != SpellBook.Doom)
                return;

            UnityEngine.Component orb = Growing?.GetValue(__instance) as UnityEngine.Component;
            UnityEngine.Transform tip = Tip?.Invoke(__instance, null) as UnityEngine.Transform;
            if (orb == null || tip == null || R.FxSize == null)
                return;

            // With a Size stat of 10 and __0 of 0.5, this is Lerp(0.04, 6, 0.5) = 3.02.
            float size = UnityEngine.Mathf.Lerp(0.04f, UnityEngine.Mathf.Min(MaxSize, plan[Stat.Size]), __0);
            R.FxSize.SetValue(orb, size);
            // The orb is pushed 0.15 × size ahead of the tip, so a full 6 m orb sits 0.9 m out and
            // does not swallow the muzzle.
            orb.transform.SetPositionAndRotation(tip.position + tip.forward * (0.1f * size * 1.5f), tip.rotation);
        }
        catch (Exception ex) { Plugin.Log.LogError($"doom tip fireball failed: {ex.Message}"); }
    }
}

/// <summary>The charge-up effect: a pulsing red light at the wand tip, a drone, a rumble and a quickening heartbeat, camera shake, and an on-screen warning naming the caster, for the length of the channel.</summary>
internal sealed class DoomCharge : UnityEngine.MonoBehaviour
{
    private HatterWeaponsPack.ChargedWand wand;
    private UnityEngine.Transform tip;
    private float seconds;
    /// <summary>
    /// Time.time at Begin; elapsed / seconds drives every ramp in Update and OnGUI.
    /// </summary>
    private float started;
    /// <summary>
    /// Starts at 0, so the first Update shakes at once; nextBeat likewise plays the first heartbeat
    /// immediately.
    /// </summary>
    private float nextShake;
    private UnityEngine.Light light;
    private string warning;
    private UnityEngine.GUIStyle style;
    private UnityEngine.GUIStyle shadow;
    private UnityEngine.AudioSource drone;
    private UnityEngine.AudioSource rumble;
    private UnityEngine.AudioSource beat;
    private float nextBeat;
    /// <summary>
    /// Serves as both the rumble's audible range and the reach of the charge's camera shake.
    /// </summary>
    public const float QuakeReach = 150f;

    public void Begin(HatterWeaponsPack.ChargedWand wand, UnityEngine.Transform tip, float seconds)
    {
        this.wand = wand;
        this.tip = tip;
        // Placed at the tip before the sources exist, so the positioned rumble starts at the right
        // spot.
        transform.position = tip.position;
        // At least 1 s, which keeps progress from dividing by zero: 0.3 becomes 1.
        this.seconds = UnityEngine.Mathf.Max(1f, seconds);
        this.started = UnityEngine.Time.time;
        this.light = DoomFx.MakeLight(gameObject, 3f, 1f);

        PlayerAvatar holder = R.HolderOf(wand);
        string name = holder != null ? SemiFunc.PlayerGetName(holder) : null;
        // Without a holder or name the text reads "SOMEONE DARES SPEAK DOOM"; Fit can later break
        // it before DARES.
        this.warning = (string.IsNullOrWhiteSpace(name) ? "SOMEONE" : name.ToUpperInvariant()) + " DARES SPEAK DOOM";
        this.drone = DoomFx.MakeSource(gameObject, DoomFx.Drone, true, 0f, 500f);      // flat...
        this.beat = DoomFx.MakeSource(gameObject, DoomFx.Beat, false, 0f, 500f);
        this.rumble = DoomFx.MakeSource(gameObject, DoomFx.Rumble, true, 1f, QuakeReach); // ...and a quake placed in the world
        // Only the two loops start here; Update plays the heartbeat on its own schedule.
        this.drone.Play();
        this.rumble.Play();
    }

    /// <summary>The warning's font, looked up once among the fonts already loaded: a Teko face, else a VCR one.</summary>
    private static UnityEngine.Font WarningFont()
    {
        // The flag makes the search run once even when no font matches, so a null result is cached
        // too.
        if (!fontLooked)
        {
            fontLooked = true;
            // Also returns loaded fonts that no scene object uses.
            UnityEngine.Font[] loaded = UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Font>();
            font = Array.Find(loaded, f => f != null && f.name.StartsWith("Teko")) ?? Array.Find(loaded, f => f != null && f.name.StartsWith("VCR"));
        }
        return font;
    }
    private static UnityEngine.Font font;
    private static bool fontLooked;

    /// <summary>The warning's font size, as a fraction of the screen height.</summary>
    private const float TextSize = 0.175f;
    private const float Stretch = 2.5f;        // vertical scale applied to the drawn text

    /// <summary>
    /// Screen size packed as width × 10000 + height, so 1920×1080 is 19201080; OnGUI refits
    /// whenever it changes.
    /// </summary>
    private int fittedFor;
    /// <summary>
    /// The warning as drawn, possibly with a line break.
    /// </summary>
    private string shown;

    /// <summary>Sizes the warning from the measured text whenever the screen changes: a line too wide for the screen breaks before DARES, and the font shrinks until the text fits.</summary>
    private void Fit()
    {
        fittedFor = UnityEngine.Screen.width * 10000 + UnityEngine.Screen.height;
        style = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label)
        {
            alignment = UnityEngine.TextAnchor.MiddleCenter,
            fontStyle = UnityEngine.FontStyle.Bold,
            wordWrap = false
        };
        UnityEngine.Font face = WarningFont();
        if (face != null)
        {
            style.font = face;
            // A found face is drawn at its normal weight; bold stays only on the skin's default
            // font.
            style.fontStyle = UnityEngine.FontStyle.Normal;
        }

        // For a 1080-pixel-high screen this is 189 px, never below 8.
        int baseSize = UnityEngine.Mathf.Max(8, UnityEngine.Mathf.RoundToInt(UnityEngine.Screen.height * TextSize));
        style.fontSize = baseSize;
        shown = warning;
        // The break is used only when one line would cover more than 95% of the width.
        if (style.CalcSize(new UnityEngine.GUIContent(shown)).x > UnityEngine.Screen.width * 0.95f)
            shown = warning.Replace(" DARES ", "\nDARES ");
        UnityEngine.Vector2 measured = style.CalcSize(new UnityEngine.GUIContent(shown));
        // Shrinks only, fitting 95% of the width and 95% of the height after the vertical stretch.
        // A line measured at 2400 px on a 1920 screen gives 0.76, taking 189 px down to 143.
        float factor = UnityEngine.Mathf.Min(1f, UnityEngine.Screen.width * 0.95f / measured.x, UnityEngine.Screen.height * 0.95f / (measured.y * Stretch));
        style.fontSize = UnityEngine.Mathf.Max(8, UnityEngine.Mathf.FloorToInt(baseSize * factor));
        // Copied after the final size so the shadow matches; both colors are set on every OnGUI
        // call.
        shadow = new UnityEngine.GUIStyle(style);
    }

    private void OnGUI()
    {
        float elapsed = UnityEngine.Time.time - started;
        float progress = UnityEngine.Mathf.Clamp01(elapsed / seconds);
        // style is null on the first call, so Fit also builds it.
        if (style == null || fittedFor != UnityEngine.Screen.width * 10000 + UnityEngine.Screen.height)
            Fit();

        int size = style.fontSize;
        float beat = 0.75f + 0.25f * UnityEngine.Mathf.Sin(elapsed * UnityEngine.Mathf.Lerp(2f, 10f, progress));   // the channel's own heartbeat, faster as it winds up
        // Fades in over 0.6 s, then pulses between 0.5 and 1.0 opacity.
        float alpha = UnityEngine.Mathf.Clamp01(elapsed / 0.6f) * beat;
        style.normal.textColor = new UnityEngine.Color(0.85f, 0.04f, 0.02f, alpha);
        shadow.normal.textColor = new UnityEngine.Color(0f, 0f, 0f, alpha * 0.85f);
        // The jitter grows from ±2 px to ±12 px as the channel completes.
        float shake = UnityEngine.Mathf.Lerp(2f, 12f, progress);
        float mid = UnityEngine.Screen.height * 0.5f;

        UnityEngine.Matrix4x4 oldMatrix = UnityEngine.GUI.matrix;
        // Every y drawn below is stretched 2.5× about the screen's middle, so y distances are
        // divided by Stretch to land where intended.
        UnityEngine.GUIUtility.ScaleAroundPivot(new UnityEngine.Vector2(1f, Stretch), new UnityEngine.Vector2(UnityEngine.Screen.width / 2f, mid));
        float height = UnityEngine.Screen.height / Stretch;     // the pre-scale rect that, stretched, fills the whole screen height
        // Vertical jitter is divided by Stretch so it moves the text by the same pixel amount as
        // the horizontal jitter.
        UnityEngine.Rect rect = new(
            UnityEngine.Random.Range(-shake, shake),
            mid - height / 2f + UnityEngine.Random.Range(-shake, shake) / Stretch,
            UnityEngine.Screen.width, height);
        float offset = UnityEngine.Mathf.Max(3f, size * 0.04f);      // the shadow's offset
        // The shadow goes first so the red text paints over it; its y offset is unstretched in the
        // same way.
        UnityEngine.GUI.Label(new UnityEngine.Rect(rect.x + offset, rect.y + offset / Stretch, rect.width, rect.height), shown, shadow);
        UnityEngine.GUI.Label(rect, shown, style);
        // Restored so later GUI drawing in the frame is not stretched.
        UnityEngine.GUI.matrix = oldMatrix;
    }

    private void Update()
    {
        float elapsed = UnityEngine.Time.time - started;
        // Ends when the wand is gone, one second past the channel, or when R.IsCharging(wand) is
        // false once the first 0.5 s have passed.
        if (wand == null || elapsed > seconds + 1f || (elapsed > 0.5f && !R.IsCharging(wand)))
        {
            // Destroying the object also removes its light and audio sources, which stops every
            // sound.
            UnityEngine.Object.Destroy(gameObject);
            return;
        }

        // follow the wand tip
        if (tip != null)
            transform.position = tip.position;

        float progress = UnityEngine.Mathf.Clamp01(elapsed / seconds);
        float pulse = 0.6f + 0.4f * UnityEngine.Mathf.Sin(elapsed * UnityEngine.Mathf.Lerp(3f, 18f, progress));   // the pulse quickens with the charge
        // Range grows from 3 m to 40 m and peak intensity from 1 to 7.
        light.range = UnityEngine.Mathf.Lerp(3f, 40f, progress);
        light.intensity = UnityEngine.Mathf.Lerp(1f, 7f, progress) * pulse;

        if (UnityEngine.Time.time >= nextShake)
        {
            // A shake every half second, from strength 0.5 up to 5.
            nextShake = UnityEngine.Time.time + 0.5f;
            GameDirector.instance?.CameraShake?.ShakeDistance(
                UnityEngine.Mathf.Lerp(0.5f, 5f, progress), 5f, QuakeReach, transform.position, 0.6f);   // fades out toward the quake's reach
        }

        float fade = UnityEngine.Mathf.Clamp01(elapsed / 1.5f);              // the loops fade in over the first 1.5 s
        // The loops fade in over 1.5 s on top of their progress ramp.
        drone.volume = UnityEngine.Mathf.Lerp(0.25f, 0.8f, progress) * fade;
        // Pitch rises with progress squared, so it moves slowly at first: halfway it is 0.85 + 0.4
        // × 0.25 = 0.95.
        drone.pitch = UnityEngine.Mathf.Lerp(0.85f, 1.25f, progress * progress);
        rumble.volume = UnityEngine.Mathf.Lerp(0.3f, 1f, progress) * fade;
        rumble.pitch = UnityEngine.Mathf.Lerp(0.8f, 1.1f, progress);

        if (UnityEngine.Time.time >= nextBeat)
        {
            // The gap shrinks from 1.5 s to 0.4 s; halfway it is 0.95 s.
            nextBeat = UnityEngine.Time.time + UnityEngine.Mathf.Lerp(1.5f, 0.4f, progress); // quickening as the charge builds
            // Set before Play so each heartbeat starts at its own loudness.
            beat.volume = UnityEngine.Mathf.Lerp(0.4f, 1f, progress);
            beat.Play();
        }
    }
}


/// <summary>Doom's own explosion art: a glowing sphere growing to the blast's radius and fading, with a red point light. Self-contained -- no game state.</summary>
internal sealed class DoomBlast : UnityEngine.MonoBehaviour
{
    private const float Grow = 1.2f;   // seconds to full size
    /// <summary>
    /// The object is destroyed after this many seconds.
    /// </summary>
    private const float Life = 3f;
    private float radius;
    private float started;
    private UnityEngine.Material mat;
    private UnityEngine.Light flash;
    private UnityEngine.Transform sphere;

    public void Begin(UnityEngine.Vector3 at, float radius)
    {
        this.radius = radius;
        started = UnityEngine.Time.time;
        transform.position = at;
        UnityEngine.GameObject orb = UnityEngine.GameObject.CreatePrimitive(UnityEngine.PrimitiveType.Sphere);
        // Removes the primitive's collider so the art never blocks or is hit by anything.
        UnityEngine.Object.Destroy(orb.GetComponent<UnityEngine.Collider>());
        orb.transform.SetParent(transform, false);
        // Starts at the same 0.5 floor Update keeps.
        orb.transform.localScale = UnityEngine.Vector3.one * 0.5f;
        UnityEngine.MeshRenderer renderer = orb.GetComponent<UnityEngine.MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // Without Glow the sphere keeps the primitive's default material and mat stays null, so
        // its color is not animated.
        if (DoomFx.Glow != null)
            mat = renderer.material = new UnityEngine.Material(DoomFx.Glow);
        sphere = orb.transform;
        // The light reaches exactly the blast radius.
        flash = DoomFx.MakeLight(gameObject, radius, 12f);
        // Delayed destroy removes the object with its sphere child and light after Life.
        UnityEngine.Object.Destroy(gameObject, Life);
    }

    private void Update()
    {
        float elapsed = UnityEngine.Time.time - started;
        float grow = UnityEngine.Mathf.Clamp01(elapsed / Grow);
        // Ease-out growth to a diameter of twice the radius at 1.2 s. With radius 10 and grow 0.5
        // the scale is 20 × 0.75 = 15, never below 0.5.
        sphere.localScale = UnityEngine.Vector3.one * UnityEngine.Mathf.Max(0.5f, radius * 2f * (1f - (1f - grow) * (1f - grow)));
        float fade = 1f - UnityEngine.Mathf.Clamp01(elapsed / Life);
        if (mat != null)
            mat.color = new UnityEngine.Color(1f, UnityEngine.Mathf.Lerp(0.12f, 0.45f, fade), 0.05f, 0.45f * fade);
        // Quadratic falloff: at 1.5 s fade is 0.5 and the intensity is 3.
        flash.intensity = 12f * fade * fade;
    }

    // The material was made for this blast alone; destroying the object does not free it.
    private void OnDestroy()
    {
        if (mat != null)
            UnityEngine.Object.Destroy(mat);
    }
}
