/*
 * Checks the damage side of a wing flight. An enemy struck by the tumbling player's own hurt
 * collider takes a bonus that grows with speed, for that hit only. A landing in flight takes no
 * impact damage and clears the falling flag. Each test builds its scene, sets velocity or impact
 * fields directly, calls the hook once and reads health or flags.
 */
using UnityEngine;

public class DamageTests : PluginTest
{
    /// <summary>
    /// Returns the damage beyond the collider's own enemyDamage, taking 100 as a new enemy's
    /// health. At speed 13 the first test sees health 77 with enemyDamage back at 10, so 100 − 77 −
    /// 10 = 13, and a result of 0 means no bonus.
    /// </summary>
    private static int BonusAt(HurtCollider collider, Rigidbody rb, float speed)
    {
        rb.velocity = new Vector3(0f, 0f, speed);
        Enemy enemy = new GameObject("Enemy").AddComponent<Enemy>();
        collider.EnemyHurt(enemy);
        return 100 - enemy.health - collider.enemyDamage;
    }

    [Fact]
    public void A_flying_tumble_hurts_an_enemy_with_a_speed_bonus_for_that_hit_alone()
    {
        Scene scene = Tumbling(1f);
        scene.Tumble.rb.velocity = new Vector3(0f, 0f, 13f);
        Enemy enemy = new GameObject("Enemy").AddComponent<Enemy>();

        scene.HurtCollider.EnemyHurt(enemy);

        Assert.Equal(100 - 10 - 13, enemy.health);
        // enemyDamage is back at its base after the hit, so the bonus never stays on the collider.
        Assert.Equal(10, scene.HurtCollider.enemyDamage);
    }

    [Fact]
    public void The_bonus_follows_its_speed_curve()
    {
        Scene scene = Tumbling(1f);

        // Below some speed the bonus is zero, and above it the bonus grows faster than the speed:
        // 14 gives 16 and 25 gives 48.
        Assert.Equal(0, BonusAt(scene.HurtCollider, scene.Tumble.rb, 7.9f));
        Assert.Equal(16, BonusAt(scene.HurtCollider, scene.Tumble.rb, 14f));
        Assert.Equal(48, BonusAt(scene.HurtCollider, scene.Tumble.rb, 25f));
    }

    [Fact]
    public void Another_collider_or_a_tumble_not_flying_deals_no_bonus()
    {
        Scene flying = Tumbling(1f);
        GameObject other = new("Other Hurt Collider");
        other.transform.parent = flying.Tumble.transform;
        // This collider is a child of the flying tumble but not the tumble's own hurt collider, so
        // it must get no bonus.
        HurtCollider otherCollider = other.AddComponent<HurtCollider>();
        otherCollider.enemyDamage = 10;
        Scene notFlying = Tumbling(0f);

        Assert.Equal(0, BonusAt(otherCollider, flying.Tumble.rb, 13f));
        Assert.Equal(0, BonusAt(notFlying.HurtCollider, notFlying.Tumble.rb, 13f));
    }

    [Fact]
    public void A_landing_in_flight_takes_no_impact_hurt_and_resets_the_local_players_falling()
    {
        Scene scene = Tumbling(1f);
        // Start makes this controller PlayerController.instance, as PluginTests asserts, before
        // the falling flag that the landing should clear is set.
        scene.Controller.Start();
        scene.Controller.CollisionController.falling = true;
        scene.Tumble.impactHurtDamage = 25;
        scene.Tumble.impactHurtTimer = 1f;

        scene.Tumble.BreakImpact();

        Assert.Equal(100, scene.Avatar.health);
        Assert.Equal((0, 0f), (scene.Tumble.impactHurtDamage, scene.Tumble.impactHurtTimer));
        Assert.False(scene.Controller.CollisionController.falling);
    }

    [Fact]
    public void A_landing_without_flight_hurts_and_a_remote_flight_leaves_the_local_falling()
    {
        Scene notFlying = Tumbling(0f);
        notFlying.Tumble.impactHurtDamage = 25;
        Scene remote = Tumbling(1f);
        remote.Avatar.isLocal = false;
        remote.Controller.Start();
        remote.Controller.CollisionController.falling = true;

        // Without a flight the landing hurts normally, 100 − 25 = 75.
        notFlying.Tumble.BreakImpact();
        remote.Tumble.BreakImpact();

        Assert.Equal(75, notFlying.Avatar.health);
        Assert.True(remote.Controller.CollisionController.falling);
    }
}
