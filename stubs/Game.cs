// Stand-in for the game's own types (Assembly-CSharp): players, their character data, health,
// guns, ammo, blocking, cards and card choice, projectiles and the menus the plug-in touches.
// Plain working behaviour: a stat set is a stat kept, damage lowers health, a shot spawns a
// projectile that moves and hits. Methods that the plug-in's Harmony patches target are
// [MethodImpl(MethodImplOptions.NoInlining)] so the patches take.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnboundLib.Cards;
using UnityEngine;

public class Player : MonoBehaviour
{
    public CharacterData data;
    public int playerID, teamID;
    public Action<Player> collideWithPlayerAction;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FullReset()
    {
        data.currentCards.Clear(); data.maxHealth = 100f; data.health = 100f; data.dead = false;
        data.stats.ResetStats(); data.weaponHandler.gun.ResetStats(); data.block.ResetStats();
    }
    public void AssignPlayerID(int id) => playerID = id;
    public void AssignTeamID(int id) => teamID = id;
    /// <summary>The ids travel in the body's instantiation data: player id first, then team id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReadPlayerID() { var d = data ? data.view?.InstantiationData : null; if (d != null && d.Length > 0) playerID = (int)d[0]; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReadTeamID() { var d = data ? data.view?.InstantiationData : null; if (d != null && d.Length > 1) teamID = (int)d[1]; }
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();
    public Action<Player> PlayerJoinedAction;
    void Awake() { instance = this; }
    public Player GetOtherPlayer(Player p) => players.FirstOrDefault(o => o && o.teamID != p.teamID);
    /// <summary>
    /// needVision is ignored in this stub, which picks the nearest living player by distance alone.
    /// The game's version skips players out of sight when needVision is set.
    /// </summary>
    public Player GetClosestPlayer(Vector2 position, bool needVision = false) => players.Where(p => p && !p.data.dead).OrderBy(p => Vector2.Distance(p.transform.position, position)).FirstOrDefault();
    public Player GetPlayerWithID(int id) => players.FirstOrDefault(p => p && p.playerID == id);
    public Player GetPlayerWithActorID(int actor) => players.FirstOrDefault(p => p && p.data.view.OwnerActorNr == actor);
    public void RemovePlayer(Player p) => players.Remove(p);
    /// <summary>The one standing player when every player still alive is on one team, else null.</summary>
    public Player GetLastPlayerAlive() { var alive = players.Where(p => p && !p.data.dead).ToList(); return alive.Count > 0 && alive.All(p => p.teamID == alive[0].teamID) ? alive[0] : null; }
    public int GetOtherTeam(int team) => players.Select(p => p.teamID).Where(t => t != team).DefaultIfEmpty(team).First();
    /// <summary>Builds a fighter with all its parts, as the game's player prefab has them.</summary>
    public Player SpawnPlayer(int teamID, int playerID, int actor = 1)
    {
        var go = new GameObject("Player_" + playerID) { layer = LayerMask.NameToLayer("Player") };
        go.transform.position = new Vector3(teamID == 0 ? -10 : 10, 0, 0);
        go.AddComponent<PhotonView>().OwnerActorNr = actor;
        go.AddComponent<CircleCollider2D>().radius = 0.5f;
        var player = go.AddComponent<Player>(); player.playerID = playerID; player.teamID = teamID;
        var data = go.AddComponent<CharacterData>(); player.data = data; data.player = player; data.view = go.GetComponent<PhotonView>();
        data.stats = go.AddComponent<CharacterStatModifiers>(); data.healthHandler = go.AddComponent<HealthHandler>(); data.block = go.AddComponent<Block>();
        data.input = go.AddComponent<GeneralInput>(); data.playerVel = go.AddComponent<PlayerVelocity>(); data.stunHandler = go.AddComponent<StunHandler>();
        go.AddComponent<Gravity>(); go.AddComponent<PlayerCollision>(); go.AddComponent<OutOfBoundsHandler>();
        data.weaponHandler = go.AddComponent<WeaponHandler>();
        var gunObject = new GameObject("Gun"); gunObject.transform.SetParent(go.transform, false);
        var gun = gunObject.AddComponent<Gun>(); gun.player = player; data.weaponHandler.gun = gun;
        gunObject.AddComponent<GunAmmo>();
        data.playerActions = new PlayerActions();
        data.isPlaying = true;
        players.Add(player); PlayerJoinedAction?.Invoke(player);
        return player;
    }
}

public class PlayerActions : InControl.PlayerActionSet
{
    public InControl.PlayerAction Fire, Block, Jump;
    public PlayerActions() { Fire = CreatePlayerAction("Fire"); Block = CreatePlayerAction("Block"); Jump = CreatePlayerAction("Jump"); Fire.AddDefaultBinding(InControl.Key.None); Block.AddDefaultBinding(InControl.Key.Shift); }
}

public class CharacterData : MonoBehaviour
{
    public Player player; public PhotonView view;
    public float health = 100f, maxHealth = 100f, sinceGrounded, sinceWallGrab, sinceJump;
    public bool isPlaying, dead, isGrounded = true, isWallGrab;
    public int currentJumps = 1, jumps = 1;
    public List<CardInfo> currentCards = new List<CardInfo>();
    public CharacterStatModifiers stats; public WeaponHandler weaponHandler; public GeneralInput input; public PlayerVelocity playerVel;
    public HealthHandler healthHandler; public Block block; public PlayerActions playerActions; public StunHandler stunHandler;
    public Vector3 aimDirection = Vector3.right, hand;
    public Action<Player> lastSourceOfDamage;
    public Player lastDamagedPlayer;
    public bool isSilenced, isStunned;
    public float HealthPercentage { get => maxHealth > 0 ? health / maxHealth : 0; set => health = value * maxHealth; }
    /// <summary>
    /// Always true in this stub, whatever the position or range, where the game looks for ground
    /// below the point.
    /// </summary>
    public bool CheckGroundBelow(Vector2 pos, float range) => true;
    void Update() { sinceGrounded = isGrounded ? 0 : sinceGrounded + Time.deltaTime; }
}

