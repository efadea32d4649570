using System;

/// <summary>
/// One level of a premium fight ability (mega bomb, thermal beam): gem cost, recharge time in
/// seconds, blast radius and damage.
/// </summary>
[Serializable]
public class PremiumAbility
{
    public int cost;
    public float speed;
    public float radius;
    public float damage;
}
