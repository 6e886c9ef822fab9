/*
 * Runs summoned battle allies, each a component on its own GameObject and listed in a shared
 * static roster. Only the peer that owns the ally's player simulates it. On that peer, Create
 * checks the limits, picks a spawn spot and sends ReceiveSpawn, so every peer builds the same body
 * through Spawn under the same serial key. Each frame, Update retires allies that are no longer
 * live, runs Think on the owner and sends throttled ReceiveState snapshots, which remote copies
 * only mirror. Sweep resolves shots on the shooter's peer and either applies Damage directly or
 * forwards it to the target's owner through ReceiveHit. Retire broadcasts ReceiveDeath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyroTix
{
    /// <summary>
    /// One owner-authoritative squad member. Owners simulate owned bodies, clients
    /// replicate compact state.
    /// </summary>
    public sealed class BattleAlly : MonoBehaviour
    {
        /// <summary>
        /// Every instance on this peer. Spawn adds entries and only OnDestroy removes them, so a
        /// retired ally can stay listed until Unity destroys it; queries filter through Live.
        /// </summary>
        private static readonly List<BattleAlly> roster = new List<BattleAlly>();
        /// <summary>
        /// Maximum hit points indexed by (int)AllyKind, so the order must follow the enum. Spawn
        /// reads it for starting hp and Update reads it for the health-bar ratio; ReceiveState's
        /// 120 cap equals the largest entry.
        /// </summary>
        private static readonly float[] health =
        {
            35f, 50f, 25f, 60f, 80f, 100f, 70f, 30f, 40f, 120f
        };

        /// <summary>
        /// Tint per AllyKind with the same indexing, used for shots and the shield ring.
        /// </summary>
        private static readonly Color[] colors =
        {
            new Color(1.00f, .25f, .13f), new Color(1.00f, .46f, .28f), new Color(.91f, .30f, .68f),
            new Color(.30f, 1.00f, .44f), new Color(1.00f, .66f, .27f), new Color(.49f, 1.00f, .71f),
            new Color(.65f, .88f, .21f), new Color(.37f, .89f, 1.00f), new Color(.35f, .73f, 1.00f),
            new Color(1.00f, .35f, .19f)
        };

        /// <summary>
        /// Per-process key counter. Keys are unique only per creating peer, so Lookup always pairs
        /// a key with the owner's view ID.
        /// </summary>
        private static int serial;

        private Player owner;
        private Ability hero;
        private AllyKind kind;
        private AllyOrder order;
        /// <summary>
        /// Value of Plugin.Point captured at spawn; Live turns false once the point changes, so
        /// allies never carry over.
        /// </summary>
        private int point;
        private int number;
        /// <summary>
        /// Formation index 0-3, which staggers spawn offset, first attack times and hover phase.
        /// </summary>
        private int slot;
        /// <summary>
        /// Shield charges 0-3; each charge absorbs one whole Damage call, whatever its size.
        /// </summary>
        private int shield;
        /// <summary>
        /// Shots left in the current volley; fired counts GunDrone volleys for the every-third
        /// triple burst.
        /// </summary>
        private int burst;
        private int fired;
        /// <summary>
        /// Attack counter, with animationKind 1 for ranged and 2 for melee; both are sent in state
        /// packets so remotes replay each new attack once.
        /// </summary>
        private int animation;
        private int animationKind;
        private float hp;
        private float end;
        /// <summary>
        /// Earliest time of the next attack; special is the cooldown of the kind-specific ability.
        /// </summary>
        private float strike;
        private float special;
        private float packet;
        /// <summary>
        /// Shared timer whose meaning depends on kind: ShieldDrone recharge time, Lychguard shield
        /// expiry, or the end of the Krieg brace that slows movement and cuts incoming damage.
        /// </summary>
        private float shieldAt;
        /// <summary>
        /// End of a lunge; GroundMove yields until then and the leap-hit checks require it.
        /// </summary>
        private float leapUntil;
        private float spawnTime;
        private bool reassembled;
        private bool dead;
        private bool brawl;
        private Vector2 anchor;
        private SummonedUnit unit;
        private Player enemy;
        private SpriteRenderer hpStrip;
        private SpriteRenderer hpBack;
        private LineRenderer shieldRing;
        /// <summary>
        /// Next time the cached enemy is re-chosen.
        /// </summary>
        private float targetAt;

        internal bool Live
        {
            get
            {
                // `this` is Unity's destroyed-object test. Dying, the end of combat, a new point,
                // the owner's death or expiry each make this false, and Update then retires the
                // ally locally on every peer.
                return this && !dead && Combat.Active && point == Plugin.Point &&
                       Combat.Alive(owner) && UnityEngine.Time.time < end;
            }
        }

        internal float HitPoints { get { return hp; } }
        internal int Shield { get { return shield; } }
        internal Player Owner { get { return owner; } }
        internal AllyKind Kind { get { return kind; } }
        internal static bool Any { get { return roster.Count > 0; } }

        internal static int Count(Player p)
        {
            // Counts only live allies; Create and ReceiveSpawn cap each player at 4.
            return roster.Count(x => x.Live && x.owner == p);
        }

        internal static int Count(Player p, Ability id)
        {
            return roster.Count(x => x.Live && x.owner == p && x.hero == id);
        }

        /// <summary>
        /// Retire(false) gives no death effect and sends no RPC. Iterating backwards keeps the
        /// indices valid if entries are removed.
        /// </summary>
        internal static void Clear(Player p)
        {
            for (int a = roster.Count - 1; a >= 0; a--)
            {
                if (roster[a].owner == p)
                    roster[a].Retire(false);
            }
        }

        /// <summary>
        /// Changes orders on this peer only. Resetting anchor to the current position makes Hold
        /// keep the spot where the order was given.
        /// </summary>
        internal static void Issue(Player p, AllyOrder order)
        {
            foreach (BattleAlly ally in roster)
            {
                if (!ally.Live || ally.owner != p)
                    continue;

                ally.order = order;
                ally.anchor = ally.transform.position;
            }
        }

        /// <summary>
        /// Owner-side entry point. Returns null if this peer does not own p, p is dead, p already
        /// has 4 live allies, or the hero cannot summon this kind.
        /// </summary>
        internal static BattleAlly Create(Player p, Ability id, AllyKind type,
            int slot, float life, AllyOrder order)
        {
            if (!Combat.Owns(p) || !Combat.Alive(p) || Count(p) >= 4 ||
                !Compatible(id, type))
            {
                return null;
            }

            Vector2 start = p.transform.position;
            // Alternating sides that widen and rise with slot: slot 0 gives (-1, .8), slot 1 gives
            // (1.24, .96), and slot 3 gives (1.72, 1.28).
            Vector2 offset = new Vector2((slot % 2 == 0 ? -1f : 1f) *
                (1f + slot * .24f), .8f + slot * .16f);
            // If a wall lies between the player and the offset spot, the ally spawns at the
            // player's own position.
            Vector2 at = Combat.FindWall(start, start + offset).collider ? start :
                start + offset;
            // The key is taken before the RPC so the local and remote copies share it.
            int key = ++serial;
            BattleAlly ally = Spawn(p, id, type, at, key, slot, life, order);

            if (Plugin.Online)
            {
                // Argument order must match ReceiveSpawn's parameters; enums travel as int.
                NetworkingManager.RPC_Others(typeof(BattleAlly), "ReceiveSpawn",
                    new object[] { Plugin.Point, p.data.view.ViewID, (int)id, (int)type,
                        at, key, slot, life, (int)order });
            }

            HeroVisuals.Emit(id, at, at + Vector2.right * 1.2f, 2, .55f);
            return ally;
        }

        /// <summary>
        /// Which ally kinds each hero may summon, checked on both sender and receiver. Trazyn
        /// accepts an enum range, so the kinds between Necron and Immortal must stay contiguous.
        /// </summary>
        private static bool Compatible(Ability id, AllyKind type)
        {
            switch (id)
            {
                case Ability.Yarrick:
                    return type == AllyKind.Marine || type == AllyKind.Krieg;
                case Ability.Swarmlord:
                    return type == AllyKind.Gaunt;
                case Ability.Trazyn:
                    return type >= AllyKind.Necron && type <= AllyKind.Immortal;
                case Ability.Shadowsun:
                    return type == AllyKind.GunDrone || type == AllyKind.ShieldDrone;
                case Ability.Cawl:
                    return type == AllyKind.Kastelan;
                default:
                    return false;
            }
        }

        [UnboundRPC]
        private static void ReceiveSpawn(int point, int view, int id, int type,
            Vector2 at, int key, int slot, float life, int order)
        {
            // Never trust the transport enum. Invalid point, duplicate key or
            // mismatched hero/type packets are dropped before creating a GameObject.
            if (point != Plugin.Point || !Combat.Active || !(life > 0f) || !(life <= 20f) ||
                slot < 0 || slot > 3 || order < 0 || order > 2 ||
                !Compatible((Ability)id, (AllyKind)type))
            {
                return;
            }

            // The remaining checks reject a dead source, a source this peer owns (its local copy
            // already exists), a full squad, or a key already in the roster.
            Player source = Combat.Find(view);
            if (!Combat.Alive(source) || Combat.Owns(source) || Count(source) >= 4 ||
                Lookup(view, key))
            {
                return;
            }

            Spawn(source, (Ability)id, (AllyKind)type, at, key, slot, life,
                (AllyOrder)order);
        }

        /// <summary>
        /// Shared by the local and replicated paths; offset is the slot. Timers all start from
        /// spawnTime.
        /// </summary>
        private static BattleAlly Spawn(Player player, Ability id, AllyKind type,
            Vector2 at, int key, int offset, float life, AllyOrder order)
        {
            GameObject body = new GameObject("SummonedUnit · " + type);
            body.transform.position = at;
            BattleAlly a = body.AddComponent<BattleAlly>();
            a.owner = player;
            a.hero = id;
            a.kind = type;
            a.slot = offset;
            a.number = key;
            a.point = Plugin.Point;
            a.order = order;
            a.anchor = at;
            a.spawnTime = Time.time;
            a.end = a.spawnTime + life;
            // Staggers first attacks by slot: slot 0 strikes .52s after spawn and slot 3 at .94s;
            // its special opens at .75s and 1.5s.
            a.strike = a.spawnTime + .52f + offset * .14f;
            a.special = a.spawnTime + .75f + offset * .25f;
            a.hp = health[(int)type];
            a.shield = type == AllyKind.ShieldDrone ? 3 : 0;
            a.unit = body.AddComponent<SummonedUnit>();
            a.unit.Initialize(type, player);

            // Background and strip share a position; sorting orders 22 and 23 draw the strip on
            // top.
            a.hpBack = a.Part("Health background", AllySprites.Bar,
                new Vector2(0f, .98f), 22);
            a.hpStrip = a.Part("Health", AllySprites.Bar, new Vector2(0f, .98f), 23);
            a.hpBack.color = new Color(.06f, .06f, .09f, .9f);
            a.hpBack.transform.localScale = new Vector3(.93f, .095f, 1f);

            // The ring exists only when effects are on and the material is present, so Update
            // tests shieldRing before use.
            if ((type == AllyKind.ShieldDrone || type == AllyKind.Lychguard) &&
                Plugin.FxEnabled && HeroVisuals.Material)
            {
                a.DrawShield(type == AllyKind.ShieldDrone ? 1.55f : 1f);
            }

            roster.Add(a);
            return a;
        }

        private SpriteRenderer Part(string title, Sprite art, Vector2 position, int order)
        {
            GameObject part = new GameObject(title);
            part.transform.SetParent(transform, false);
            part.transform.localPosition = position;
            var renderer = part.AddComponent<SpriteRenderer>();
            renderer.sprite = art;
            renderer.sortingOrder = order;
            return renderer;
        }

        /// <summary>
        /// A closed loop of 30 points in local space, so it follows the body; point 0 sits at
        /// (radius, 0) and point 15 at (-radius, 0).
        /// </summary>
        private void DrawShield(float radius)
        {
            shieldRing = gameObject.AddComponent<LineRenderer>();
            shieldRing.useWorldSpace = false;
            shieldRing.sharedMaterial = HeroVisuals.Material;
            shieldRing.sortingOrder = 19;
            shieldRing.loop = true;
            shieldRing.positionCount = 30;
            shieldRing.startWidth = shieldRing.endWidth = .035f;

            for (int a = 0; a < shieldRing.positionCount; a++)
            {
                float theta = a * 2f * Mathf.PI / shieldRing.positionCount;
                shieldRing.SetPosition(a, new Vector3(Mathf.Cos(theta) * radius,
                    Mathf.Sin(theta) * radius));
            }
        }

        private bool Airborne { get { return kind == AllyKind.GunDrone || kind == AllyKind.ShieldDrone; } }

        private bool Melee
        {
            get { return kind == AllyKind.Gaunt || kind == AllyKind.Nob || kind == AllyKind.Lychguard; }
        }

        /// <summary>
        /// Runs on every peer: simulation and broadcast happen only on the owner, while the visuals
        /// below run everywhere.
        /// </summary>
        private void Update()
        {
            if (!Live)
            {
                Retire(false);
                return;
            }

            if (Combat.Owns(owner))
            {
                Think();

                // At most one state packet every .14s. Its argument order must match ReceiveState.
                if (Plugin.Online && Time.time >= packet)
                {
                    packet = Time.time + .14f;
                    NetworkingManager.RPC_Others(typeof(BattleAlly), "ReceiveState",
                        new object[] { point, owner.data.view.ViewID, number,
                            (Vector2)transform.position, hp, shield,
                            unit.Aim, animation, animationKind });
                }
            }

            // The bar keeps its left edge at -.445: at hp 25 of 50, ratio .5 gives width .445
            // centred at -.2225.
            float ratio = Mathf.Clamp01(hp / health[(int)kind]);
            hpStrip.color = Color.Lerp(new Color(.95f, .22f, .16f),
                new Color(.45f, 1f, .38f), ratio);
            hpStrip.transform.localScale = new Vector3(.89f * ratio, .058f, 1f);
            hpStrip.transform.localPosition = new Vector3((ratio - 1f) * .445f, .98f);

            if (shieldRing)
            {
                shieldRing.enabled = shield > 0;
                Color ringColor = colors[(int)kind];
                // Alpha rises with charges and pulses by ±.1: 3 charges give about .65 and 1
                // charge about .35.
                ringColor.a = .2f + .15f * shield + Mathf.Sin(Time.time * 8f) * .1f;
                shieldRing.startColor = shieldRing.endColor = ringColor;
            }
        }

        /// <summary>
        /// Owner-side AI for one frame: refresh the target, choose a destination and move, then
        /// attempt at most one attack action, gated by strike and special.
        /// </summary>
        private void Think()
        {
            float now = Time.time;
            Vector2 me = transform.position;
            Vector2 center = owner.transform.position;
            if (now >= targetAt)
            {
                // Slightly coarse sensing avoids per-frame line-of-sight/raycast saturation.
                targetAt = now + .19f;
                enemy = Choose(me);
            }

            bool hasEnemy = Combat.Alive(enemy);
            Vector2 threat = hasEnemy ? enemy.transform.position : center;
            float distance = Vector2.Distance(me, threat);
            bool sees = hasEnemy && Combat.Visible(me, enemy);
            if (hasEnemy)
                unit.AimAt(threat - me);

            // Hold goes to the anchor, Defend to the owner and Attack to the enemy; with no enemy,
            // threat is already the owner's position.
            Vector2 place = order == AllyOrder.Hold ? anchor :
                order == AllyOrder.Defend ? center : threat;
            // Melee kinds and Krieg close in, except a Defend ally more than 8 from its owner,
            // which returns. Ranged kinds stand 5 units to the near side of the enemy on Attack or
            // while within 5 of the owner.
            if (order != AllyOrder.Hold && hasEnemy)
            {
                if (Melee || kind == AllyKind.Krieg)
                {
                    place = Vector2.Distance(center, me) > 8f && order == AllyOrder.Defend ?
                        center : threat;
                }
                else if (order == AllyOrder.Attack || Vector2.Distance(center, me) < 5f)
                {
                    place = threat + Vector2.right * (me.x < threat.x ? -5f : 5f);
                }
            }

            if (Airborne)
            {
                // A slot offset of 2.5 rad keeps drones at different points of their orbits.
                float phase = now * 2.1f + slot * 2.5f;
                Vector2 wingLag = new Vector2(Mathf.Cos(phase) * 1.48f,
                    1.43f + Mathf.Sin(phase) * .62f);
                // Only a gun drone on Attack with a target follows the combat position; other
                // drones circle the anchor or the owner.
                Vector2 wingAnchor = order == AllyOrder.Attack && hasEnemy &&
                    kind == AllyKind.GunDrone ? place : order == AllyOrder.Hold ? anchor : center;
                unit.Hover(wingAnchor + wingLag);
            }
            else
            {
                GroundMove(place, me, now);
            }

            if (kind == AllyKind.Kastelan)
            {
                bool close = sees && distance < 2.4f;
                // Flashes only when close contact starts or ends, not every frame.
                if (close != brawl)
                {
                    brawl = !brawl;
                    Flash(me, me + Vector2.up * (brawl ? .8f : .4f), 2);
                }
            }

            // Shield drones never attack. They refill to 3 charges once shieldAt passes, and
            // Damage pushes shieldAt 4.5s later on every absorbed hit.
            if (kind == AllyKind.ShieldDrone)
            {
                if (shield < 3 && now >= shieldAt)
                {
                    shield = 3;
                    HeroVisuals.Emit(hero, me, me + Vector2.right * 1.45f, 6, .48f);
                }
                return;
            }

            // Lychguard raise 3 charges for 2.6s, at most every 5.5s, and only while a target
            // exists.
            if (kind == AllyKind.Lychguard && hasEnemy && now >= special)
            {
                special = now + 5.5f;
                shield = 3;
                shieldAt = now + 2.6f;
                HeroVisuals.Emit(hero, me, me + Vector2.right * 1.35f, 6, .64f);
            }
            if (kind == AllyKind.Lychguard && now >= shieldAt)
                shield = 0;

            // Every attack below needs a visible target.
            if (!hasEnemy || !sees)
                return;

            // Gaunt leap: range 1.3-6, cooldown 4s, with a .47s window in which a landing within
            // 1.22 deals 15 damage and ignores the strike timer.
            if (kind == AllyKind.Gaunt && order != AllyOrder.Hold && distance > 1.3f &&
                distance < 6f && now >= special)
            {
                special = now + 4f;
                leapUntil = now + .47f;
                unit.Lunge((threat - me).normalized * 12f + Vector2.up * 5.2f);
                Flash(me, me + (threat - me).normalized * .7f, 2);
            }
            if (kind == AllyKind.Gaunt && leapUntil > now && distance < 1.22f)
            {
                leapUntil = 0f;
                strike = now + .72f;
                MeleeHit(enemy, 15f, 7f);
                return;
            }

            if (now < strike)
                return;

            // Krieg charge only from 1.5-3.3 away; the hit lands in the next .37s if the distance
            // falls under 1.65.
            if (kind == AllyKind.Krieg && order != AllyOrder.Hold && distance > 1.5f &&
                distance < 3.3f && now >= special)
            {
                special = now + 4.3f;
                leapUntil = now + .37f;
                unit.Lunge((threat - me).normalized * 10f + Vector2.up * 1.4f);
                PlayAttack(true);
                return;
            }
            if (leapUntil > now && distance < 1.65f && kind == AllyKind.Krieg)
            {
                leapUntil = 0f;
                strike = now + .8f;
                MeleeHit(enemy, 13f, 6f);
                return;
            }

            // Close-contact branch. Nob and Kastelan use special for a slam on every nearby victim
            // within 2.5; otherwise the current enemy takes a single hit.
            if (distance < 1.5f && (Melee || kind == AllyKind.Krieg || kind == AllyKind.Kastelan))
            {
                strike = now + (kind == AllyKind.Kastelan ? 1.75f : .84f);
                if ((kind == AllyKind.Nob || kind == AllyKind.Kastelan) && now >= special)
                {
                    special = now + 3.6f;
                    foreach (Player victim in Combat.Nearby(owner, me, 2.5f))
                        MeleeHit(victim, kind == AllyKind.Kastelan ? 23f : 16f, 10f);
                    Flash(me, me + Vector2.right * 2.5f, 2);
                }
                else
                {
                    MeleeHit(enemy, kind == AllyKind.Gaunt ? 8f :
                        kind == AllyKind.Kastelan ? 16f : 11f, 5f);
                }
                return;
            }
            // Melee kinds never shoot. Ranged kinds need the target within 10, or within 13 for
            // Kastelan.
            if (Melee || distance > (kind == AllyKind.Kastelan ? 13f : 10f))
                return;

            // Only the slot-0 marine lobs a 15-damage explosive arc from 3.2-8 away; this spends
            // special, which delays the explosive rifle shot below.
            if (kind == AllyKind.Marine && slot == 0 && now >= special &&
                distance > 3.2f && distance < 8f)
            {
                special = now + 5.2f;
                Vector2 arc = (threat - me) * 1.6f + Vector2.up * 5f;
                Fire(me, arc, 15f, true, true);
                strike = now + .51f;
                return;
            }
            // Krieg brace sets shieldAt 1.05s ahead, which quarters movement speed and scales
            // incoming damage by .65. It does not return, so a shot follows in the same frame.
            if (kind == AllyKind.Krieg && now >= special && distance > 3f)
            {
                special = now + 4.3f;
                unit.Fire(true);
                shieldAt = now + 1.05f;
                Flash(me, me + Vector2.right * .6f, 2);
            }

            // New volley size: GunDrone fires 3 on every third volley and 1 otherwise; Immortal
            // and Krieg fire 1; the rest fire 3.
            if (burst == 0)
                burst = kind == AllyKind.GunDrone ? (++fired % 3 == 0 ? 3 : 1) :
                    kind == AllyKind.Immortal || kind == AllyKind.Krieg ? 1 : 3;
            bool explosive = kind == AllyKind.Marine && now >= special;
            if (explosive)
                special = now + 4.5f;
            float damage = kind == AllyKind.Kastelan ? 12f :
                kind == AllyKind.Marine ? (explosive ? 14f : 7f) :
                kind == AllyKind.Immortal ? 10f : 6f;
            Fire(me, (threat - me).normalized * (kind == AllyKind.Marine ||
                kind == AllyKind.Krieg ? 30f : 23f), damage, explosive, false);
            // Shots within a volley are .14s apart; after the last, the pause is 1.6s for Kastelan
            // and 1.15s for the others.
            strike = now + (--burst > 0 ? .14f : kind == AllyKind.Kastelan ? 1.6f : 1.15f);
        }

        /// <summary>
        /// Picks the enemy with the lowest squared distance plus 32 if unseen, starting the bar at
        /// 27², so visible enemies beyond 27 and unseen ones beyond about 26.4 are ignored.
        /// </summary>
        private Player Choose(Vector2 at)
        {
            if (!PlayerManager.instance)
                return null;

            Player best = null;
            float score = 27f * 27f;
            foreach (Player candidate in PlayerManager.instance.players)
            {
                if (!Combat.Enemy(owner, candidate) || !Combat.Alive(candidate))
                    continue;

                float cost = ((Vector2)candidate.transform.position - at).sqrMagnitude +
                    (Combat.Visible(at, candidate) ? 0f : 32f);
                if (cost < score)
                {
                    score = cost;
                    best = candidate;
                }
            }
            return best;
        }

        private void GroundMove(Vector2 target, Vector2 here, float now)
        {
            // Yields during a lunge so the lunge velocity is not overwritten.
            if (now < leapUntil)
                return;

            float speed = kind == AllyKind.Kastelan ? 2.35f :
                kind == AllyKind.Gaunt ? 7.9f : Melee ? 5.7f : 4.1f;
            if (kind == AllyKind.Krieg && now < shieldAt)
                speed *= .25f;
            // A Kastelan plants itself while a visible enemy is within 12, inside its 13 firing
            // range.
            if (kind == AllyKind.Kastelan && Combat.Alive(enemy) &&
                Combat.Visible(here, enemy) &&
                Vector2.Distance(here, enemy.transform.position) < 12f)
            {
                speed = 0f;
            }

            float side = target.x - here.x;
            Vector2 direction = Vector2.right * Mathf.Sign(side);
            Vector2 lowCast = here - Vector2.up * (unit.Radius * .52f);
            // Probes at body centre and lower body, reaching further at speed: radius .5 at
            // x-speed 5 gives .5+.48+.3=1.28.
            float clearance = unit.Radius + .48f + Mathf.Abs(unit.Velocity.x) * .06f;
            bool blocked = Mathf.Abs(side) > .42f && (Combat.FindWall(here,
                here + direction * clearance).collider || Combat.FindWall(lowCast,
                lowCast + direction * clearance).collider);
            // Hold never jumps, and a stationary unit never jumps.
            bool jump = order != AllyOrder.Hold && speed > 0f &&
                (blocked || target.y > here.y + 1.2f);
            // A .42 dead zone stops jitter around the target x.
            unit.Drive(Mathf.Abs(side) > .42f ? direction.x : 0f, speed,
                jump, kind == AllyKind.Gaunt ? 14.2f : 11.8f);

            // Leaving the arena bounds counts as a death, with effect and RPC.
            if (Mathf.Abs(here.x) > 35.3f || here.y < -19.3f || here.y > 19.8f)
                Retire(true);
        }

        private void MeleeHit(Player player, float damage, float push)
        {
            Combat.Bonus(owner, player, damage, hero, push, false, false);
            Flash(transform.position, player.transform.position, 1);
        }

        private void Flash(Vector2 from, Vector2 to, int style)
        {
            PlayAttack(true);
            HeroVisuals.Emit(hero, from, to, style, .19f);
        }

        private void Fire(Vector2 from, Vector2 v, float damage, bool explosive, bool arcing)
        {
            PlayAttack(false);
            AllyShot.Fire(owner, hero, from + v.normalized * .33f, v, damage, explosive,
                arcing, colors[(int)kind]);
            HeroVisuals.Sound(hero, from, .13f);
        }

        private void PlayAttack(bool melee)
        {
            animation++;
            animationKind = melee ? 2 : 1;
            unit.Fire(melee);
        }

        /// <summary>
        /// Skips destroyed entries and entries whose owner is missing before reading the view ID.
        /// </summary>
        private static BattleAlly Lookup(int view, int key)
        {
            return roster.FirstOrDefault(x => x && x.owner && x.number == key &&
                x.owner.data.view.ViewID == view);
        }

        [UnboundRPC]
        private static void ReceiveState(int point, int view, int key, Vector2 at,
            float hp, int shield, Vector2 aim, int eventId, int mode)
        {
            // !(hp > 0f) also rejects NaN. A dead ally is never sent as state; its removal arrives
            // through ReceiveDeath.
            if (point != Plugin.Point || !(hp > 0f) || !(hp <= 120f) || shield < 0 || shield > 3)
                return;

            BattleAlly ally = Lookup(view, key);
            // Only remote copies apply state. A drop in hp plays a hurt reaction with no force.
            if (ally && !Combat.Owns(ally.owner))
            {
                if (hp < ally.hp)
                    ally.unit.Hurt(Vector2.zero, 0f);
                ally.unit.LandReplica(at, aim);
                ally.hp = hp;
                ally.shield = shield;
                // Only a newer event counter replays an attack, so repeated packets do not double
                // animations.
                if (eventId > ally.animation && (mode == 1 || mode == 2))
                {
                    ally.animation = eventId;
                    ally.unit.Fire(mode == 2);
                }
            }
        }

        /// <summary>
        /// Runs on the shooter's peer. It finds the first enemy ally along from→to and returns true
        /// when the shot is consumed by an ally.
        /// </summary>
        internal static bool Sweep(Player shooter, Vector2 from, Vector2 to, float damage)
        {
            if (roster.Count == 0 || !Combat.Owns(shooter))
                return false;

            Vector2 segment = to - from;
            if (segment.sqrMagnitude < .00001f)
                return false;

            BattleAlly best = null;
            float bestT = 1.1f;
            foreach (BattleAlly target in roster)
            {
                if (!target.Live || !Combat.Enemy(shooter, target.owner))
                    continue;

                Vector2 at = target.transform.position;
                // t is the clamped projection along the segment. Shielded allies use the bubble
                // radius instead of the body.
                float t = Mathf.Clamp01(Vector2.Dot(at - from, segment) / segment.sqrMagnitude);
                float radius = target.shield > 0 ? (target.kind == AllyKind.ShieldDrone ? 1.55f : 1f) : target.unit.Radius;
                // t >= bestT keeps the hit nearest the muzzle.
                if (t >= bestT || (from + segment * t - at).sqrMagnitude > radius * radius)
                    continue;
                if (Combat.FindWall(from, at).collider)
                    continue;

                bestT = t;
                best = target;
            }
            if (!best)
                return false;

            // An enemy player closer along the line (within about .55 of it) with a clear path
            // takes the shot instead, so this returns false.
            if (PlayerManager.instance)
            {
                foreach (Player victim in PlayerManager.instance.players)
                {
                    if (!Combat.Enemy(shooter, victim) || !Combat.Alive(victim))
                        continue;

                    Vector2 offset = (Vector2)victim.transform.position - from;
                    float t = Vector2.Dot(offset, segment) / segment.sqrMagnitude;
                    if (t >= 0f && t < bestT && (offset - segment * t).sqrMagnitude < .3f &&
                        !Combat.FindWall(from, victim.transform.position).collider)
                    {
                        return false;
                    }
                }
            }

            // Applied directly if this peer owns the target; otherwise forwarded to its owner with
            // the damage clamped to 1-160.
            if (Combat.Owns(best.owner))
                best.Damage(damage, segment.normalized);
            else
            {
                NetworkingManager.RPC_Others(typeof(BattleAlly), "ReceiveHit",
                    new object[] { Plugin.Point, shooter.data.view.ViewID,
                        best.owner.data.view.ViewID, best.number,
                        Mathf.Clamp(damage, 1f, 160f), segment.normalized });
            }
            return true;
        }

        [UnboundRPC]
        private static void ReceiveHit(int point, int attacker, int view, int key,
            float damage, Vector2 impact)
        {
            if (point != Plugin.Point || !(damage >= 1f) || !(damage <= 160f))
                return;

            BattleAlly ally = Lookup(view, key);
            // Only the owner applies a hit, and only from an enemy of the ally's owner.
            if (ally && ally.Live && Combat.Owns(ally.owner) && Combat.Enemy(Combat.Find(attacker), ally.owner))
                ally.Damage(damage, impact);
        }

        /// <summary>
        /// Owner-only. A shield charge absorbs the whole hit; otherwise hp drops by the damage,
        /// clamped to 1-160.
        /// </summary>
        internal void Damage(float damage, Vector2 impact = default)
        {
            if (!Live || !Combat.Owns(owner))
                return;

            if (shield > 0)
            {
                shield--;
                if (kind == AllyKind.ShieldDrone)
                    shieldAt = Time.time + 4.5f;
                HeroVisuals.Emit(hero, transform.position,
                    (Vector2)transform.position + Vector2.right, 6, .24f);
                return;
            }

            // Knockback scales with damage: 20 gives 1.5, clamped to .45-3.2.
            unit.Hurt(impact, Mathf.Clamp(damage * .075f, .45f, 3.2f));
            hp -= Mathf.Clamp(damage, 1f, 160f) *
                (kind == AllyKind.Krieg && Time.time < shieldAt ? .65f : 1f);
            if (hp > 0f)
                return;

            // An Immortal revives once with 18 hp instead of dying.
            if (kind == AllyKind.Immortal && !reassembled)
            {
                hp = 18f;
                reassembled = true;
                HeroVisuals.Emit(hero, transform.position,
                    (Vector2)transform.position + Vector2.up, 2, .55f);
            }
            else
                Retire(true);
        }

        /// <summary>
        /// Idempotent through dead. announce adds the death animation and effect, plus ReceiveDeath
        /// when this peer owns the ally; silent retirements happen independently on each peer
        /// through Live.
        /// </summary>
        private void Retire(bool announce)
        {
            if (dead)
                return;

            dead = true;
            if (announce)
            {
                unit.Die();
                HeroVisuals.Emit(hero, transform.position,
                    (Vector2)transform.position + Vector2.right * .9f, 2, .36f);

                if (Plugin.Online && Combat.Owns(owner))
                {
                    NetworkingManager.RPC_Others(typeof(BattleAlly), "ReceiveDeath",
                        new object[] { point, owner.data.view.ViewID, number });
                }
            }

            Destroy(gameObject);
        }

        [UnboundRPC]
        private static void ReceiveDeath(int point, int view, int key)
        {
            if (point != Plugin.Point)
                return;

            BattleAlly ally = Lookup(view, key);
            // Plays the death here, then retires silently so the death is not rebroadcast.
            if (ally && !Combat.Owns(ally.owner))
            {
                ally.unit.Die();
                ally.Retire(false);
            }
        }

        /// <summary>
        /// The only place an ally leaves the roster.
        /// </summary>
        private void OnDestroy()
        {
            roster.Remove(this);
        }
    }
}
