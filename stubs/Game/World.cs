// Stands in for the game's world side (global namespace): the run and its levels, valuables,
// audio and camera managers, and the gun item the wands are built on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Level : UnityEngine.Object
{
    public bool isRunLevel;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    public Level levelCurrent;
}

public class ValuableObject : MonoBehaviour { }

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new();
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public UnityEngine.Audio.AudioMixerGroup SoundMasterGroup;
}

public class CameraShake : MonoBehaviour
{
    /// <summary>Shakes the camera, fading from full within distanceMin to none at distanceMax.</summary>
    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time) { }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake;
    public CameraShake CameraImpact;
}

/// <summary>The game's gun item: a muzzle and a state that is not idle while it reloads.</summary>
public class ItemGun : MonoBehaviour
{
    public enum State { Idle, Reloading }

    public Transform gunMuzzle;
    State stateCurrent;
    float reloadUntil;

    public bool IsIdle => stateCurrent == State.Idle;

    public void Reload(float seconds)
    {
        stateCurrent = State.Reloading;
        reloadUntil = Time.time + seconds;
    }

    void Update()
    {
        if (stateCurrent == State.Reloading && Time.time >= reloadUntil) stateCurrent = State.Idle;
    }
}

/// <summary>The game's explosions: the small animation and the blast that hurts whoever is inside.</summary>
public static class Explosions
{
    /// <summary>Each explosion as a line of text, for whoever watches.</summary>
    public static event System.Action<string> Happened;

    public static void SpawnSmall(Vector3 position, float size, float shake, int damage, float force) =>
        Happened?.Invoke($"small explosion at {position}, size {size:0.##}");

    public static void Blast(Vector3 position, float radius, int damagePlayers, int damageEnemies, float force, bool hurtCaster)
    {
        var hit = new List<string>();
        foreach (PlayerAvatar p in UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
            if (Vector3.Distance(p.transform.position, position) <= radius)
                hit.Add($"{p.playerName} -{damagePlayers}");
        Happened?.Invoke($"blast at {position}, radius {radius:0.##}, knockback {force:0.##}: " + (hit.Count > 0 ? string.Join(", ", hit) : "nobody hit"));
    }
}
