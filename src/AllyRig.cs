using UnityEngine; using System.Linq;
namespace CyroTix;
internal sealed class AllyRig
{
static Sprite disc,plate,fang;static Texture2D baked;
readonly Transform root,gear,gun,forearm,rearArm,eyes,tail,feet,elbow,supportHand;readonly Transform[] pupils=new Transform[2];readonly SpriteRenderer skin;readonly float size;readonly AllyKind kind;float flash;readonly Color skinColor;
/// <summary>
/// Baking happens on first use and again after Dispose destroys the sprites. Size is the diameter.
/// The owner's "Circe" ball sprite is reused when found, otherwise disc.
/// </summary>
internal static AllyRig Build(Transform parent,AllyKind kind,float radius,Player owner){if(!disc)Bake();var body=owner.GetComponentsInChildren<SpriteRenderer>(true).FirstOrDefault(r=>r.name=="Ball"&&r.sprite&&r.sprite.name=="Circe");return new AllyRig(parent,kind,radius*2,body?body.sprite:disc);}
AllyRig(Transform parent,AllyKind type,float size,Sprite bodySprite)
{kind=type;this.size=size;Color vis=new(.07f,.07f,.095f),base_,trim,shadow;switch(kind){case AllyKind.Krieg:skinColor=new(.26f,.31f,.34f);base_=new(.42f,.51f,.57f);trim=new(.24f,.28f,.31f);shadow=new(.93f,.78f,.59f);break;case AllyKind.Cadian:skinColor=new(.5f,.58f,.28f);base_=new(.69f,.71f,.35f);trim=new(.29f,.36f,.19f);shadow=new(.91f,.87f,.62f);break;case AllyKind.Gaunt:skinColor=new(.77f,.6f,.63f);base_=new(.39f,.21f,.51f);trim=new(.62f,.36f,.6f);shadow=new(1,.38f,.72f);break;case AllyKind.Immortal:case AllyKind.Lychguard:skinColor=new(.46f,.55f,.51f);base_=new(.71f,.66f,.37f);trim=new(.28f,.39f,.34f);shadow=new(.37f,1,.44f);break;case AllyKind.Marine:skinColor=new(.18f,.38f,.73f);base_=new(.88f,.65f,.32f);trim=new(.19f,.28f,.55f);shadow=new(1,.33f,.24f);break;case AllyKind.Nob:skinColor=new(.38f,.68f,.25f);base_=new(.69f,.59f,.4f);trim=new(.33f,.39f,.31f);shadow=new(.91f,.81f,.43f);break;case AllyKind.GunDrone:case AllyKind.ShieldDrone:skinColor=new(.8f,.79f,.7f);base_=new(.92f,.51f,.26f);trim=new(.33f,.37f,.43f);shadow=new(.28f,.82f,1);break;default:skinColor=new(.63f,.28f,.23f);base_=new(.89f,.62f,.39f);trim=new(.39f,.32f,.33f);shadow=new(1,.3f,.22f);break;}bool mech=kind==AllyKind.GunDrone||kind==AllyKind.ShieldDrone;
root=Joint(parent,"Animated body",0,0);gear=Joint(root,"Facing and equipment",0,0);
skin=Part(root,"Round body",mech?disc:bodySprite,0,0,size,size*(mech?.73f:1f),skinColor,20);
Part(root,"Body highlight",disc,-.13f*size,.13f*size,.46f*size,.38f*size,Color.Lerp(skinColor,Color.white,.2f),21);
feet=Joint(root,"Feet or thrusters",0,-size*.36f);Part(feet,"Left foot",disc,-.21f*size,-.06f*size,.3f*size,.18f*size,trim,19);Part(feet,"Right foot",disc,.2f*size,-.06f*size,.3f*size,.18f*size,trim,21);
if(mech){Part(feet,"Ion exhaust",disc,0,-.085f*size,.46f*size,.13f*size,shadow,19);Part(gear,"Armored saucer",disc,0,.16f*size,size*1.28f,size*.4f,base_,24);}
else{Part(gear,"Helmet shell",disc,0,.3f*size,size*.92f,size*.46f,trim,23);Part(gear,"Helmet trim",plate,0,.25f*size,size*.92f,size*.11f,base_,24);Part(gear,"Chest plate",disc,0,-.26f*size,size*.62f,size*.32f,trim,22);Part(gear,"Unit emblem",fang,-.03f*size,-.24f*size,.15f*size,.14f*size,base_,24);if(kind==AllyKind.Krieg||kind==AllyKind.Marine||kind==AllyKind.Kastelan){Part(gear,"Backpack",plate,-.44f*size,-.03f*size,.27f*size,.48f*size,trim,19);Part(gear,"Helmet vent",plate,-.23f*size,.4f*size,.23f*size,.075f*size,base_,25);}}
if(kind==AllyKind.Krieg){var lapel=Part(gear,"Greatcoat lapel",plate,-.11f*size,-.28f*size,.13f*size,.33f*size,base_,24);lapel.transform.localRotation=Quaternion.Euler(0,0,24);Part(gear,"Greatcoat hem",plate,-.2f*size,-.48f*size,.43f*size,.14f*size,trim,22);}
// The pupil transforms are kept because Pose moves them every frame.
eyes=Joint(gear,"Eyes and aim",.08f*size,.12f*size);for(int i=0;i<2;i++){float x=(-.17f+i*.26f)*size;Part(eyes,"Eye socket",disc,x,0,.24f*size,.21f*size,vis,26);Part(eyes,"Eye",disc,x+.023f*size,.012f*size,.16f*size,.16f*size,shadow,27);pupils[i]=Part(eyes,"Pupil",disc,x+.045f*size,.014f*size,.064f*size,.077f*size,vis,28).transform;}
if(kind==AllyKind.Krieg||kind==AllyKind.Marine){Part(gear,"Respirator",plate,.14f*size,-.1f*size,.44f*size,.23f*size,vis,25);Part(gear,"Filter",disc,.23f*size,-.17f*size,.19f*size,.21f*size,base_,26);Part(gear,"Intake",disc,.23f*size,-.17f*size,.11f*size,.13f*size,trim,27);}
if(kind==AllyKind.Nob)for(int t=0;t<2;t++)Part(gear,"Tusk",fang,(-.11f+.39f*t)*size,-.13f*size,.13f*size,.23f*size,new(.93f,.85f,.66f),27);
tail=Joint(gear,"Tail or aerial",-size*.34f,-size*.12f);
if(kind==AllyKind.Gaunt){for(int seg=0;seg<3;seg++)Part(tail,"Tail segment",disc,-size*(.18f+seg*.14f),-seg*.041f*size,(.36f-seg*.07f)*size,(.23f-seg*.05f)*size,base_,19);for(int ridge=0;ridge<3;ridge++)Part(gear,"Chitin ridge",fang,(-.3f+.19f*ridge)*size,.41f*size,.16f*size,.32f*size,base_,25);}
else if(mech)Part(tail,"Flight antenna",plate,-size*.23f,size*.28f,.44f*size,.045f*size,trim,22);
rearArm=Joint(gear,"Rear articulated arm",-.15f*size,-.17f*size);forearm=Joint(gear,"Forward articulated arm",.1f*size,-.16f*size);
Part(rearArm,"Arm",disc,.03f*size,0,.35f*size,.23f*size,trim,22);
Part(forearm,"Upper arm",disc,.105f*size,0,.3f*size,.24f*size,base_,27);
elbow=Joint(forearm,"Moving elbow",.2f*size,0);Part(elbow,"Lower arm",disc,.07f*size,0,.25f*size,.18f*size,base_,28);
supportHand=Joint(gear,"Support hand",0,0);Part(supportHand,"Glove",disc,0,0,.16f*size,.15f*size,trim,31);
if(kind==AllyKind.Marine||kind==AllyKind.Nob||kind==AllyKind.Kastelan)Part(forearm,"Armored pauldron",disc,.015f*size,.08f*size,.37f*size,.31f*size,skinColor,29);
if(kind==AllyKind.Lychguard||kind==AllyKind.ShieldDrone){Part(rearArm,"Shield",disc,.03f*size,.04f*size,.35f*size,.59f*size,base_,28);Part(rearArm,"Shield inlay",disc,.04f*size,.04f*size,.22f*size,.43f*size,shadow,29);}
gun=Joint(elbow,"Weapon grip",.11f*size,.025f*size);
if(kind==AllyKind.Gaunt||kind==AllyKind.Lychguard||kind==AllyKind.Nob)for(int k=0;k<(kind==AllyKind.Lychguard?1:2);k++)Part(gun,"Blade or claw",fang,.24f*size,-(.04f+k*.12f)*size,.25f*size,.63f*size,shadow,29).transform.localRotation=Quaternion.Euler(0,0,-65+k*24);
else if(kind!=AllyKind.ShieldDrone){Part(gun,"Receiver",plate,.13f*size,0,.48f*size,.18f*size,trim,28);Part(gun,"Barrel",plate,.42f*size,.008f*size,.36f*size,.075f*size,vis,29);Part(gun,"Energy cell",plate,.12f*size,.052f*size,.25f*size,.047f*size,shadow,30);if(kind==AllyKind.Krieg)Part(gun,"Bayonet",fang,.63f*size,-.04f*size,.11f*size,.29f*size,base_,29).transform.localRotation=Quaternion.Euler(0,0,-90);}
}
internal void Pose(Vector2 aim,Vector2 move,bool airborne,bool grounded,float spawn,float recoil,float attack)
{
// Cycle speed runs from 6 to 15. Stride reaches 1 at |move.x| about 4.35 and is 0 in the air.
float cycle=Time.time*(6+Mathf.Min(9,Mathf.Abs(move.x)*1.4f)),stride=grounded?Mathf.Min(1,Mathf.Abs(move.x)*.23f):0,bob=grounded?Mathf.Sin(cycle)*.065f*stride:Mathf.Clamp(move.y*.013f,-.12f,.16f);
// Facing is a mirror on gear's x scale. The aim angle uses |aim.x| so arm angles stay in that
// mirrored frame.
root.localScale=new Vector3(spawn*(1-bob),spawn*(1+bob),1);root.localRotation=Quaternion.Euler(0,0,Mathf.Clamp(-move.x*2,-18,18));float side=aim.x>=0?1:-1;gear.localScale=new Vector3(side,1,1);float aimAngle=Mathf.Atan2(aim.y,Mathf.Abs(aim.x))*Mathf.Rad2Deg;
// The support hand is placed in world space from the gun so it follows the gun despite a different
// parent.
forearm.localRotation=Quaternion.Euler(0,0,aimAngle+Mathf.Sin(cycle)*stride*12-attack*39);rearArm.localRotation=Quaternion.Euler(0,0,aimAngle*.48f-Mathf.Sin(cycle)*stride*23+attack*17);elbow.localRotation=Quaternion.Euler(0,0,-aimAngle*.22f+Mathf.Sin(cycle)*stride*13+attack*23);gun.localPosition=new(size*(.11f-recoil*.15f+attack*.14f),size*.025f);gun.localRotation=Quaternion.Euler(0,0,-Mathf.Sin(cycle)*stride*12+recoil*12);supportHand.position=gun.TransformPoint(size*.08f,-size*.055f,0);
// The eyes close for .11 s every 3.2 s. Offsetting by size makes allies of different sizes blink
// at different times.
eyes.localPosition=new(size*.085f+Mathf.Abs(aim.x)*size*.035f,size*(.12f+aim.y*.07f));float blink=Mathf.Repeat(Time.time+size,3.2f)<0.11f?0.2f:1;eyes.localScale=new(1,blink,1);for(int i=0;i<pupils.Length;i++)pupils[i].localPosition=new((-.125f+i*.26f+Mathf.Abs(aim.x)*.022f)*size,(.014f+aim.y*.035f)*size);
// Flash is set .15 s ahead. Times 7 it stays white until about .14 s remain, then fades.
tail.localRotation=Quaternion.Euler(0,0,Mathf.Sin(cycle)*(airborne?10:18)+attack*23);feet.localRotation=Quaternion.Euler(0,0,grounded?Mathf.Sin(cycle)*stride*12:-move.y);float hit=Mathf.Clamp01((flash-Time.time)*7);skin.color=Color.Lerp(skinColor,Color.white,hit);
}
internal void Impact(){flash=Time.time+.15f;}
/// <summary>
/// Four fragments get x speeds -3, -1, 1 and 3 and are destroyed after .46 s.
/// </summary>
internal void Dissolve(Vector2 velocity)
{for(int i=0;i<4;i++){var part=new GameObject("Grimdark armor fragment"){transform={position=root.position,rotation=Quaternion.Euler(0,0,i*55)}};var sprite=part.AddComponent<SpriteRenderer>();sprite.sprite=plate;sprite.sortingOrder=22;sprite.color=skinColor;part.transform.localScale=new Vector3(size*.22f,size*.13f,1);var body=part.AddComponent<Rigidbody2D>();body.gravityScale=2;body.velocity=velocity*.3f+new Vector2((i-1.5f)*2,2.4f+i*.5f);body.angularVelocity=110*(i-1.5f);Object.Destroy(part,.46f);}}
static Transform Joint(Transform parent,string label,float x,float y){var t=new GameObject(label).transform;t.SetParent(parent,false);t.localPosition=new(x,y);return t;}
/// <summary>
/// Scales by the sprite's bounds so the part spans w by h local units. The .01 floor prevents
/// division by zero.
/// </summary>
static SpriteRenderer Part(Transform parent,string label,Sprite image,float x,float y,float w,float h,Color color,int depth){var t=Joint(parent,label,x,y);var size=image.bounds.size;t.localScale=new(w/Mathf.Max(.01f,size.x),h/Mathf.Max(.01f,size.y),1);var r=t.gameObject.AddComponent<SpriteRenderer>();r.sprite=image;r.color=color;r.sortingOrder=depth;return r;}
static void Bake()
{
// Three 64-pixel tiles sit side by side. At 64 pixels per unit each sprite is one unit across,
// which is what Part's scaling assumes.
Sprite Tile(int i)=>Sprite.Create(baked,new Rect(i*64,0,64,64),Vector2.one*.5f,64);baked=new(192,64,TextureFormat.RGBA32,false);
// Pixel centres map to -1..1, so x=0 gives -0.984. d is the shape's distance field. Shade darkens
// from 1 to .39 as d goes from .81 to .96, and alpha fades to zero as d goes from .96 to 1.02.
for(int shape=0;shape<3;shape++){var pix=new Color[64*64];for(int y=0;y<64;y++)for(int x=0;x<64;x++){float px=(x+.5f)/64*2-1,py=(y+.5f)/64*2-1,d=shape==0?new Vector2(px,py).magnitude:shape==1?Mathf.Max(Mathf.Abs(px),Mathf.Abs(py))+Mathf.Max(0,Mathf.Abs(px)+Mathf.Abs(py)-1.45f)*.42f:Mathf.Max(Mathf.Abs(px)*1.45f+py*.61f,Mathf.Abs(py)),m=Mathf.Lerp(1,.39f,Mathf.InverseLerp(.81f,.96f,d));pix[y*64+x]=new Color(m,m,m,Mathf.InverseLerp(1.02f,.96f,d));}baked.SetPixels(shape*64,0,64,64,pix);}
// Apply with true makes the texture unreadable, so the pixels cannot be changed after this.
baked.Apply(false,true);disc=Tile(0);plate=Tile(1);fang=Tile(2);
}
internal static void Dispose(){if(disc)Object.Destroy(disc);if(plate)Object.Destroy(plate);if(fang)Object.Destroy(fang);if(baked)Object.Destroy(baked);}
}
internal static class AllySprites
{
static Texture2D pixel;static Sprite bar;
/// <summary>
/// Built on first use as a 1x1 white sprite at 1 pixel per unit, which gives one world unit.
/// </summary>
internal static Sprite Bar{get{if(bar)return bar;pixel=new Texture2D(1,1);pixel.SetPixel(0,0,Color.white);pixel.Apply();return bar=Sprite.Create(pixel,new Rect(0,0,1,1),Vector2.one*.5f,1);}}
internal static void Dispose(){if(bar)Object.Destroy(bar);if(pixel)Object.Destroy(pixel);}
}
#if ROSTER_ALLIES // AllyShot and this older AllyBulletInterceptor belong to the roster BattleAlly (BattleAlly.2.cs), which stays out; AllyBulletInterceptor.cs is the current interceptor.
public sealed class AllyShot:MonoBehaviour
{
Player owner;Ability hero;Vector2 velocity;float power,until;int point;bool explosive,arcing;Color tint;
/// <summary>
/// The round is spawned locally first and then sent to the other clients. Colour travels as RGB
/// only, so remote trails get alpha 1.
/// </summary>
internal static void Fire(Player player,Ability id,Vector2 from,Vector2 v,float amount,bool explosive,bool arcing,Color color){Spawn(player,id,from,v,amount,explosive,arcing,color);if(Plugin.Online)UnboundLib.NetworkingManager.RPC_Others(typeof(AllyShot),nameof(Receive),Plugin.Point,player.data.view.ViewID,(int)id,from,v,amount,explosive,arcing,new Vector3(color.r,color.g,color.b));}
/// <summary>
/// Drops rounds from another round, from dead shooters, and from the local player, who already
/// spawned theirs in Fire. The negated range tests also reject NaN. Speed must stay under
/// sqrt(1800), about 42.4 units per second.
/// </summary>
[UnboundLib.Networking.UnboundRPC] static void Receive(int point,int view,int id,Vector2 from,Vector2 v,float amount,bool explosive,bool arcing,Vector3 rgb){var shooter=Combat.Find(view);if(!Combat.Active||point!=Plugin.Point||!Combat.Alive(shooter)||Combat.Owns(shooter)||!CombatState.CanSummon((Ability)id)||!(amount>0&&amount<=25)||!(v.sqrMagnitude>0&&v.sqrMagnitude<1800))return;Spawn(shooter,(Ability)id,from,v,amount,explosive,arcing,new(rgb.x,rgb.y,rgb.z));}
static void Spawn(Player player,Ability id,Vector2 from,Vector2 v,float amount,bool explosive,bool arcing,Color color)
{var o=new GameObject("Grimdark allied round"){transform={position=from}};var s=o.AddComponent<AllyShot>();s.owner=player;s.hero=id;s.point=Plugin.Point;s.velocity=v;s.power=amount;s.explosive=explosive;s.arcing=arcing;s.tint=color;s.until=Time.time+.85f;
// Without effects or a material the round gets no trail but still flies and hits.
if(!Plugin.FxEnabled||!HeroVisuals.Material)return;var tr=o.AddComponent<TrailRenderer>();tr.sharedMaterial=HeroVisuals.Material;tr.startColor=color;tr.endColor=new(color.r,color.g,color.b,0);tr.startWidth=explosive?.23f:.105f;tr.endWidth=.01f;tr.time=.12f;tr.minVertexDistance=.04f;tr.sortingOrder=25;}
/// <summary>
/// A timed-out arcing round still explodes where it is, while a straight one simply vanishes. A
/// wall cuts the step short at the contact point.
/// </summary>
void FixedUpdate()
{if(!Combat.Active||point!=Plugin.Point||!Combat.Alive(owner)){Destroy(gameObject);return;}Vector2 from=transform.position;if(Time.time>=until){if(arcing)Impact(from,null);else Destroy(gameObject);return;}if(arcing)velocity+=Vector2.down*17*Time.fixedDeltaTime;Vector2 where=from+velocity*Time.fixedDeltaTime;var block=Combat.FindWall(from,where);if(block.collider)where=block.point;if(BattleAlly.Sweep(owner,from,where,power)){Destroy(gameObject);return;}
// Each player is projected onto this step's path. A fraction from -0.2 to 1.4 allows hits slightly
// behind or past the segment. The squared gap below .49 means within 0.7 units. The nearest such
// player wins.
var near=Combat.Nearby(owner,from,2.3f);Vector2 axis=where-from;Player hit=near.Where(p=>{Vector2 d=(Vector2)p.transform.position-from;float amt=Vector2.Dot(d,axis)/Mathf.Max(.0001f,axis.sqrMagnitude);return amt>=-.2f&&amt<=1.4f&&(d-axis*Mathf.Clamp01(amt)).sqrMagnitude<.49f;}).OrderBy(p=>((Vector2)p.transform.position-from).sqrMagnitude).FirstOrDefault();
if(hit||block.collider)Impact(where,hit);else transform.position=where;}
/// <summary>
/// Only the owning client applies damage; on other clients the round just disappears. A blast hits
/// up to 4 extra players at 72% power, so power 10 deals 7.2 each.
/// </summary>
void Impact(Vector2 where,Player direct){if(Combat.Owns(owner))
{if(direct)Combat.Bonus(owner,direct,power,hero,explosive?5:2,false,false);if(explosive){foreach(var nearby in Combat.Nearby(owner,where,2.2f).Where(p=>p!=direct).Take(4))Combat.Bonus(owner,nearby,power*.72f,hero,6,false,false);HeroVisuals.Emit(hero,where,where+Vector2.right*2.2f,2,.27f);}}Destroy(gameObject);}
}
[HarmonyLib.HarmonyPatch(typeof(RayCastTrail),"Update")]
internal static class AllyBulletInterceptor
{
/// <summary>
/// Bound once to the private DestroyMe so each intercepted round is removed the game's own way.
/// </summary>
static readonly System.Action<ProjectileHit> DestroyRound=HarmonyLib.AccessTools.MethodDelegate<System.Action<ProjectileHit>>(HarmonyLib.AccessTools.Method(typeof(ProjectileHit),"DestroyMe"));
/// <summary>
/// Returning false skips the game's own trail update for this frame, so the round is removed only
/// when an ally stopped it. Every early true leaves vanilla behaviour untouched.
/// </summary>
static bool Prefix(RayCastTrail __instance,Vector3 ___lastPos){if(!Combat.Active||!BattleAlly.Any)return true;var hit=__instance.GetComponent<ProjectileHit>();if(!hit||!Combat.Alive(hit.ownPlayer)||!BattleAlly.Sweep(hit.ownPlayer,___lastPos,__instance.transform.position,hit.damage))return true;DestroyRound(hit);return false;}
}
#endif
