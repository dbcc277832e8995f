/*
 * Labels damage with a source and an effect so hits on player bodies can be described. On the
 * server, the TakeDamage prefix classifies each DamageInfo through FromInfo and stores the result
 * both per DamageInfo and as the victim's active entry; the finalizer restores the previous entry.
 * Other Harmony patches set thread-static context around the game methods that cause fog, lava and
 * overlap damage, and FromInfo reads that context. On clients, the attacker's network id is peeked
 * before DamageDealtMessage is deserialized, so a label saved earlier by Remember can be recovered
 * when the attacker object no longer resolves.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using EntityStates.QuestVolatileBattery;
using EntityStates.VoidInfestor;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace LastThreeHits {
    internal static class SourceLabels
    {
        /// <summary>
        /// Token is set only by Enter and tells server captures apart; AttackerId keeps the id read
        /// on the client.
        /// </summary>
        internal sealed class Origin
        {
            internal string Source, Effect;
            internal long Token;
            internal uint AttackerId;
        }

        /// <summary>
        /// Weak tables drop an entry once its key object is collected, so nothing here needs
        /// explicit cleanup per hit.
        /// </summary>
        static ConditionalWeakTable<DamageInfo, Origin> damageOrigins=new ConditionalWeakTable<DamageInfo, Origin>();
        static ConditionalWeakTable<DamageDealtMessage, Origin> clientOrigins=new ConditionalWeakTable<DamageDealtMessage, Origin>();
        static ConditionalWeakTable<GameObject, Origin> objectNames=new ConditionalWeakTable<GameObject, Origin>();
        /// <summary>
        /// Strong map of each victim's innermost TakeDamage capture; Leave removes or restores its
        /// entries.
        /// </summary>
        static readonly Dictionary<HealthComponent, Origin> active=new Dictionary<HealthComponent, Origin>();
        /// <summary>
        /// Network id to label, used on clients when the attacker object is gone.
        /// </summary>
        static readonly Dictionary<uint, string> names=new Dictionary<uint, string>();
        static ConditionalWeakTable<OverlapAttack, Origin> overlapNames=new ConditionalWeakTable<OverlapAttack, Origin>();
        static ConditionalWeakTable<DamageInfo, Origin> overlapHits=new ConditionalWeakTable<DamageInfo, Origin>();
        /// <summary>
        /// Label of the OverlapAttack whose Fire is running on this thread, or null.
        /// </summary>
        [ThreadStatic] internal static Origin CurrentOverlap;
        /// <summary>
        /// Starts at zero and is pre-incremented, so real tokens start at 1 and CurrentToken can
        /// use 0 for none.
        /// </summary>
        static long nextToken;
        /// <summary>
        /// A counter rather than a flag, so nested fog updates keep it positive until the outermost
        /// one exits.
        /// </summary>
        [ThreadStatic] internal static int FogDepth;
        [ThreadStatic] internal static CharacterBody LavaBody;

        /// <summary>
        /// Replaces the weak tables with new ones and empties both dictionaries; the thread-static
        /// fields and nextToken are left as they are.
        /// </summary>
        internal static void Clear()
        {
            overlapNames=new ConditionalWeakTable<OverlapAttack, Origin>();
            overlapHits=new ConditionalWeakTable<DamageInfo, Origin>();
            active.Clear();
            names.Clear();
            objectNames=new ConditionalWeakTable<GameObject, Origin>();
            damageOrigins=new ConditionalWeakTable<DamageInfo, Origin>();
            clientOrigins=new ConditionalWeakTable<DamageDealtMessage, Origin>();
        }

        internal static void Remember(CharacterBody body)
        {
            if(!body)return;
            // Capture victim text while the body is alive.
            string label=Name(body.gameObject);
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first; this pattern repeats below.
            objectNames.Remove(body.gameObject);
            objectNames.Add(body.gameObject, new Origin{Source=label});
            // Bodies without a usable network id get only the weak-table entry.
            if(!body.networkIdentity||body.networkIdentity.netId.IsEmpty())return;
            // At the cap the whole map is dropped, not just the oldest entries.
            if(names.Count>=8192)names.Clear();
            names[body.networkIdentity.netId.Value]=label;
        }

        /// <summary>
        /// Resolution order is character body (directly or via its master), purchase interaction,
        /// projectile owner, attached body, then object name.
        /// </summary>
        static string Name(GameObject source, int depth=0)
        {
            // The cast tests for a true null; a destroyed Unity object compares false but is not
            // null, and falls back to the label stored by Remember.
            if((object)source==null)return null;
            if(!source){Origin o; return objectNames.TryGetValue(source, out o)?o.Source:null;}
            var body=source.GetComponent<CharacterBody>();
            if(!body){var owner=source.GetComponent<CharacterMaster>(); if(owner)body=owner.GetBody();}
            if(body)return Plugin.CleanLabel(Util.GetBestBodyName(body.gameObject));
            var purchase=source.GetComponent<PurchaseInteraction>();
            if(purchase&&!string.IsNullOrEmpty(purchase.displayNameToken))return Plugin.CleanLabel(Language.GetString(purchase.displayNameToken));
            var projectile=source.GetComponent<ProjectileController>();
            // Follows the projectile owner chain at most four levels deep and skips an owner that
            // is the projectile itself.
            if(depth<4&&projectile&&(object)projectile.owner!=null&&(object)projectile.owner!=source)return Name(projectile.owner,depth+1);
            var attached=source.GetComponent<NetworkedBodyAttachment>();
            if(attached&&attached.attachedBody)return Name(attached.attachedBody.gameObject);
            return Plugin.CleanLabel(Plugin.SplitName(source.name.Replace("(Clone)","")));
        }

        /// <summary>
        /// True when any state machine on the inflictor is in a QuestVolatileBatteryBaseState, or
        /// when its name has the attachment prefix.
        /// </summary>
        static bool IsFuelArray(GameObject inflictor)
        {
            if(!inflictor)return false;
            var machines=inflictor.GetComponents<EntityStateMachine>();
            foreach(var machine in machines)
                {if(machine.state is QuestVolatileBatteryBaseState)return true;}
            return inflictor.name.StartsWith("QuestVolatileBatteryAttachment",StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins, so a fall-damage flag beats every
        /// later rule. Lava is chosen only when attacker and inflictor are both missing and the
        /// victim is the body the lava patch set; environment damage reads "Fog damage" only while
        /// FogDepth is above zero.
        /// </summary>
        static Origin FromInfo(DamageInfo info, CharacterBody victim)
        {
            var origin=new Origin{Source=Name(info.attacker), Effect="Hit (attack unknown)"};
            var type=info.damageType.damageType;
            if((type&DamageType.FallDamage)!=0){origin.Source="Environment"; origin.Effect="Fall damage";}
            else if((type&DamageType.OutOfBounds)!=0||(info.damageType.damageTypeExtended&DamageTypeExtended.OutOfBounds)!=0){origin.Source="Environment"; origin.Effect="Out of bounds";}
            else if(!info.attacker&&!info.inflictor&&victim&&victim==LavaBody){origin.Source="Environment"; origin.Effect="Lava";}
            else if(!info.attacker&&!info.inflictor&&(info.damageType.damageTypeExtended&DamageTypeExtended.DamageFromEnvironment)!=0&&info.damageType.damageSource==DamageSource.Environment){origin.Source="Environment"; origin.Effect=FogDepth>0?"Fog damage":"Damage field";}
            else if(IsFuelArray(info.inflictor))
                {origin.Source=Language.GetString(RoR2Content.Equipment.QuestVolatileBattery.nameToken);
                origin.Effect=victim&&info.attacker==victim.gameObject?"Explosion (self-damage)":"Explosion";}
            else
            {
                // Self-damage still goes through the effect rules below; only the source changes.
                if(victim&&info.attacker==victim.gameObject)origin.Source="Self";
                var purchase=info.attacker?info.attacker.GetComponent<PurchaseInteraction>():null;
                Origin overlap;
                // A percent-health purchase that deals non-lethal damage is reported as a cost,
                // not an attack.
                if(purchase&&purchase.costType==CostTypeIndex.PercentHealth&&(type&DamageType.NonLethal)!=0)origin.Effect="Health cost";
                else if((type&DamageType.VoidDeath)!=0)origin.Effect="Void death";
                else if(info.dotIndex!=DotController.DotIndex.None)origin.Effect=Plugin.SplitName(info.dotIndex.ToString());
                else if((type&DamageType.DoT)!=0)origin.Effect="Damage over time (type unknown)";
                else if(overlapHits.TryGetValue(info, out overlap))origin.Effect=overlap.Effect;
                else
                {
                    // Matches when any state machine on the attacker is in the Infest state.
                    if(info.attacker&&info.attacker.GetComponent<EntityStateMachine>()!=null&&Array.Exists(info.attacker.GetComponents<EntityStateMachine>(), machine=>machine.state is Infest))origin.Effect="Leap / infestation";
                    else if(info.inflictor&&info.inflictor!=info.attacker)origin.Effect=Plugin.SplitName(info.inflictor.name.Replace("(Clone)",""));
                }
                // When no name came from the attacker, the inflictor is named instead.
                if(string.IsNullOrWhiteSpace(origin.Source)&&info.inflictor)origin.Source=Name(info.inflictor);
            }
            return origin;
        }

        internal static void RememberOverlap(OverlapAttack attack, string effect)
        {
            if(attack==null)return;
            overlapNames.Remove(attack);
            overlapNames.Add(attack, new Origin{Effect=effect});
        }
        /// <summary>
        /// Returns the outer scope's label so the Fire finalizer can put it back when nested Fire
        /// calls unwind.
        /// </summary>
        internal static Origin EnterOverlap(OverlapAttack attack)
        {
            var previous=CurrentOverlap; Origin origin;
            CurrentOverlap=overlapNames.TryGetValue(attack, out origin)?origin:null; return previous;
        }
        /// <summary>
        /// Returns its argument unchanged, so a call to it can sit just before TakeDamage in IL
        /// with the DamageInfo still on the stack.
        /// </summary>
        internal static DamageInfo TagOverlapHit(DamageInfo info)
        {
            if(info!=null&&CurrentOverlap!=null){overlapHits.Remove(info);overlapHits.Add(info, CurrentOverlap);}
            return info;
        }

        /// <summary>
        /// Gives three cases: never supplied, destroyed since, or the object's label.
        /// </summary>
        internal static string ObjectState(GameObject value)
        {
            if((object)value==null)return "not supplied";
            return value?Plugin.CleanLabel(value.name):"destroyed";
        }

        internal static string Details(DamageInfo info)
        {
            return "attacker="+ObjectState(info.attacker)+"; inflictor="+ObjectState(info.inflictor)+"; flags="+info.damageType+"; dot="+info.dotIndex;
        }

        /// <summary>
        /// A stored capture is used unless its source is blank or "Unknown source", in which case a
        /// fresh classification replaces it only if that one names a real source.
        /// </summary>
        internal static Origin ForDamage(DamageInfo info, CharacterBody victim)
        {
            Origin existing;
            if(damageOrigins.TryGetValue(info, out existing))
                {if(string.IsNullOrWhiteSpace(existing.Source)||existing.Source=="Unknown source"){var derived=FromInfo(info,victim);if(!string.IsNullOrWhiteSpace(derived.Source)&&derived.Source!="Unknown source")return derived;}return existing;}
            var result=FromInfo(info, victim);
            // With no stored capture and no source, the victim's active entry fills the source,
            // and its effect replaces only the default text.
            if(victim&&victim.healthComponent&&active.TryGetValue(victim.healthComponent, out var actor)&&string.IsNullOrWhiteSpace(result.Source))
                {result.Source=actor.Source;if(result.Effect=="Hit (attack unknown)")result.Effect=actor.Effect;}
            return result;
        }

        /// <summary>
        /// Always returns the previous entry so Leave can restore it. Only player bodies are
        /// captured. Example: an outer hit stores A with token 1 and a nested hit stores B with
        /// token 2 and gets A back; the inner Leave restores A and the outer Leave, given null,
        /// removes the entry.
        /// </summary>
        internal static Origin Enter(HealthComponent victim, DamageInfo info)
        {
            active.TryGetValue(victim, out var previous); if(info==null||!Plugin.IsPlayerBody(victim.body))return previous;
            var result=FromInfo(info, victim.body); result.Token=++nextToken;
            damageOrigins.Remove(info); damageOrigins.Add(info, result); active[victim]=result;
            return previous;
        }

        internal static void Leave(HealthComponent victim, Origin previous)
        {
            if(previous==null)active.Remove(victim);else active[victim]=previous;
        }

        /// <summary>
        /// Returns 0 for a missing victim or no active capture.
        /// </summary>
        internal static long CurrentToken(HealthComponent victim)
        {
            return victim&&active.TryGetValue(victim, out var origin)?origin.Token:0;
        }

        /// <summary>
        /// A stored entry from RestoreClientName is reused and changed in place, and its effect is
        /// reset each call. Clients cannot tell fog from other fields, so environment damage is
        /// always "Damage field".
        /// </summary>
        internal static Origin ForClient(DamageDealtMessage message)
        {
            Origin origin;
            if(!clientOrigins.TryGetValue(message, out origin))origin=new Origin{Source=Name(message.attacker)};
            origin.Effect="Hit (attack unknown)";
            if(message.attacker&&message.attacker==message.victim)origin.Source="Self";
            var type=message.damageType.damageType;
            if((type&DamageType.FallDamage)!=0){origin.Source="Environment";origin.Effect="Fall damage";}
            else if((type&DamageType.OutOfBounds)!=0||(message.damageType.damageTypeExtended&DamageTypeExtended.OutOfBounds)!=0){origin.Source="Environment";origin.Effect="Out of bounds";}
            else if(!message.attacker&&(message.damageType.damageTypeExtended&DamageTypeExtended.DamageFromEnvironment)!=0&&message.damageType.damageSource==DamageSource.Environment){origin.Source="Environment";origin.Effect="Damage field";}
            else if((type&DamageType.VoidDeath)!=0)origin.Effect="Void death";
            else if((type&DamageType.DoT)!=0)origin.Effect="Damage over time (type unknown)";
            return origin;
        }

        internal static void RestoreClientName(DamageDealtMessage message, uint attackerId)
        {
            // Nothing is stored when the attacker resolved during deserialization; the stored
            // label is null for an unknown id.
            if(message.attacker)return;
            names.TryGetValue(attackerId, out var label);
            clientOrigins.Remove(message);
            clientOrigins.Add(message, new Origin{Source=label, AttackerId=attackerId});
        }
    }

    [HarmonyPatch(typeof(HealthComponent), "TakeDamage")] internal static class DamageCapturePatch
    {
        static void Prefix(HealthComponent __instance, DamageInfo damageInfo, out SourceLabels.Origin __state)
        {
            // State stays null off the server, so the finalizer's Leave never runs with a client
            // value.
            __state=null; if(!NetworkServer.active)return;
            // Failures are logged and swallowed so a labeling error does not stop TakeDamage.
            try{__state=SourceLabels.Enter(__instance,damageInfo);}
            catch(Exception exception){Plugin.Instance.LogFailure("Could not capture damage source",exception);}
        }

        /// <summary>
        /// Finalizers run even when TakeDamage throws, so the active entry is always restored;
        /// returning the exception rethrows it unchanged.
        /// </summary>
        static Exception Finalizer(HealthComponent __instance,SourceLabels.Origin __state,Exception __exception)
        {
            if(NetworkServer.active)SourceLabels.Leave(__instance,__state); return __exception;
        }
    }

    [HarmonyPatch(typeof(FogDamageController), "MyFixedUpdate")] internal static class FogSourcePatch
    {
        static void Prefix() {SourceLabels.FogDepth++;}
        static Exception Finalizer(Exception __exception) {SourceLabels.FogDepth--; return __exception;}
    }

    [HarmonyPatch(typeof(CharacterBody), "InflictLavaDamage")] internal static class LavaSourcePatch
    {
        /// <summary>
        /// Saves the previous body so nested lava calls restore it on exit.
        /// </summary>
        static void Prefix(CharacterBody __instance, out CharacterBody __state) {__state=SourceLabels.LavaBody;SourceLabels.LavaBody=__instance;}
        static Exception Finalizer(CharacterBody __state, Exception __exception) {SourceLabels.LavaBody=__state;return __exception;}
    }

    [HarmonyPatch(typeof(EntityStates.LemurianMonster.Bite), "OnEnter")] internal static class LemurianBiteNamePatch
    {
        /// <summary>
        /// Postfix runs after OnEnter has built the attack, so the label attaches to the instance
        /// that will fire.
        /// </summary>
        static void Postfix(OverlapAttack ___attack){if(NetworkServer.active)SourceLabels.RememberOverlap(___attack, "Bite");}
    }

    [HarmonyPatch(typeof(OverlapAttack), "Fire")] internal static class OverlapNameScopePatch
    {
        static void Prefix(OverlapAttack __instance, out SourceLabels.Origin __state) {__state=SourceLabels.EnterOverlap(__instance);}
        static Exception Finalizer(SourceLabels.Origin __state, Exception __exception) {SourceLabels.CurrentOverlap=__state;return __exception;}
    }

    /// <summary>
    /// Inserts a TagOverlapHit call before each TakeDamage call in PerformDamageServer.
    /// </summary>
    [HarmonyPatch(typeof(OverlapAttack), "PerformDamageServer")] internal static class OverlapHitNamePatch
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var takeDamage=AccessTools.Method(typeof(HealthComponent), "TakeDamage");
            var tag=AccessTools.Method(typeof(SourceLabels), nameof(SourceLabels.TagOverlapHit));
            foreach(var instruction in instructions)
            {
                if(instruction.Calls(takeDamage))
                {
                    // Labels move to the inserted call so branches that targeted TakeDamage also
                    // run the tag.
                    var call=new CodeInstruction(OpCodes.Call, tag); call.labels.AddRange(instruction.labels);
                    instruction.labels.Clear(); yield return call;
                }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(DamageDealtMessage), "Deserialize")] internal static class ClientNamePatch
    {
        /// <summary>
        /// Skips a network id and a float, then reads the next network id as the attacker id; 0
        /// means none.
        /// </summary>
        static void Prefix(NetworkReader reader, out uint __state)
        {
            __state=0;
            if(Plugin.Instance==null||!Plugin.Instance.ClientFallback)return;
            var before=reader.Position;
            try{reader.ReadNetworkId();reader.ReadSingle();__state=reader.ReadNetworkId().Value;}
            catch(Exception){__state=0;}
            finally{reader.SeekZero();for(uint i=0;i<before;i++)reader.ReadByte();}
        }

        static void Postfix(DamageDealtMessage __instance, uint __state)
        {
            if(__state!=0)SourceLabels.RestoreClientName(__instance, __state);
        }
    }
}
