// Stand-in for the game's PlayerHealth: a player's health; at 0 the player dies (PlayerAvatar.Die).
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;

    private PlayerAvatar Avatar => GetComponentInParent<PlayerAvatar>();

    // Hurt dealt by something else (an enemy); here the same as Hurt. The two flags do nothing in the stand-in.
    public void HurtOther(int damage, Vector3 hurtPosition, bool playEffect, int enemyIndex, bool fromHost)
    {
        Hurt(damage, enemyIndex);
    }

    public void Hurt(int damage, int enemyIndex)
    {
        var avatar = Avatar;
        if (damage <= 0 || (avatar != null && avatar.deadSet)) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0 && avatar != null) avatar.Die();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HealOther(int healAmount)
    {
        Heal(healAmount);
    }

    // A dead player is not healed; the heal stops at maxHealth.
    public void Heal(int healAmount)
    {
        var avatar = Avatar;
        if (healAmount <= 0 || (avatar != null && avatar.deadSet)) return;
        health = Mathf.Min(maxHealth, health + healAmount);
    }
}
