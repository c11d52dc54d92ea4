// Stand-in for RoR2's body attachments, auras, Egocentrism, the Grandparent's sun, orbs and projectiles.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>A networked object that follows a body, such as an item's aura.</summary>
    public class NetworkedBodyAttachment : NetworkBehaviour
    {
        public GameObject attachedBodyObject;
        public CharacterBody attachedBody;

        public void AttachToGameObjectAndSpawn(GameObject newAttachedBodyObject)
        {
            attachedBodyObject = newAttachedBodyObject;
            transform.SetParent(newAttachedBodyObject.transform, true);
            NetworkServer.Spawn(gameObject);
            OnAttachedBodyObjectAssigned();
        }

        public void OnAttachedBodyObjectAssigned() => attachedBody = attachedBodyObject ? attachedBodyObject.GetComponent<CharacterBody>() : null;
    }

    /// <summary>A burning aura around its owner; it ends with its owner.</summary>
    public class FireAuraController : NetworkBehaviour
    {
        public GameObject owner;
        public void FixedUpdate() { if (!owner) Destroy(gameObject); }
    }

    /// <summary>Egocentrism: every few seconds one of the body's other items turns into another Egocentrism.</summary>
    public class LunarSunBehavior : CharacterBody.ItemBehavior
    {
        private static float secondsPerTransform = 60f;
        private float transformTimer;

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !Run.instance || Run.instance.isRunStopwatchPaused) return;
            transformTimer += Time.fixedDeltaTime;
            if (transformTimer < secondsPerTransform) return;
            transformTimer -= secondsPerTransform;
            TransformItem();
        }

        private void TransformItem()
        {
            var inventory = body.inventory;
            var candidates = inventory.itemAcquisitionOrder.Where(index => index != DLC1Content.Items.LunarSun.itemIndex
                && ItemCatalog.GetItemDef(index) is ItemDef def && def.tier != ItemTier.NoTier && def.canRemove && inventory.GetItemCountPermanent(index) > 0).ToArray();
            if (candidates.Length == 0) return;
            inventory.RemoveItemPermanent(candidates[Random.Range(0, candidates.Length)], 1);
            inventory.GiveItemPermanent(DLC1Content.Items.LunarSun.itemIndex, 1);
        }
    }

    public class GenericOwnership : NetworkBehaviour
    {
        public GameObject ownerObject;
    }

    /// <summary>The Grandparent's sun: every second it burns the bodies around it, its owner excepted.</summary>
    public class GrandParentSunController : NetworkBehaviour
    {
        public float burnInterval = 1f, range = 60f, lifetime = 10f;
        private float age, timer;
        public List<HurtBox> lastTargets = new();

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if ((age += Time.fixedDeltaTime) > lifetime) { Destroy(gameObject); return; }
            if ((timer -= Time.fixedDeltaTime) > 0f) return;
            timer = burnInterval;
            var targets = new List<HurtBox>();
            SearchForTargets(targets);
            lastTargets = targets;
            var owner = GetComponent<GenericOwnership>().ownerObject;
            foreach (var target in targets)
                if (target && target.healthComponent)
                    target.healthComponent.TakeDamage(new DamageInfo { attacker = owner, inflictor = gameObject, damage = 0.05f * target.healthComponent.fullHealth });
        }

        public void SearchForTargets(List<HurtBox> dest)
        {
            var owner = GetComponent<GenericOwnership>().ownerObject;
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (body.gameObject != owner && body.healthComponent.alive && (body.corePosition - transform.position).magnitude <= range && body.mainHurtBox)
                    dest.Add(body.mainHurtBox);
        }
    }

    /// <summary>A trail left on the ground that burns what stands in it.</summary>
    public class DamageTrail : MonoBehaviour { }
}

namespace RoR2.Orbs
{
    public class Orb
    {
        public HurtBox target;
        public virtual void OnArrival() { }
    }

    public class DamageOrb : Orb
    {
        public enum DamageOrbType { Generic, ClayGooOrb }
        public DamageOrbType damageOrbType;
        public GameObject attacker;
        public float damageValue;

        /// <summary>Deals its damage to the target on arrival.</summary>
        public override void OnArrival()
        {
            if (target && target.healthComponent)
                target.healthComponent.TakeDamage(new DamageInfo { damage = damageValue, attacker = attacker });
        }
    }
}

namespace RoR2.Projectile
{
    /// <summary>A projectile: its owner is the attacker of the damage it deals.</summary>
    public class ProjectileController : NetworkBehaviour
    {
        public GameObject owner;

        public void DealDamage(HealthComponent victim, float damage) => victim.TakeDamage(new DamageInfo { damage = damage, attacker = owner, inflictor = gameObject });
    }

    /// <summary>A zone lying on the ground that damages what stands in it.</summary>
    public class ProjectileDotZone : MonoBehaviour { }

    /// <summary>A projectile that damages what it overlaps as it moves.</summary>
    public class ProjectileOverlapAttack : MonoBehaviour { }
}
