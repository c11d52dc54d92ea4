// Stand-in for RoR2's entity states: the state machine and the boss skills, splits and infestation that MelraBex meets.
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        protected GameObject gameObject => outer.gameObject;
        protected CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        public virtual void OnEnter() { }
        public virtual void FixedUpdate() { }
        public virtual void OnExit() { }

        /// <summary>Summons a master of the body's team beside the body, owned by the body's master.</summary>
        protected void Summon(string masterName, float offset)
        {
            new MasterSummon
            {
                masterPrefab = MasterCatalog.FindMasterPrefab(masterName), position = characterBody.corePosition + new Vector3(offset, 0f, 3f),
                rotation = Quaternion.identity, summonerBodyObject = gameObject, ignoreTeamMemberLimit = true
            }.Perform();
        }
    }

    public class BaseState : EntityState { }

    public class EntityStateMachine : MonoBehaviour
    {
        public EntityState state { get; private set; }

        /// <summary>
        /// Here the swap happens at once: the old state's OnExit and the new state's OnEnter both
        /// run inside this call. A state that calls it from its own OnEnter, as Offspring does, is
        /// therefore left before that OnEnter returns. RoR2 only stores the next state and switches
        /// on the machine's next update.
        /// </summary>
        public void SetNextState(EntityState newState)
        {
            state?.OnExit();
            newState.outer = this;
            state = newState;
            newState.OnEnter();
        }

        private void FixedUpdate() => state?.FixedUpdate();
    }
}

namespace EntityStates.BeetleQueenMonster
{
    public class SummonEggs : BaseState
    {
        public static int summonCount = 2;
        private int summoned;

        /// <summary>
        /// All eggs are summoned at once on entry in this stub, while the game's state spreads its
        /// summons over the state's duration.
        /// </summary>
        public override void OnEnter() { for (int i = 0; i < summonCount; i++) SummonEgg(); }
        private void SummonEgg() => Summon("BeetleGuardMaster", 3f * summoned++);
    }
}

namespace EntityStates.RoboBallBoss.Weapon
{
    public class DeployMinions : BaseState
    {
        public static int maxSummonCount = 2;
        private int summoned;

        public override void OnEnter() { for (int i = 0; i < maxSummonCount; i++) SummonMinion(); }
        private void SummonMinion() => Summon("RoboBallMiniMaster", 3f * summoned++);
    }
}

namespace EntityStates.GrandParentBoss
{
    /// <summary>Spawns two parents, then channels the sun.</summary>
    public class Offspring : BaseState
    {
        public override void OnEnter()
        {
            SpawnPods();
            outer.SetNextState(new ChannelSun());
        }

        private void SpawnPods()
        {
            Summon("ParentMaster", 0f);
            Summon("ParentMaster", 3f);
        }
    }

    public class ChannelSun : BaseState
    {
        public override void OnEnter()
        {
            var sun = Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/GrandParentSun"), characterBody.corePosition + Vector3.up * 20f, Quaternion.identity);
            sun.GetComponent<GenericOwnership>().ownerObject = gameObject;
            NetworkServer.Spawn(sun);
        }
    }
}

namespace EntityStates.ClayBoss
{
    /// <summary>Tethers every living body of the tethered teams within reach, itself excepted.</summary>
    public class Recover : BaseState
    {
        public static float maxTetherDistance = 40f;
        public readonly List<CharacterBody> tetheredBodies = new();

        public override void OnEnter() => FireTethers();

        private void FireTethers()
        {
            TeamMask mask = TeamMask.allButNeutral;
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (body != characterBody && body.healthComponent.alive && mask.HasTeam(body.teamComponent.teamIndex)
                    && (body.corePosition - characterBody.corePosition).magnitude <= maxTetherDistance)
                    tetheredBodies.Add(body);
        }
    }
}

namespace EntityStates.Gup
{
    /// <summary>On death the body splits into smaller ones of its team.</summary>
    public class BaseSplitDeath : BaseState
    {
        public int spawnCount;
        public string splitMasterName;

        public override void OnEnter()
        {
            for (int i = 0; i < spawnCount; i++)
                new MasterSummon
                {
                    masterPrefab = MasterCatalog.FindMasterPrefab(splitMasterName), position = characterBody.corePosition + new Vector3(2f * i, 0f, 0f),
                    rotation = Quaternion.identity, teamIndexOverride = characterBody.teamComponent.teamIndex
                }.Perform();
        }
    }

    public class GupDeath : BaseSplitDeath { public GupDeath() { spawnCount = 2; splitMasterName = "GeepMaster"; } }
    public class GeepDeath : BaseSplitDeath { public GeepDeath() { spawnCount = 2; splitMasterName = "GipMaster"; } }
}

namespace EntityStates.VoidInfestor
{
    /// <summary>Takes over the target's master for the void team unless the target is mechanical.</summary>
    public class Infest : BaseState
    {
        public CharacterBody target;
        public bool infested, failed;

        public override void FixedUpdate()
        {
            if (!NetworkServer.active || !target || infested || failed) return;
            CharacterBody.BodyFlags flags = target.bodyFlags;
            if ((flags & CharacterBody.BodyFlags.Mechanical) == 0 && target.master && target.healthComponent.alive)
            {
                target.master.teamIndex = TeamIndex.Void;
                infested = true;
                Object.Destroy(characterBody.master.gameObject);
            }
            else failed = true;
        }
    }
}