public class WeaponHandler : MonoBehaviour { public Gun gun; public bool isAttacking; }
public class StunHandler : MonoBehaviour
{
    public float stunTime; public bool IsStunned() => stunTime > 0;
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddStun(float time) { stunTime = Math.Max(stunTime, time); }
    void Update() { stunTime = Math.Max(0, stunTime - Time.deltaTime); }
}
public class PlayerCollision : MonoBehaviour
{
    public Action<Vector2, Vector2, Player> collideWithPlayerAction;
    int ignoreWallFrames;
    public void IgnoreWallForFrames(int frames) { ignoreWallFrames = frames; }
    void FixedUpdate() { if (ignoreWallFrames > 0) ignoreWallFrames--; }
}

public class HealthHandler : MonoBehaviour
{
    CharacterData data => GetComponent<CharacterData>();
    public float regeneration, flyingFor;
    public bool isRespawning;
    public Action delayedReviveAction, reviveAction;
    public Action<Vector2, bool> takeDamageAction;
    /// <summary>Damage arrives here; a block that is up stops it unless ignoreBlock.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool healthRemoval = false, bool lethal = true, bool ignoreBlock = false)
    {
        if (data.dead || damage == Vector2.zero) return;
        if (!ignoreBlock && data.block && data.block.IsBlocking()) { data.block.blockedDamage += damage.magnitude; data.block.BlockAction?.Invoke(BlockTrigger.BlockTriggerType.Default); return; }
        TakeDamage(damage, position, blinkColor, damagingWeapon, damagingPlayer, lethal, ignoreBlock);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false) => TakeDamage(damage, position, Color.white, damagingWeapon, damagingPlayer, lethal, ignoreBlock);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(Vector2 damage, Vector2 position, Color dmgColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false) => CallTakeDamage(damage, position, damagingWeapon, damagingPlayer, lethal);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
    {
        if (data.dead) return;
        float amount = damage.magnitude;
        data.health -= amount; if (damagingPlayer) damagingPlayer.data.lastDamagedPlayer = data.player;
        takeDamageAction?.Invoke(damage, lethal);
        if (data.health <= 0 && lethal) { data.health = 0; RPCA_Die(damage); }
        else if (data.health <= 0) data.health = 1;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float amount) { if (!data.dead) data.health = Math.Min(data.maxHealth, data.health + amount); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die(Vector2 deathDirection) { if (data.dead) return; if (data.stats.remainingRespawns > 0) { data.stats.remainingRespawns--; data.health = data.maxHealth; return; } data.dead = true; data.isPlaying = false; if (GM_ArmsRace.instance) GM_ArmsRace.instance.PlayerDied(data.player, PlayerManager.instance.players.Count(p => p && !p.data.dead)); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive(bool isFullRevive = true) { data.dead = false; data.isPlaying = true; data.health = data.maxHealth; if (isFullRevive) data.stats.remainingRespawns = data.stats.respawns; reviveAction?.Invoke(); }
    public void CallTakeForce(Vector2 force, ForceMode2D mode = ForceMode2D.Impulse, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f) => data.playerVel.velocity += force / data.playerVel.mass;
    public void TakeForce(Vector2 force, ForceMode2D mode = ForceMode2D.Impulse, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f) => CallTakeForce(force, mode, forceIgnoreMass, ignoreBlock, setFlying);
    void Update() { if (!data.dead && regeneration > 0) Heal(regeneration * Time.deltaTime); }
}

public class PlayerVelocity : MonoBehaviour
{
    public Vector2 velocity; public float mass = 100f;
    public Vector2 position { get => transform.position; set => transform.position = value; }
    public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force) => velocity += mode == ForceMode2D.Impulse ? force / mass : force / mass * Time.fixedDeltaTime;
    void FixedUpdate() { transform.position += (Vector3)(velocity * Time.fixedDeltaTime); velocity *= 0.98f; }
}

/// <summary>
/// Only holds values here; the game's Gravity pulls the player down on each physics step.
/// </summary>
public class Gravity : MonoBehaviour { public float gravityForce = 1f, exponent = 1f; }
public class GeneralInput : MonoBehaviour
{
    public Vector3 direction, aimDirection = Vector3.right, lastAimDirection, latestPressedDirection;
    public bool shootWasPressed, shootIsPressed, shootWasReleased, jumpWasPressed, jumpIsPressed;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetInput() { direction = Vector3.zero; shootWasPressed = shootIsPressed = shootWasReleased = jumpWasPressed = jumpIsPressed = false; }
    /// <summary>
    /// Reads nothing in this stub, so direction and the shoot and jump flags change only when other
    /// code sets them. In the game, this Update turns the player's controls into these fields.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }
}

public partial class CharacterStatModifiers : MonoBehaviour
{
    public float movementSpeed = 1f, jump = 1f, health = 1f, sizeMultiplier = 1f, lifeSteal, regen, slow, slowSlow, secondsToTakeDamageOver, gravity = 1f, attackSpeedMultiplier = 1f;
    public int respawns, remainingRespawns, numberOfJumps;
    public bool refreshOnDamage, automaticReload = true;
    public List<GameObject> objectsAddedToPlayer = new List<GameObject>();
    public Action<Vector2, bool> DealtDamageAction, WasDealtDamageAction;
    public Action<int> OnReloadDoneAction, OutOfAmmpAction;
    /// <summary>Applies the size multiplier to the character, as the game does after a stat change.</summary>
    public void WasUpdated() { transform.localScale = Vector3.one * sizeMultiplier; }
    public void ResetStats() { movementSpeed = jump = health = sizeMultiplier = gravity = 1f; lifeSteal = regen = slow = 0; respawns = remainingRespawns = 0; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DealtDamage(Vector2 damage, bool selfDamage, Player damagedPlayer = null) => DealtDamageAction?.Invoke(damage, selfDamage);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WasDealtDamage(Vector2 damage, bool selfDamage) => WasDealtDamageAction?.Invoke(damage, selfDamage);
    public void AddSlowAddative(float slowToAdd, float maxValue = 1f, bool isFastSlow = false) { slow = Math.Min(maxValue, slow + slowToAdd); }
    public void RPCA_AddSlow(float slowToAdd, bool isFastSlow = false) => AddSlowAddative(slowToAdd);
}

public class Gun : MonoBehaviour
{
    public Player player;
    public float damage = 1f, projectileSpeed = 1f, reloadTime = 1f, reloadTimeAdd, attackSpeed = 0.3f, spread, evenSpread, recoilMuiltiplier = 1f, projectileSize, knockback = 1f, multiplySpread = 1f, attackSpeedMultiplier = 1f, bodyRecoil, gravity = 1f, drag, size, slow, damageAfterDistanceMultiplier = 1f, timeBetweenBullets, speedMOnBounce = 1f, dmgMOnBounce = 1f, percentageDamage, projectielSimulatonSpeed = 1f, chargeDamageMultiplier = 1f, destroyBulletAfter, unblockable_f;
    public int ammo, numberOfProjectiles = 1, bursts, reflects, smartBounce, randomBounces;
    public bool unblockable, ignoreWalls, lockGunToDefault, dontAllowAutoFire, useCharge, isReloading;
    public Color projectileColor = Color.white;
    public ObjectsToSpawn[] objectsToSpawn = new ObjectsToSpawn[0];
    public ProjectilesToSpawn[] projectiles = new ProjectilesToSpawn[0];
    public Action<GameObject> ShootPojectileAction;
    public Action AttackAction;
    public float sinceAttack = 10f, currentCharge;
    public Holdable holdable;
    public void ResetStats() { damage = projectileSpeed = reloadTime = knockback = multiplySpread = attackSpeedMultiplier = recoilMuiltiplier = 1f; attackSpeed = 0.3f; ammo = 0; objectsToSpawn = new ObjectsToSpawn[0]; }
    public float usedCooldown { [MethodImpl(MethodImplOptions.NoInlining)] get => attackSpeed * attackSpeedMultiplier; }
    public bool IsReady(float readuIn = 0f) => sinceAttack >= usedCooldown - readuIn;
    /// <summary>Fires one projectile (per numberOfProjectiles) along the aim, as pulling the trigger does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Attack(float charge, bool forceAttack = false, float damageM = 1f, float recoilMultiplier = 1f, bool useAmmo = true)
    {
        if (!forceAttack && !IsReady()) return false;
        var ammoComponent = GetComponent<GunAmmo>(); if (useAmmo && ammoComponent && !ammoComponent.Use()) return false;
        sinceAttack = 0; AttackAction?.Invoke();
        Vector3 aim = player ? player.data.aimDirection.normalized : Vector3.right;
        for (int i = 0; i < Math.Max(1, numberOfProjectiles); i++)
        {
            var bullet = new GameObject("Bullet_Base(Clone)") { layer = LayerMask.NameToLayer("Projectile") };
            bullet.transform.position = transform.position + aim * 1.2f; bullet.transform.rotation = Quaternion.LookRotation(aim);
            BulletInit(bullet, Math.Max(1, numberOfProjectiles), damageM, 0f, useAmmo);
            ShootPojectileAction?.Invoke(bullet);
        }
        return true;
    }
    /// <summary>Makes a fired bullet a projectile of this gun.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletInit(GameObject bullet, int usedNumberOfProjectiles, float damageM, float randomSeed, bool useAmmo = true)
    {
        var spawned = bullet.AddComponent<SpawnedAttack>(); spawned.spawner = player; spawned.attackLevel = 1;
        bullet.AddComponent<MoveTransform>(); bullet.AddComponent<ProjectileHit>(); bullet.AddComponent<RayCastTrail>();
        ApplyProjectileStats(bullet, usedNumberOfProjectiles, damageM, randomSeed);
    }
    /// <summary>Gives the projectile this gun's speed, damage, knockback, colour and spawned objects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyProjectileStats(GameObject obj, int numOfProj = 1, float damageM = 1f, float randomSeed = 0f)
    {
        Vector3 aim = player ? player.data.aimDirection.normalized : Vector3.right;
        var move = obj.GetComponent<MoveTransform>(); move.velocity = aim * 55f * projectileSpeed; move.gravity = 30f * gravity;
        var hit = obj.GetComponent<ProjectileHit>(); hit.damage = 55f * damage * damageM; hit.ownPlayer = player; hit.ownWeapon = gameObject; hit.force = 2000f * knockback; hit.projectileColor = projectileColor;
        hit.objectsToSpawn = objectsToSpawn; hit.unblockable = unblockable;
        foreach (var o in objectsToSpawn) if (o?.AddToProjectile) UnityEngine.Object.Instantiate(o.AddToProjectile, obj.transform);
    }
    void Update() { sinceAttack += Time.deltaTime; }
}
public class ProjectilesToSpawn { public GameObject objectToSpawn; public int numberOfSpawns = 1; }
public class Holdable : MonoBehaviour { public Player holder; }

public class GunAmmo : MonoBehaviour
{
    public int maxAmmo = 3, currentAmmo = 3; public float reloadTime = 2f, reloadTimeMultiplier = 1f, reloadTimeAdd, ammoReg;
    float reloadAt = -1f;
    Gun gun => GetComponent<Gun>();
    public bool Use() { if (currentAmmo <= 0) return false; currentAmmo--; if (currentAmmo <= 0) reloadAt = Time.time + ReloadTime(); return true; }
    public float ReloadTime() => (reloadTime + reloadTimeAdd + gun.reloadTimeAdd) * reloadTimeMultiplier * gun.reloadTime;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReloadAmmo(bool playSound = true) { currentAmmo = maxAmmo + gun.ammo; reloadAt = -1f; gun.isReloading = false; gun.player?.data.stats.OnReloadDoneAction?.Invoke(currentAmmo); }
    void Update() { if (reloadAt >= 0 && Time.time >= reloadAt) ReloadAmmo(); }
}

public class Block : MonoBehaviour
{
    public float cdMultiplier = 1f, cdAdd, cooldown = 4f, counter = 10f, sinceBlock = 10f, blockedDamage, forceToAdd, forceToAddUp, healing;
    public int additionalBlocks;
    public bool blockedThisFrame, delayOtherActions;
    public List<GameObject> objectsToSpawn = new List<GameObject>();
    public Action<BlockTrigger.BlockTriggerType> BlockAction, BlockActionEarly, FirstBlockActionThatDelaysOthers, SuperFirstBlockAction, BlockRechargeAction;
    /// <summary>Called when a projectile is stopped by this block.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void blocked(GameObject projectile, Vector3 forward, Vector3 hitPos) { blockedThisFrame = true; }
    public Collider2D collider => GetComponent<Collider2D>();
    public Vector3 point => transform.position;
    public void ResetStats() { cdMultiplier = 1f; cdAdd = 0; additionalBlocks = 0; objectsToSpawn.Clear(); }
    public bool IsBlocking() => sinceBlock < 0.3f;
    public bool IsOnCD() => counter < Cooldown();
    public float Cooldown() => (cooldown + cdAdd) * cdMultiplier;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryBlock() { if (IsOnCD()) return; RPCA_DoBlock(true); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoBlock(bool firstBlock, bool dontSetCD = false, BlockTrigger.BlockTriggerType triggerType = BlockTrigger.BlockTriggerType.Default, Vector3 useBlockPos = default, bool onlyBlockEffects = false)
    {
        if (firstBlock) { SuperFirstBlockAction?.Invoke(triggerType); FirstBlockActionThatDelaysOthers?.Invoke(triggerType); }
        BlockActionEarly?.Invoke(triggerType); sinceBlock = 0; if (!dontSetCD) counter = 0; BlockAction?.Invoke(triggerType);
        foreach (var o in objectsToSpawn.ToArray()) if (o) UnityEngine.Object.Instantiate(o, transform.position, Quaternion.identity);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallDoBlock(bool firstBlock, bool dontSetCD = false, BlockTrigger.BlockTriggerType triggerType = BlockTrigger.BlockTriggerType.Default, Vector3 useBlockPos = default, bool onlyBlockEffects = false) => RPCA_DoBlock(firstBlock, dontSetCD, triggerType, useBlockPos, onlyBlockEffects);
    public void SetColor(Color c) { }
    public void ShowStatusEffectBlock() { }
    void Update() { counter += Time.deltaTime; sinceBlock += Time.deltaTime; }
}
public class BlockTrigger : MonoBehaviour { public enum BlockTriggerType { Default, Echo, Empower, ShieldCharge, None } }

public class CardInfo : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare }
    public string cardName = "", cardDestription = "";
    public CardInfoStat[] cardStats = new CardInfoStat[0];
    public Rarity rarity; public CardThemeColor.CardThemeColorType colorTheme; public GameObject cardArt; public CardInfo sourceCard;
    public bool allowMultiple = true;
    public CardCategory[] categories = new CardCategory[0], blacklistedCategories = new CardCategory[0];
    public CardInfo GetComponent_Self => this;
}
public class CardCategory : ScriptableObject { }
public class CardInfoStat { public bool positive; public string amount = "", stat = ""; public CardInfoStat.SimpleAmount simepleAmount; public enum SimpleAmount { notAssigned, aLittleBitOf, Some, aLotOf } }
public class CardThemeColor { public enum CardThemeColorType { DestructiveRed, FirepowerYellow, DefensiveBlue, TechWhite, EvilPurple, PoisonGreen, NatureBrown, ColdBlue, MagicPink } public CardThemeColorType themeType; public Color bgColor, targetColor; }

/// <summary>Applies a card's stat components to the picking player, then the card's own OnAddCard.</summary>
public class ApplyCardStats : MonoBehaviour
{
    public Player playerToUpgrade;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStats()
    {
        var p = playerToUpgrade; if (!p) return;
        var card = GetComponent<CardInfo>(); var d = p.data; var g = GetComponent<Gun>(); var s = GetComponent<CharacterStatModifiers>(); var b = GetComponent<Block>();
        var pg = d.weaponHandler.gun; var ammo = pg.GetComponent<GunAmmo>();
        if (g) { pg.damage *= g.damage; pg.projectileSpeed *= g.projectileSpeed; pg.reloadTime *= g.reloadTime; pg.attackSpeed *= g.attackSpeed; pg.knockback *= g.knockback; pg.recoilMuiltiplier *= g.recoilMuiltiplier; pg.spread += g.spread; pg.multiplySpread *= g.multiplySpread; pg.projectileSize += g.projectileSize; pg.ammo += g.ammo; pg.numberOfProjectiles += g.numberOfProjectiles - 1; pg.objectsToSpawn = pg.objectsToSpawn.Concat(g.objectsToSpawn).ToArray(); ammo.maxAmmo = Math.Max(1, ammo.maxAmmo + g.ammo); }
        if (s) { d.stats.movementSpeed *= s.movementSpeed; d.stats.jump *= s.jump; d.stats.sizeMultiplier *= s.sizeMultiplier; d.stats.lifeSteal += s.lifeSteal; d.stats.regen += s.regen; d.stats.respawns += s.respawns; d.maxHealth *= s.health; d.health *= s.health; d.stats.health *= s.health; d.healthHandler.regeneration += s.regen; }
        if (b) { d.block.cdMultiplier *= b.cdMultiplier; d.block.cdAdd += b.cdAdd; d.block.additionalBlocks += b.additionalBlocks; d.block.objectsToSpawn.AddRange(b.objectsToSpawn); }
        d.currentCards.Add(card.sourceCard ? card.sourceCard : card);
        GetComponent<CustomCard>()?.OnAddCard(p, pg, ammo, d, d.healthHandler, p.GetComponent<Gravity>(), d.block, d.stats);
    }
}

/// <summary>The card pick: offers drawn cards to the picking player and applies the chosen one.</summary>
public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public CardInfo[] cards = new CardInfo[0];
    public bool IsPicking;
    public int pickrID = -1;
    public enum PickerType { Team, Player }
    PickerType pickerType = PickerType.Player;
    List<GameObject> spawnedCards = new List<GameObject>();
    public Player PickingPlayer => PlayerManager.instance ? PlayerManager.instance.GetPlayerWithID(pickrID) : null;
    void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    GameObject GetRanomCard() => ModdingDraw(cards.Concat(CustomCard.cards).Where(c => c).Distinct().ToArray());
    /// <summary>ModdingUtils takes over the draw, as its patch of GetRanomCard does in the game.</summary>
    public static Func<CardInfo[], GameObject> Draw;
    static GameObject ModdingDraw(CardInfo[] pool) => Draw != null ? Draw(pool) : pool.Length == 0 ? null : pool[UnityEngine.Random.Range(0, pool.Length)].gameObject;
    /// <summary>Draws the cards offered to a player, as a pick round does.</summary>
    public List<CardInfo> Offer(Player picker, int count)
    {
        pickrID = picker.playerID; IsPicking = true; var offered = new List<CardInfo>();
        for (int i = 0; i < count * 20 && offered.Count < count; i++) { var c = GetRanomCard()?.GetComponent<CardInfo>(); if (c && !offered.Contains(c)) offered.Add(c); }
        spawnedCards = offered.Select(c => c.gameObject).ToList(); IsPicking = false; return offered;
    }
    /// <summary>Gives the card to the player, as picking it does.</summary>
    public static void Give(Player player, CardInfo card)
    {
        var copy = UnityEngine.Object.Instantiate(card.gameObject); copy.SetActive(true);
        var info = copy.GetComponent<CardInfo>(); info.sourceCard = card;
        var apply = copy.GetComponent<ApplyCardStats>(); apply.playerToUpgrade = player; apply.ApplyStats();
    }
}

public class ObjectsToSpawn
{
    public enum SpawnOn { all, player, notPlayer }
    public GameObject effect, AddToProjectile;
    public SpawnOn spawnOn; public bool spawnAsChild, normalOffset; public int numberOfSpawns = 1; public float scaleFromDamage, scaleStackM = 1f; public bool stacks;
    /// <summary>Spawns the descriptor's effect at the hit point, numberOfSpawns times, unless its SpawnOn rule excludes the hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject[] SpawnObject(Transform spawnerTransform, HitInfo hit, ObjectsToSpawn objectToSpawn, HealthHandler playerHealth, PlayerSkin playerSkins, float damage = 55f, SpawnedAttack spawnedAttack = null, bool wasBlocked = false)
    {
        if (!objectToSpawn.effect || (objectToSpawn.spawnOn == SpawnOn.player && !playerHealth) || (objectToSpawn.spawnOn == SpawnOn.notPlayer && playerHealth)) return new GameObject[0];
        var spawned = new GameObject[Math.Max(1, objectToSpawn.numberOfSpawns)];
        for (int i = 0; i < spawned.Length; i++)
            spawned[i] = objectToSpawn.spawnAsChild && hit.transform ? UnityEngine.Object.Instantiate(objectToSpawn.effect, hit.transform) : UnityEngine.Object.Instantiate(objectToSpawn.effect, hit.point, Quaternion.identity);
        return spawned;
    }
}
public class HitInfo { public Vector2 point, normal; public Collider2D collider; public Transform transform; public Rigidbody2D rigidbody; }

public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity; public float gravity = 30f, drag, multiplier = 1f, distanceTravelled; public int simulateGravity;
    void Update()
    {
        Vector3 step = velocity * Time.deltaTime * multiplier; velocity += Vector3.down * gravity * Time.deltaTime;
        var hit = Physics2D.Raycast(transform.position, step, step.magnitude);
        if (hit && hit.transform != (GetComponent<ProjectileHit>()?.ownPlayer ? GetComponent<ProjectileHit>().ownPlayer.transform : null)) { transform.position = hit.point; GetComponent<ProjectileHit>()?.Hit(new HitInfo { point = hit.point, normal = hit.normal, collider = hit.collider, transform = hit.transform }); return; }
        transform.position += step; distanceTravelled += step.magnitude;
        if (distanceTravelled > 300f) Destroy(gameObject);
    }
}

