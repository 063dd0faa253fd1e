// Plays the host's part: BepInEx loads the plug-in, then one short scene of the game runs through
// the patched methods, and the plug-in's log goes to the console.
using System;
using UnityEngine;

// Runs one tumble from start to finish through the patched game methods and prints speed, bar
// state, health and flags after each stage. The stages are a level-1 wing flight steered ahead, a
// dropped movement stop, an enemy hit with a speed bonus, a landing, the flight running out and
// recharging, and a second tumble ended by a stop with Jump held. Each stage reads the state the
// previous one left, so their order matters. Start is called by hand first because the stub engine
// runs only Awake.
Scene.LoadPlugin();
Scene scene = new(upgradeTumbleWings: 1f);
// Launch level 3 for this player's steamID in StatsManager raises the flight's speed cap, which
// FlightTests expects to be 13 with this entry.
StatsManager.instance.playerUpgradeLaunch[scene.Avatar.steamID] = 3;
string Bar() =>
    $"-- Bar shown: {scene.WingsUI.shown}. Scale x: {scene.WingsUI.imageBar.rectTransform.localScale.x:F2}. Colour: {scene.WingsUI.imageBar.color}";

Console.WriteLine("-- PlayerController.Start");
scene.Controller.Start();

Console.WriteLine("-- The player tumbles by input and steers ahead");
// The first argument starts the tumble and the second marks it as player input. The flight itself
// begins on the next Step.
scene.Tumble.TumbleRequest(true, true);
scene.Avatar.InputDirectionRaw = Vector3.forward;
for (int step = 0; step < 30; step++)
    scene.Step();
Console.WriteLine($"-- Speed: {scene.Tumble.rb.velocity.magnitude:F1}");
Console.WriteLine(Bar());

Console.WriteLine("-- A stop request by movement during the flight");
// During a flight a stop by movement is dropped, so the next line prints True.
scene.Tumble.TumbleRequest(false, true);
Console.WriteLine($"-- Still tumbling: {scene.Tumble.isTumbling}");

Console.WriteLine("-- Its hurt collider hits an enemy");
Enemy enemy = new GameObject("Enemy").AddComponent<Enemy>();
// The speed bonus is added to this hit only, so enemyDamage prints its base value again.
scene.HurtCollider.EnemyHurt(enemy);
Console.WriteLine($"-- Enemy health: {enemy.health}. Collider damage after the hit: {scene.HurtCollider.enemyDamage}");

Console.WriteLine("-- It lands with an impact");
scene.Tumble.transform.position = Vector3.zero;
scene.Tumble.impactHurtDamage = 25;
scene.Controller.CollisionController.falling = true;
scene.Tumble.BreakImpact();
Console.WriteLine($"-- Player health: {scene.Avatar.health}. Falling: {scene.Controller.CollisionController.falling}");

Console.WriteLine("-- It flies on until the timer runs out and the cooldown recharges");
// A level-1 flight lasts 250 steps of 0.02 s. Together with the earlier 30, these steps run it out
// and start the cooldown.
for (int step = 0; step < 250; step++)
    scene.Step();
Console.WriteLine(Bar());
// The bar's colour now tells a locked cooldown (red) from a recharging one (orange).
for (int step = 0; step < 40; step++)
    scene.Step();
Console.WriteLine(Bar());

Console.WriteLine("-- The tumble ends by a stop request by movement");
// The flight is over, so a stop by movement now goes through.
scene.Tumble.TumbleRequest(false, true);
scene.Step();

Console.WriteLine("-- A second tumble by input, ended by a stop request with Jump pressed");
scene.Tumble.TumbleRequest(true, true);
scene.Step();
Console.WriteLine(Bar());
// keysDown is static, so it is cleared right after the request to keep Jump from staying held for
// the steps that follow.
SemiFunc.keysDown.Add(InputKey.Jump);
scene.Tumble.TumbleRequest(false, true);
SemiFunc.keysDown.Clear();
Console.WriteLine($"-- Still tumbling: {scene.Tumble.isTumbling}");
for (int step = 0; step < 600; step++)
    scene.Step();
