// The host's part: what the mod loader and the game do around the plugin, and no more.
using System;
using System.Threading;
using EntityStates.LemurianMonster;
using LastThreeHits;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

// Drives the plugin through a host session and then a client session in one process, echoing each
// new chat line. With the server flag on, hits go through TakeDamage and raise the server events.
// With it off, damage arrives only as serialized messages whose net ids are resolved when they are
// read.
Chat.onChatChanged += () => Console.WriteLine("[Chat] " + Chat.readOnlyLog[Chat.readOnlyLog.Count - 1]);
// AddComponent runs the plugin's Awake and Start at once, before any body exists.
GameObject loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();
LocalUser user = new LocalUser();
LocalUserManager.readOnlyLocalUsersList.Add(user);

Console.WriteLine("--- Host");
NetworkServer.Listen(7777);
Run run = new GameObject("Run").AddComponent<Run>();
CharacterBody player = Spawn("Commando", "Ana");
CharacterBody lemurian = Spawn("Lemurian"), wisp = Spawn("Wisp");
GameObject fireball = new GameObject("WispFireball(Clone)");
fireball.AddComponent<ProjectileController>().owner = wisp.gameObject;
player.healthComponent.TakeDamage(new DamageInfo { attacker = wisp.gameObject, inflictor = fireball, damage = 30f });
player.InflictLavaDamage();
lemurian.GetComponent<EntityStateMachine>().SetState(new Bite());
lemurian.gameObject.SendMessage("FixedUpdate");
// The player's health traced: 100, minus 30 from the fireball, 25 from lava and 20 from the bite,
// leaves 25. The fog's 30 then takes it to -5, so the death event fires.
new GameObject("Fog").AddComponent<FogDamageController>().MyFixedUpdate();
loader.SendMessage("Update");
Object.Destroy(run.gameObject);

Console.WriteLine("--- Client");
NetworkServer.Shutdown();
run = new GameObject("Run").AddComponent<Run>();
player = Spawn("Huntress", "Ben");
CharacterBody beetle = Spawn("Beetle");
// The message is built while the beetle exists. Once the beetle is destroyed its net id no longer
// resolves, so the attacker read on receipt is null.
byte[] bite = Send(beetle.gameObject, 40f, DamageType.Generic);
Object.Destroy(beetle.gameObject);
Receive(bite);
Receive(Send(null, 70f, DamageType.FallDamage));
// Off the server TakeDamage returns at once, so the death is sent by hand.
player.gameObject.SendMessage("OnDeathStart");
Thread.Sleep(1600);
loader.SendMessage("Update");
Object.Destroy(run.gameObject);
Object.Destroy(loader);

CharacterBody Spawn(string bodyName, string userName = null)
{
    GameObject master = new GameObject(bodyName + "Master"), body = new GameObject(bodyName);
    body.AddComponent<NetworkIdentity>();
    body.AddComponent<HealthComponent>();
    body.AddComponent<EntityStateMachine>();
    // The body's Start runs inside AddComponent, so onBodyStartGlobal fires before the master and
    // the player flag below are set.
    CharacterBody result = body.AddComponent<CharacterBody>();
    result.master = master.AddComponent<CharacterMaster>();
    if (userName == null) return result;
    master.AddComponent<PlayerCharacterMasterController>().userName = userName;
    result.isPlayerControlled = true;
    user.cachedBody = result;
    user.cachedMaster = result.master;
    return result;
}

// A damage message as the host sends it to this client.
byte[] Send(GameObject attacker, float damage, DamageType type)
{
    NetworkWriter writer = new NetworkWriter();
    new DamageDealtMessage { victim = player.gameObject, attacker = attacker, damage = damage, damageType = type }.Serialize(writer);
    return writer.ToArray();
}

void Receive(byte[] bytes)
{
    DamageDealtMessage message = new DamageDealtMessage();
    message.Deserialize(new NetworkReader(bytes));
    GlobalEventManager.ClientDamageNotified(message);
}
