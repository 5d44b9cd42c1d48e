// Stands in for the HatterWeaponsPack plug-in's wands: a wand is a gun item that charges on a
// trigger pull, grows a fireball at its tip, launches it when the charge is full, then reloads.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HatterWeaponsPack;

public class ChargedWand : MonoBehaviour
{
    protected ItemGun gun;
    bool charging;
    float chargeStarted;
    public float chargeSeconds = 1f;
    public float reloadSeconds = 2f;
    /// <summary>Battery bars left; a shot uses energyCost of them.</summary>
    public int energy = 20;
    public int energyCost = 1;

    Transform Tip => gun != null && gun.gunMuzzle != null ? gun.gunMuzzle : transform;

    void Awake() => gun = GetComponent<ItemGun>();

    /// <summary>The holder pulls the trigger: a charge starts if the wand is idle and has the energy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerPull()
    {
        if (charging || gun == null || !gun.IsIdle || energy < energyCost) return;
        charging = true;
        chargeStarted = Time.time;
    }

    protected virtual void ChargeTick(float t01, Transform tip) { }

    protected virtual void Release(Transform tip) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (!charging) return;
        float t = (Time.time - chargeStarted) / Mathf.Max(0.01f, chargeSeconds);
        ChargeTick(Mathf.Min(1f, t), Tip);
        if (t < 1f) return;
        charging = false;
        energy -= energyCost;
        Release(Tip);
        gun.Reload(reloadSeconds);
    }
}

public class EmberWand : ChargedWand
{
    /// <summary>The fireball growing at the tip during a charge.</summary>
    Component growing;

    /// <summary>The fireball's stats (the plug-in's config in the real pack).</summary>
    public float damage = 100, splashDamage = 25, splashRadius = 1, speed = 15, lifetime = 5, knockback = 10, size = 1;

    /// <summary>Each fireball as it leaves the tip, for whoever watches.</summary>
    public static event System.Action<EmberWand, EmberFireball> Launched;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void ChargeTick(float t01, Transform tip)
    {
        if (growing == null) growing = new GameObject("Ember fireball").AddComponent<EmberFireball>();
        var ball = (EmberFireball)growing;
        ball.size = Mathf.Lerp(0.04f, size, t01);
        ball.transform.SetPositionAndRotation(tip.position + tip.forward * (0.1f * ball.size), tip.rotation);
    }

    protected override void Release(Transform tip)
    {
        var ball = (EmberFireball)growing;
        growing = null;
        if (ball == null) return;
        ball.Launch(this, damage, splashDamage, splashRadius, speed, lifetime, knockback);
        Launched?.Invoke(this, ball);
    }
}

/// <summary>A fireball: flies straight for its lifetime, then explodes.</summary>
public class EmberFireball : MonoBehaviour
{
    internal float size;
    public float damage, splashDamage, splashRadius, speed, lifetime, knockback;
    bool flying;
    float launched;

    public float Size => size;

    public void Launch(EmberWand from, float damage, float splashDamage, float splashRadius, float speed, float lifetime, float knockback)
    {
        (this.damage, this.splashDamage, this.splashRadius, this.speed, this.lifetime, this.knockback) =
            (damage, splashDamage, splashRadius, speed, lifetime, knockback);
        flying = true;
        launched = Time.time;
    }

    void Update()
    {
        transform.localScale = Vector3.one * size;
        if (!flying) return;
        float age = Mathf.Min(Time.time - launched, lifetime);
        transform.position = transform.position + transform.forward * (speed * Time.deltaTime);
        if (age >= lifetime) Explode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        flying = false;
        Explosions.SpawnSmall(transform.position, size, 0.2f, Mathf.RoundToInt(damage), knockback);
        Explosions.Blast(transform.position, splashRadius, Mathf.RoundToInt(splashDamage), Mathf.RoundToInt(splashDamage), knockback, true);
        Destroy(gameObject);
    }
}
