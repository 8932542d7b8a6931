// Stand-in for the game: items and inventories, masters and summons, the run's clock, monster AI and projectiles.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum ItemTag { }
    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTag[] tags = new ItemTag[0];
        public bool ContainsTag(ItemTag tag) => Array.IndexOf(tags, tag) >= 0;
    }
    public static class ItemCatalog
    {
        /// <summary>
        /// The catalog here is a fixed list of four items made once in code, unlike the game, whose
        /// item catalog is filled from the loaded content packs.
        /// </summary>
        static readonly ItemDef[] defs = new[] { "Bear", "ChainLightning", "Syringe", "Hoof" }.Select((n, i) =>
        {
            var d = ScriptableObject.CreateInstance<ItemDef>();
            d.name = n; d.itemIndex = (ItemIndex)i;
            return d;
        }).ToArray();
        internal static int itemCount => defs.Length;
        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < defs.Length ? defs[(int)itemIndex] : null;
        public static ItemIndex FindItemIndex(string name) => defs.FirstOrDefault(d => d.name == name)?.itemIndex ?? ItemIndex.None;
    }

    public class Inventory : NetworkBehaviour
    {
        readonly int[] counts = new int[ItemCatalog.itemCount];
        public event Action onInventoryChanged;
        public int GetItemCount(ItemIndex itemIndex) => ItemCatalog.GetItemDef(itemIndex) ? counts[(int)itemIndex] : 0;
        /// <summary>
        /// This stub changes counts on any peer, while the game's GiveItem works only on the server
        /// and warns when called elsewhere.
        /// </summary>
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (!ItemCatalog.GetItemDef(itemIndex)) return;
            counts[(int)itemIndex] = Math.Max(0, counts[(int)itemIndex] + count);
            onInventoryChanged?.Invoke();
        }
        public void CopyItemsFrom(Inventory other, Func<ItemIndex, bool> filter)
        {
            for (int i = 0; i < counts.Length; i++) if (filter((ItemIndex)i)) counts[i] = other.counts[i];
            onInventoryChanged?.Invoke();
        }
    }

    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public bool destroyOnBodyDeath = true, preventGameOver = true;
        public Loadout loadout { get; } = new Loadout();
        CharacterBody body;
        public Inventory inventory => GetComponent<Inventory>();
        /// <summary>The team of the master's TeamComponent (added when set on a master without one).</summary>
        public TeamIndex teamIndex
        {
            get { var t = GetComponent<TeamComponent>(); return t ? t.teamIndex : TeamIndex.None; }
            set => (GetComponent<TeamComponent>() ?? gameObject.AddComponent<TeamComponent>()).teamIndex = value;
        }
        public CharacterBody GetBody() => body ? body : null;
        public void DestroyBody()
        {
            if (body) Destroy(body.gameObject);
            body = null;
        }
        /// <summary>Makes the body under an inactive parent, links it to this master and its team, then lets it wake.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var go = Instantiate(bodyPrefab, position, rotation, LegacyResourcesAPI.Holder);
            body = go.GetComponent<CharacterBody>();
            body.m_master = this;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            go.transform.SetParent(null, true);
            return body;
        }
    }

    public class MasterSummon
    {
        public GameObject masterPrefab, summonerBodyObject;
        public Vector3 position;
        public Quaternion rotation;
        public bool ignoreTeamMemberLimit, useAmbientLevel;
        public TeamIndex? teamIndexOverride;
        public Inventory inventoryToCopy;
        public Func<ItemIndex, bool> inventoryItemCopyFilter;

        public CharacterMaster Perform()
        {
            var master = UnityEngine.Object.Instantiate(masterPrefab, position, rotation).GetComponent<CharacterMaster>();
            var summoner = summonerBodyObject ? summonerBodyObject.GetComponent<TeamComponent>() : null;
            master.teamIndex = teamIndexOverride ?? (summoner ? summoner.teamIndex : master.teamIndex);
            if (inventoryToCopy && master.inventory) master.inventory.CopyItemsFrom(inventoryToCopy, inventoryItemCopyFilter ?? (i => true));
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance;
        public float fixedTime { get; private set; }
        void OnEnable()
        {
            instance = this;
            if (!GlobalEventManager.instance) gameObject.AddComponent<GlobalEventManager>();
        }
        void OnDisable() { if (instance == this) instance = null; }
        void FixedUpdate() => fixedTime += Time.fixedDeltaTime;
    }
}
namespace RoR2.CharacterAI
{
    /// <summary>Chases its current enemy (the nearest living body of another team when it has none) and hits it in reach.</summary>
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
            public HurtBox bestHurtBox;
            public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;
        }
        const float Reach = 3f, HitInterval = 1.5f, ThinkInterval = 0.5f;
        public readonly Target currentEnemy = new Target();
        float nextThink, nextHit;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;

        /// <summary>
        /// In this stub the AI deals damage itself every 1.5 seconds when in reach, unlike the
        /// game's BaseAI, which picks AISkillDriver entries and acts through the body's input and
        /// skills.
        /// </summary>
        void FixedUpdate()
        {
            var me = body;
            if (!me || !me.healthComponent || !me.healthComponent.alive) return;
            var team = me.teamComponent ? me.teamComponent.teamIndex : TeamIndex.None;
            var enemy = currentEnemy.characterBody;
            bool live = enemy && enemy.healthComponent && enemy.healthComponent.alive;
            if (!live && Time.fixedTime >= nextThink)
            {
                nextThink = Time.fixedTime + ThinkInterval;
                enemy = CharacterBody.readOnlyInstancesList
                    .Where(b => b && b.healthComponent && b.healthComponent.alive && b.teamComponent
                        && b.teamComponent.teamIndex != team && b.teamComponent.teamIndex != TeamIndex.Neutral)
                    .OrderBy(b => (b.corePosition - me.corePosition).sqrMagnitude).FirstOrDefault();
                currentEnemy.gameObject = enemy ? enemy.gameObject : null;
                currentEnemy.bestHurtBox = enemy ? enemy.mainHurtBox : null;
                live = enemy;
            }
            var input = me.inputBank;
            Vector3 to = live ? enemy.corePosition - me.corePosition : Vector3.zero;
            Vector3 flat = new Vector3(to.x, 0, to.z);
            if (input)
            {
                input.moveVector = flat.magnitude > Reach * 0.8f ? flat.normalized : Vector3.zero;
                if (live) input.aimDirection = to.normalized;
            }
            var machine = EntityStateMachine.FindByCustomName(me.gameObject, "Body");
            if (machine && machine.state is EntityStates.StunState) return;
            if (!live || to.magnitude > Reach || Time.fixedTime < nextHit || !FriendlyFireManager.ShouldDirectHitProceed(enemy.healthComponent, team)) return;
            nextHit = Time.fixedTime + HitInterval;
            enemy.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = me.gameObject, inflictor = me.gameObject, damage = me.damage, crit = me.RollCrit(),
                position = enemy.corePosition, force = flat.normalized * 200f,
            });
        }
    }
    /// <summary>
    /// Empty in this stub, so it sets no behaviour; in the game the drivers on a master choose
    /// which skill the AI uses and when.
    /// </summary>
    public class AISkillDriver : MonoBehaviour { }
}
namespace RoR2.Projectile
{
    public class ProjectileController : NetworkBehaviour
    {
        public GameObject owner;
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
    }
    /// <summary>Flies straight ahead for its lifetime; the first enemy hurtbox it touches takes its damage and ends it.</summary>
    public class ProjectileSimple : MonoBehaviour
    {
        static readonly Collider[] buffer = new Collider[16];
        public float desiredForwardSpeed = 20f, lifetime = 5f;
        [SerializeField] internal float damage = 10f;
        float age;