public class ProjectileHit : MonoBehaviour
{
    public float damage = 55f, force, percentageDamage, dealDamageMultiplierr = 1f, sinceReflect = 10f;
    public Player ownPlayer; public GameObject ownWeapon; public Color projectileColor = Color.white;
    public bool isAllowedToSpawnObjects = true, unblockable, fullSelfDamage;
    public List<HealthHandler> playersHit = new List<HealthHandler>();
    public Action<HitInfo> hitAction; public Action deathAction;
    public ObjectsToSpawn[] objectsToSpawn = new ObjectsToSpawn[0];
    /// <summary>A projectile that reaches a player damages it, or is blocked; at a wall it ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(HitInfo hit, bool forceCall = false)
    {
        var target = hit.transform ? hit.transform.GetComponentInParent<HealthHandler>() : null;
        hitAction?.Invoke(hit);
        if (isAllowedToSpawnObjects) foreach (var o in objectsToSpawn) if (o != null) ObjectsToSpawn.SpawnObject(transform, hit, o, target, null, damage, GetComponent<SpawnedAttack>(), false);
        var bounce = GetComponentInChildren<BounceEffectRetarget>();
        if (bounce && !target) { var next = bounce.FindTarget(hit); var move = GetComponent<MoveTransform>(); if (next && move) { move.velocity = ((Vector2)next.transform.position - hit.point).normalized * move.velocity.magnitude; transform.position = hit.point + hit.normal * 0.1f; playersHit.Clear(); return; } }
        if (target && !playersHit.Contains(target))
        {
            playersHit.Add(target); var data = target.GetComponent<CharacterData>();
            if (data.block.IsBlocking() && !unblockable) { data.block.blockedDamage += damage; data.block.BlockAction?.Invoke(BlockTrigger.BlockTriggerType.Default); data.block.blocked(gameObject, GetComponent<MoveTransform>() ? GetComponent<MoveTransform>().velocity : Vector3.zero, hit.point); }
            else { Vector2 dir = ((Vector2)GetComponent<MoveTransform>().velocity).normalized; target.CallTakeDamage(dir * damage * dealDamageMultiplierr, hit.point, ownWeapon, ownPlayer); ownPlayer?.data.stats.DealtDamage(dir * damage, false, data.player); }
        }
        deathAction?.Invoke(); DestroyMe();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void DestroyMe() { Destroy(gameObject); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoHit(Vector2 hitPoint, Vector2 hitNormal, Vector2 vel, int viewID = -1, int colliderID = -1, bool wasBlocked = false) { }
    public void AddHitAction(Action a) => hitAction += _ => a();
}
public class RayCastTrail : MonoBehaviour
{
    public LayerMask mask; public float size, extraSize; public int teamID;
    Vector3 lastPos;
    void Start() { lastPos = transform.position; }
    /// <summary>
    /// Empty in this stub; MoveTransform's raycast finds projectile hits instead of this trail.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void MoveRay() { }
    /// <summary>Follows the round: lastPos is where it stood the frame before.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void Update() { MoveRay(); lastPos = transform.position; }
}
public class SpawnedAttack : MonoBehaviour { public Player spawner; public int attackLevel; public float attackID; public bool IsMine() => !spawner || spawner.data.view.IsMine; public void SetColor(Color c) { } }
public class RayHitEffect : MonoBehaviour { }
public class SyncProjectile : MonoBehaviour { public bool active = true; }
public class ChildRPC : MonoBehaviour
{
    public Dictionary<string, Action<Vector2, Vector2, int>> childRPCsVector2Vector2Int = new Dictionary<string, Action<Vector2, Vector2, int>>();
    public void CallFunction(string key, Vector2 a, Vector2 b, int c) { if (childRPCsVector2Vector2Int.TryGetValue(key, out var f)) f(a, b, c); }
}
public class ForceMultiplier : MonoBehaviour { public float multiplier = 1f; }
public class Collider : Component { public bool enabled { get; set; } = true; }
public class Holding : MonoBehaviour { public Holdable holdable; }
public class HoldingObject : MonoBehaviour
{
    public Holding holder; public Player player;
    /// <summary>Keeps the held object at its holder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void Update() { if (holder) transform.position = holder.transform.position; }
}
public class ParticleSystemRenderer : Renderer { public ParticleSystemRenderMode renderMode { get; set; } public float lengthScale { get; set; } = 2f; public float velocityScale { get; set; } }

public class BounceEffectRetarget : MonoBehaviour
{
    /// <summary>The nearest live player to the bounce point, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player FindTarget(HitInfo hit) => PlayerManager.instance.players.Where(p => !p.data.dead).OrderBy(p => ((Vector2)p.transform.position - hit.point).sqrMagnitude).FirstOrDefault();
}
/// <summary>
/// Does nothing in this stub, while the game's card bar removes the cards it shows.
/// </summary>
public class CardBar : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void ClearBar() { } }
public class CardInfoDisplayer : MonoBehaviour
{
    public string shown = "";
    [MethodImpl(MethodImplOptions.NoInlining)] public void DrawCard(CardInfoStat[] stats, string cardName, string description = "", Sprite image = null, bool charge = false) { shown = cardName + ": " + description; }
}
public class CardVisuals : MonoBehaviour { public bool isSelected; [MethodImpl(MethodImplOptions.NoInlining)] void Start() { isSelected = false; } [MethodImpl(MethodImplOptions.NoInlining)] public void ChangeSelected(bool selected) { isSelected = selected; } }
public class CharacterCreatorItemLoader : MonoBehaviour
{
    public static CharacterCreatorItemLoader instance;
    public CharacterItem[] eyes = new CharacterItem[0], mouths = new CharacterItem[0], accessories = new CharacterItem[0];
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { instance = this; }
    public void UpdateItems(CharacterItemType type, CharacterItem[] items) { if (type == CharacterItemType.Eyes) eyes = items; else if (type == CharacterItemType.Mouth) mouths = items; else accessories = items; }
}
public class CharacterItem : MonoBehaviour { public CharacterItemType itemType; public Sprite sprite; public float scale = 1f; }
public enum CharacterItemType { Eyes, Mouth, Detail }
public class CharacterSelectionMenu : MonoBehaviour
{
    public readonly List<Player> joined = new List<Player>();
    [MethodImpl(MethodImplOptions.NoInlining)] public void PlayerJoined(Player joinedPlayer) { joined.Add(joinedPlayer); }
}
public class Empower : MonoBehaviour
{
    Block block; Gun gun; HealthHandler health; public bool empowered; public float dmgMultiplier = 2f;
    /// <summary>A block empowers the next shot; a revive clears it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void Start()
    {
        var data = GetComponentInParent<CharacterData>(); block = data.block; gun = data.weaponHandler.gun; health = data.healthHandler;
        health.reviveAction += ResetEmpower; gun.ShootPojectileAction += Attack; block.BlockAction += Block;
    }
    void ResetEmpower() { empowered = false; }
    void Attack(GameObject projectile) { if (!empowered) return; empowered = false; var hit = projectile.GetComponent<ProjectileHit>(); if (hit) hit.damage *= dmgMultiplier; }
    void Block(BlockTrigger.BlockTriggerType trigger) { empowered = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] void OnDestroy() { if (health) health.reviveAction -= ResetEmpower; if (gun) gun.ShootPojectileAction -= Attack; if (block) block.BlockAction -= Block; }
}
public class EmpowerStopBlockObjectFollow : MonoBehaviour
{
    Block block; bool follow = true;
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { block = GetComponentInParent<Block>(); if (block) block.BlockAction += Stop; }
    void Stop(BlockTrigger.BlockTriggerType trigger) { follow = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] void OnDestroy() { if (block) block.BlockAction -= Stop; }
}
/// <summary>
/// Empty in this stub, so the escape key never opens the game's escape menu and isEscMenu changes
/// only when code sets it.
/// </summary>
public class EscapeMenuHandler : MonoBehaviour { public static bool isEscMenu; [MethodImpl(MethodImplOptions.NoInlining)] void Update() { } }
public class GM_ArmsRace : MonoBehaviour
{
    public static GM_ArmsRace instance;
    bool isTransitioning; PhotonView view; int p1Points, p2Points, p1Rounds, p2Rounds;
    public int pointsToWinRound = 2;
    void Awake() { instance = this; view = GetComponent<PhotonView>(); }
    /// <summary>When one team stands alone it wins the point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDied(Player killedPlayer, int playersAlive)
    {
        var last = PlayerManager.instance.GetLastPlayerAlive();
        if (!last || isTransitioning || !PhotonNetwork.IsMasterClient) return;
        TimeHandler.instance?.DoSlowDown();
        view.RPC("RPCA_NextRound", RpcTarget.All, last.teamID, 1 - last.teamID, p1Points, p2Points, p1Rounds, p2Rounds);
    }
    [PunRPC]
    public void RPCA_NextRound(int winningTeamID, int losingTeamID, int p1Points, int p2Points, int p1Rounds, int p2Rounds)
    {
        if (winningTeamID == 0) p1Points++; else p2Points++;
        if (p1Points >= pointsToWinRound) { p1Rounds++; p1Points = p2Points = 0; }
        if (p2Points >= pointsToWinRound) { p2Rounds++; p1Points = p2Points = 0; }
        this.p1Points = p1Points; this.p2Points = p2Points; this.p1Rounds = p1Rounds; this.p2Rounds = p2Rounds;
        UnboundLib.GameModes.GameModeManager.CurrentHandler?.SetTeamScore(0, new UnboundLib.GameModes.TeamScore(p1Points, p1Rounds));
        UnboundLib.GameModes.GameModeManager.CurrentHandler?.SetTeamScore(1, new UnboundLib.GameModes.TeamScore(p2Points, p2Rounds));
    }
}
public class TimeHandler : MonoBehaviour
{
    public static TimeHandler instance;
    public float baseTimeScale = 1f;
    void Awake() { instance = this; }
    public void DoSlowDown() { Time.timeScale = baseTimeScale * .5f; }
    // The slow motion fades back to the base scale over half a second of real time.
    void Update() { Time.timeScale = Mathf.Min(baseTimeScale, Time.timeScale + Time.unscaledDeltaTime); }
}
public class MainCam : MonoBehaviour { public static MainCam instance; public Camera cam; void Awake() { instance = this; cam = GetComponent<Camera>(); } }
public static class Optionshandler { public static bool lockMouse; }
public class GamefeelManager : MonoBehaviour { public static Vector2 lastShake; public static void GameFeel(Vector2 shake) { lastShake = shake; } }
public class RayHitDrill : MonoBehaviour { }
public class TrickShot : MonoBehaviour { }
public class ReflectEvent : MonoBehaviour { }
public class GM_Test : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void PlayerDied(Player killedPlayer, int playersAlive) { } }
public class MenuControllerHandler : MonoBehaviour
{
    public enum MenuControl { Mouse, Controller, Unassigned } public static MenuControl menuControl;
    /// <summary>Any mouse click hands the menus to the mouse.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void Update() { if (Input.GetMouseButtonDown(0)) menuControl = MenuControl.Mouse; }
}
public class OutOfBoundsHandler : MonoBehaviour { CharacterData data; [MethodImpl(MethodImplOptions.NoInlining)] void Start() { data = GetComponentInParent<CharacterData>(); } }
public class PlayerAssigner : MonoBehaviour { public static PlayerAssigner instance; List<CharacterData> players = new List<CharacterData>(); void Awake() { instance = this; } }
public class PlayerSkin : MonoBehaviour { public Color color, backgroundColor, winText, particleEffect; }
public class ReloadTigger : MonoBehaviour
{
    public UnityEngine.Events.UnityEvent reloadDoneEvent = new UnityEngine.Events.UnityEvent(), outOfAmmoEvent = new UnityEngine.Events.UnityEvent();
    CharacterStatModifiers stats;
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { stats = GetComponentInParent<CharacterStatModifiers>(); stats.OnReloadDoneAction += OnReloadDone; stats.OutOfAmmpAction += OnOutOfAmmo; }
    [MethodImpl(MethodImplOptions.NoInlining)] void OnDestroy() { if (stats) { stats.OnReloadDoneAction -= OnReloadDone; stats.OutOfAmmpAction -= OnOutOfAmmo; } }
    void OnReloadDone(int ammo) => reloadDoneEvent.Invoke();
    void OnOutOfAmmo(int ammo) => outOfAmmoEvent.Invoke();
}
public class RemoteControl : MonoBehaviour
{
    public float rotateSpeed = 200f;
    MoveTransform move; SpawnedAttack attack;
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { move = GetComponentInParent<MoveTransform>(); attack = GetComponentInParent<SpawnedAttack>(); }
    /// <summary>Steers the round toward the mouse, as the owner aims it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] void Update()
    {
        if (!move || !MainCam.instance || !MainCam.instance.cam) return;
        Vector3 aim = MainCam.instance.cam.ScreenToWorldPoint(Input.mousePosition) - transform.position;
        move.velocity = Vector3.RotateTowards(move.velocity, aim.normalized * move.velocity.magnitude, rotateSpeed * Mathf.Deg2Rad * Time.deltaTime, 0f);
    }
}
public class ShieldCharge : MonoBehaviour
{
    CharacterData data; Block block; ChildRPC rpc; PlayerCollision collision;
    public float damagePerLevel = 25f;
    [MethodImpl(MethodImplOptions.NoInlining)] void Start()
    {
        data = GetComponentInParent<CharacterData>(); block = GetComponentInParent<Block>(); rpc = GetComponentInParent<ChildRPC>();
        collision = data ? data.GetComponent<PlayerCollision>() : null;
        if (collision) collision.collideWithPlayerAction += Collide;
        if (block) block.SuperFirstBlockAction += DoBlock;
        if (rpc) rpc.childRPCsVector2Vector2Int["ShieldChargeCollide"] = RPCA_Collide;
    }
    public void DoBlock(BlockTrigger.BlockTriggerType trigger) { if (data) data.playerVel.velocity += (Vector2)data.aimDirection * 30f; }
    public void Collide(Vector2 point, Vector2 normal, Player other) { if (rpc) rpc.CallFunction("ShieldChargeCollide", point, normal, other.playerID); }
    [MethodImpl(MethodImplOptions.NoInlining)] void RPCA_Collide(Vector2 point, Vector2 normal, int playerID)
    {
        var other = PlayerManager.instance.GetPlayerWithID(playerID);
        if (other) other.data.healthHandler.TakeDamage(normal * -damagePerLevel, point, null, data ? data.player : null);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void OnDestroy()
    {
        if (collision) collision.collideWithPlayerAction -= Collide;
        if (block) block.SuperFirstBlockAction -= DoBlock;
        if (rpc) rpc.childRPCsVector2Vector2Int.Remove("ShieldChargeCollide");
    }
}
public class StunPlayer : MonoBehaviour
{
    public enum TargetPlayer { OtherPlayer, Parent }
    public TargetPlayer targetPlayer;
    public float time = .5f;
    Player target;
    /// <summary>Stuns the chosen player; with no target yet it picks by targetPlayer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void Go()
    {
        var source = GetComponentInParent<Player>();
        if (!target) target = targetPlayer == TargetPlayer.Parent ? source : PlayerManager.instance.GetOtherPlayer(source);
        if (target) target.data.stunHandler.AddStun(time);
    }
}
public class Thruster : MonoBehaviour
{
    public float force = 10000f;
    Rigidbody2D body;
    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { body = GetComponentInParent<Rigidbody2D>(); }
    void FixedUpdate() { if (body) body.AddForce(transform.forward * force * Time.fixedDeltaTime); }
}
