using UnityEngine;

/// <summary>
/// The host's part: loads the plug-in as BepInEx does and builds one local player of the game with
/// tumble wings, its camera, tumble, hurt collider, wings logic and wings bar.
/// </summary>
public sealed class Scene
{
    public readonly PlayerController Controller;
    public readonly PlayerAvatar Avatar;
    public readonly PlayerTumble Tumble;
    public readonly PhysGrabObject GrabObject;
    public readonly HurtCollider HurtCollider;
    public readonly ItemUpgradePlayerTumbleWingsLogic WingsLogic;
    public readonly TumbleWingsUI WingsUI;

    public Scene(float upgradeTumbleWings)
    {
        GameObject player = new("Player");
        Controller = player.AddComponent<PlayerController>();
        Controller.CollisionController = player.AddComponent<PlayerCollisionController>();
        Avatar = PlayerAvatar.instance = player.AddComponent<PlayerAvatar>();
        Avatar.isLocal = true;
        Avatar.steamID = "76561190000000001";
        Avatar.upgradeTumbleWings = upgradeTumbleWings;
        Avatar.localCamera = new GameObject("Camera").AddComponent<PlayerLocalCamera>();

        GameObject tumbleObject = new("Player Tumble");
        tumbleObject.transform.parent = player.transform;
        tumbleObject.transform.position = new Vector3(0f, 5f, 0f);
        Tumble = tumbleObject.AddComponent<PlayerTumble>();
        Tumble.playerAvatar = Avatar;
        Tumble.rb = tumbleObject.AddComponent<Rigidbody>();
        GrabObject = tumbleObject.AddComponent<PhysGrabObject>();
        GrabObject.rb = Tumble.rb;

        GameObject hurtObject = new("Tumble Hurt Collider");
        hurtObject.transform.parent = tumbleObject.transform;
        HurtCollider = Tumble.hurtCollider = hurtObject.AddComponent<HurtCollider>();
        HurtCollider.enemyDamage = 10;

        WingsLogic = player.AddComponent<ItemUpgradePlayerTumbleWingsLogic>();
        WingsLogic.playerAvatar = Avatar;
        WingsLogic.playerTumble = Tumble;
        WingsLogic.physGrabObject = GrabObject;
        WingsLogic.lateStartDone = true;
        WingsLogic.fetchComplete = true;
        Avatar.upgradeTumbleWingsLogic = WingsLogic;

        WingsUI = new GameObject("Tumble Wings UI").AddComponent<TumbleWingsUI>();
        WingsUI.imageBar = new GameObject("Bar").AddComponent<UnityEngine.UI.Image>();
        StatsManager.instance = new GameObject("Stats Manager").AddComponent<StatsManager>();
    }

    /// <summary>
    /// A GameObject given the plug-in component: its Awake binds the settings and applies the patches.
    /// </summary>
    public static Tumblewing LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Tumblewing>();

    /// <summary>
    /// One physics step and one frame of the game.
    /// </summary>
    public void Step()
    {
        Tumble.FixedUpdate();
        WingsLogic.FixedUpdate();
        WingsUI.Update();
    }
}
