// Stand-in for the game's own classes (the assembly that a Unity game compiles to), which this
// machine lacks: only the members that the plug-in reads, patches or calls, with plain bodies. The
// fields that the plug-in reads by name through Traverse keep the game's names and types. Methods
// that the plug-in patches are never inlined, so that each call goes through the patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerCollisionController CollisionController;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => instance = this;
}

public class PlayerCollisionController : MonoBehaviour
{
    public bool falling;

    public void ResetFalling() => falling = false;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isTumbling;
    public bool isLocal;
    public bool isDisabled;
    public bool deadSet;
    public bool isCrouching;
    public string steamID;
    public int health = 100;
    public Vector3 InputDirectionRaw;
    public PlayerLocalCamera localCamera;
    public ItemUpgradePlayerTumbleWingsLogic upgradeTumbleWingsLogic;
    public float upgradeTumbleWings;
    public bool upgradeTumbleWingsVisualsPink;
    public object activeZeroGravityAffect;
    public bool tumbleWingsOverride;
    public float tumbleWingsOverrideTimer;

    public void OverrideTumbleWings(bool _value, float _time)
    {
        tumbleWingsOverride = _value;
        tumbleWingsOverrideTimer = _time;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public HurtCollider hurtCollider;
    public Rigidbody rb;
    public bool isTumbling;
    public bool tumbleOverride;
    public float tumbleForceTimer;
    public float tumbleStunTimer;
    public float tumbleOverrideTimer;
    public float impactHurtTimer;
    public int tumbleLaunch;
    public int impactHurtDamage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleRequest(bool _isTumbling, bool _playerInput) => TumbleSet(_isTumbling, _playerInput);

    // A start by player input launches the player forward, harder with each launch upgrade.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleSet(bool _isTumbling, bool _playerInput)
    {
        bool starting = _isTumbling && !isTumbling;
        isTumbling = playerAvatar.isTumbling = _isTumbling;

        if (starting && _playerInput)
        {
            tumbleForceTimer = 0.1f;
            rb.AddForce(transform.forward * (10f + (2f * tumbleLaunch)), ForceMode.Impulse);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate() => tumbleForceTimer = Mathf.Max(0f, tumbleForceTimer - Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakImpact() => playerAvatar.health -= impactHurtDamage;
}

public class Enemy : MonoBehaviour
{
    public int health = 100;
}

public class HurtCollider : MonoBehaviour
{
    public int enemyDamage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnemyHurt(Enemy _enemy) => _enemy.health -= enemyDamage;
}

public class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PlayerTumble playerTumble;
    public PhysGrabObject physGrabObject;
    public bool lateStartDone;
    public bool fetchComplete;
    public int fixedUpdateRuns;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate() => fixedUpdateRuns++;
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public List<PlayerAvatar> playerGrabbing = new();
    public float zeroGravityOverrideTimer;
    public float dragOverride;
    public float dragOverrideTimer;
    public float angularDragOverride;
    public float angularDragOverrideTimer;

    public void OverrideZeroGravity(float _time) => zeroGravityOverrideTimer = _time;

    public void OverrideDrag(float _value, float _time)
    {
        dragOverride = _value;
        dragOverrideTimer = _time;
    }

    public void OverrideAngularDrag(float _value, float _time)
    {
        angularDragOverride = _value;
        angularDragOverrideTimer = _time;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, int> playerUpgradeLaunch = new();
}

public enum InputKey
{
    Jump,
    Tumble,
}

public class TumbleWingsUI : MonoBehaviour
{
    public Image imageBar;
    public bool shown;

    public void Show() => shown = true;

    // The bar stays hidden unless it is shown again in this frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => shown = false;
}

public static class SemiFunc
{
    // Set to false to play a client in multiplayer.
    public static bool masterClientOrSingleplayer = true;

    // The keys that the player holds down.
    public static readonly HashSet<InputKey> keysDown = new();

    public static bool InputDown(InputKey _key) => keysDown.Contains(_key);

    public static bool IsMasterClientOrSingleplayer() => masterClientOrSingleplayer;

    public static bool OnGroundCheck(Vector3 _position, float _distance, PhysGrabObject _physGrabObject) =>
        _position.y <= _distance;

    // A torque about the axis that turns the transform's facing toward the rotation's.
    public static Vector3 PhysFollowRotation(Transform _transform, Quaternion _rotation, Rigidbody _rb, float _speed) =>
        Vector3.Cross(_transform.forward, _rotation.forward) * _speed;
}