        /// <summary>For the host: a small projectile of a team, flying from position along direction.</summary>
        internal static GameObject Fire(Vector3 position, Vector3 direction, GameObject owner, TeamIndex team, float damage)
        {
            var go = new GameObject("Projectile") { layer = LayerIndex.projectile.intVal };
            go.transform.SetPositionAndRotation(position, Util.QuaternionSafeLookRotation(direction));
            var sphere = go.AddComponent<SphereCollider>();
            sphere.radius = 0.3f; sphere.isTrigger = true;
            go.AddComponent<TeamFilter>().teamIndex = team;
            go.AddComponent<ProjectileController>().owner = owner;
            go.AddComponent<ProjectileSimple>().damage = damage;
            return go;
        }

        /// <summary>
        /// This stub moves the transform and deals damage itself; in the game ProjectileSimple only
        /// drives the projectile's motion and lifetime, and damage comes from other projectile
        /// components.
        /// </summary>
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            transform.position += transform.forward * desiredForwardSpeed * dt;
            if ((age += dt) >= lifetime) { Destroy(gameObject); return; }
            var pc = GetComponent<ProjectileController>();
            var team = pc && pc.teamFilter ? pc.teamFilter.teamIndex : TeamIndex.None;
            var sphere = GetComponent<SphereCollider>();
            int n = Physics.OverlapSphereNonAlloc(transform.position, sphere ? sphere.radius : 0.3f, buffer, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var hb = buffer[i].GetComponent<HurtBox>();
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive || hb.teamIndex == team) continue;
                hb.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = pc ? pc.owner : null, inflictor = gameObject, damage = damage,
                    position = transform.position, force = transform.forward * 100f,
                });
                Destroy(gameObject);
                return;
            }
        }
    }
}
