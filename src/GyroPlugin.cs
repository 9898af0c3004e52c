/*
 * Registers a flyable gyro build piece for the game through BepInEx, Jotunn and Harmony. Awake
 * binds the flight, control and camera settings, adds the HUD unless running without graphics,
 * applies every Harmony patch in the assembly and waits for the vanilla prefabs. Register then
 * clones the native cart, strips it down to its networking, piece and wear components and rebuilds
 * it as a physics body with a cargo chest, a native-part model and a Hammer recipe. Two patches
 * suppress the seated player's own movement and combat input and block removal while the gyro is
 * occupied.
 */
using HarmonyLib;
using BepInEx; using BepInEx.Configuration; using Jotunn.Configs; using Jotunn.Entities; using Jotunn.Extensions; using Jotunn.Managers; using Jotunn.Utils;
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using UnityEngine; using UnityEngine.Rendering; using System.Reflection.Emit;

namespace CoreGyro {
[BepInPlugin(Id, "Core Gyro", Version)][BepInDependency(Jotunn.Main.ModGuid,"2.30.2")][NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,VersionStrictness.Patch)]
public sealed partial class GyroPlugin:BaseUnityPlugin {
 /// <summary>
 /// Id doubles as the plugin GUID and the Harmony instance id; PrefabName is the name given to the
 /// cloned cart.
 /// </summary>
 public const string Id="cytatec.valheim.coregyro"; public const string Version="0.1.12"; public const string PrefabName="Cytatec_CoreGyro";
 /// <summary>
 /// Set first in Awake and cleared in OnDestroy; LogInfo and Error do nothing while it is null.
 /// </summary>
 internal static GyroPlugin Instance;
 internal ConfigEntry<float> MaxSpeed,Acceleration,Braking,DescentRate,ClimbRate,YawRate,BankAngle,ThrottleUpRate,ThrottleDownRate,PitchRate,PitchLimit,HoverRate,CameraDistance,AirbrakeRate,RudderRate;
 internal ConfigEntry<KeyboardShortcut> Accelerate,Brake,Left,Right,Reverse,Headlights,Exit,PitchUp,PitchDown,Hover,VerticalUp,VerticalDown,RudderLeft,RudderRight;
 /// <summary>
 /// registered becomes true only after the piece is added, so a second call to Register returns at
 /// once.
 /// </summary>
 Harmony harmony; bool registered;
 /// <summary>
 /// A Null graphics device means no rendering is possible, so the HUD component and icon rendering
 /// are skipped.
 /// </summary>
 internal static bool Headless=>SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null;
 /// <summary>
 /// All entries are bound before patching and before Register is subscribed, so patches and
 /// registration can read them. CameraDistance sits in its own Camera section, is limited to 5–20
 /// and is not admin-only.
 /// </summary>
 void Awake(){Instance=this;MaxSpeed=Setting("MaximumSpeedMpsV3",FlightRules.DefaultMaximumSpeedMps,5,22,"Maximum horizontal powered speed in metres per second. Default 22 m/s = 79.2 km/h; old km/h keys are ignored.");Acceleration=Setting("Acceleration",3,1,8,"Forward acceleration while Shift is held.");Braking=Setting("Braking",5,1,12,"Response rate when commanded motor speed decreases. Ctrl now reduces stored throttle, not a direct descent command.");DescentRate=Setting("PoweredSinkLimit",6,.5f,8,"Maximum powered sink rate from low throttle and nose-down pitch. Engine-off fall is not limited by this value.");ClimbRate=Setting("PoweredClimbLimit",6,.5f,8,"Maximum powered climb target from throttle and pitch.");ThrottleUpRate=Setting("ThrottleIncreasePerSecond",30,5,100,"Throttle percentage points gained per second while Shift is held.");ThrottleDownRate=Setting("ThrottleDecreasePerSecond",40,5,100,"Throttle percentage points removed per second while Ctrl is held; at zero the engine stops.");PitchRate=Setting("PitchRate",25,5,60,"Nose pitch angle change per second while W/S is held.");PitchLimit=Setting("MaximumPitchAngle",35,10,45,"Maximum manual pitch angle in degrees.");YawRate=Setting("TurnRate",35,10,60,"Steering degrees per second.");AirbrakeRate=Setting("AirbrakeDeceleration",8,2,20,"Horizontal braking acceleration while the right mouse button is held. Stored throttle and vertical lift are not changed.");BankAngle=Setting("MaximumBankAngleV2",55,10,65,"Cruise A/D roll target limit in degrees. Actual bank also supplies bounded lateral acceleration and coordinated heading change.");RudderRate=Setting("RudderTurnRateV2",60,10,100,"Q/E rudder heading rate in degrees per second; separate from A/D banking.");Accelerate=Key("Accelerate",KeyCode.LeftShift);Brake=Key("Brake",KeyCode.LeftControl);Left=Key("Left",KeyCode.A);Right=Key("Right",KeyCode.D);RudderLeft=Key("RudderLeft",KeyCode.Q);RudderRight=Key("RudderRight",KeyCode.E);Reverse=Key("Reverse",KeyCode.R);Headlights=Key("Headlights",KeyCode.H);Exit=Key("ExitSeatHoldV2",KeyCode.E);PitchUp=Key("PitchUp",KeyCode.S);PitchDown=Key("PitchDown",KeyCode.W);Hover=Key("HoverMode",KeyCode.V);VerticalUp=Key("VerticalUp",KeyCode.Space);VerticalDown=Key("VerticalDown",KeyCode.C);HoverRate=Setting("HoverVerticalSpeedV2",5,.5f,10,"Vertical speed in hover mode while Space/C is held. New default 5 m/s replaces the previous 2.5 m/s setting.");CameraDistance=Config.Bind("Camera","SeatedDistance",8f,new ConfigDescription("Local orbit camera distance while seated in Core Gyro.",new AcceptableValueRange<float>(5,20)));if(!Headless)gameObject.AddComponent<GyroHUD>();Translate();harmony=new Harmony(Id);harmony.PatchAll(typeof(GyroPlugin).Assembly);PrefabManager.OnVanillaPrefabsAvailable+=Register;Logger.LogInfo("Core Gyro loading: centered pilot seat, standing mast passenger, native cargo chest, Surtling core, a forward-down 45-degree survey light and sound.");}
 /// <summary>
 /// MaxSpeed is limited to 5–22 by its acceptable range, so this limit cannot exceed 22 m/s.
 /// </summary>
 internal float ForwardLimit=>MaxSpeed.Value;
 /// <summary>
 /// Every flight setting goes in the Flight section with a min–max range and is flagged admin-only
 /// for the configuration manager.
 /// </summary>
 ConfigEntry<float> Setting(string key,float value,float min,float max,string description){return Config.Bind("Flight",key,value,new ConfigDescription(description,new AcceptableValueRange<float>(min,max),new ConfigurationManagerAttributes{IsAdminOnly=true}));}
 /// <summary>
 /// Bindings are single keys with no modifiers.
 /// </summary>
 ConfigEntry<KeyboardShortcut> Key(string name,KeyCode key)=>Config.Bind("Controls",name,new KeyboardShortcut(key),"Local keyboard binding; active only while seated in this gyro.");
 /// <summary>
 /// Throws instead of returning null, so any missing prefab or item aborts Register through its
 /// catch block.
 /// </summary>
 internal static GameObject Native(string name){GameObject prefab=PrefabManager.Instance.GetPrefab(name);if(!prefab)throw new InvalidOperationException("Required native prefab missing: "+name);return prefab;}
 /// <summary>
 /// Unsubscribes before doing any work, so even a failed registration is not retried on a later
 /// event. Every model part path is checked before cloning, so a missing path stops registration
 /// before any prefab is created.
 /// </summary>
 void Register(){if(registered)return;PrefabManager.OnVanillaPrefabsAvailable-=Register;try{foreach(var part in ModelSpec.Parts())if(!Native(part.Prefab).transform.Find(part.Path))throw new InvalidOperationException("Native visual path missing: "+part.Prefab+"/"+part.Path);var prefab=PrefabManager.Instance.CreateClonedPrefab(PrefabName,Native("Cart"));if(prefab.activeInHierarchy)throw new InvalidOperationException("Gyro prefab configured while active.");
    // Only ZNetView, ZSyncTransform, Piece and WearNTear survive among the cart's behaviours; a
    // Container removed here is added back fresh below.
    foreach(var c in prefab.GetComponents<MonoBehaviour>())if(!(c is ZNetView||c is ZSyncTransform||c is Piece||c is WearNTear))UnityEngine.Object.DestroyImmediate(c);
    foreach(var j in prefab.GetComponents<Joint>())UnityEngine.Object.DestroyImmediate(j);
    foreach(var l in prefab.GetComponentsInChildren<LODGroup>(true))UnityEngine.Object.DestroyImmediate(l);
    // Iterates backwards because each DestroyImmediate shifts the indices of the remaining
    // children.
    for(int i=prefab.transform.childCount-1;i>=0;i--)UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(i).gameObject);
    foreach(var c in prefab.GetComponents<Collider>())UnityEngine.Object.DestroyImmediate(c);
    // The body is freed on all axes and driven by gravity and physics, with its centre of mass
    // raised 0.65 along the local up axis. Continuous speculative detection is used for
    // fast-moving collisions.
    var body=prefab.GetComponent<Rigidbody>();body.constraints=RigidbodyConstraints.None;body.mass=FlightRules.EmptyMass;body.useGravity=true;body.isKinematic=false;body.linearDamping=.15f;body.angularDamping=2;body.interpolation=RigidbodyInterpolation.Interpolate;body.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;body.centerOfMass=new Vector3(0,.65f,0);
    // A persistent, distant view keeps the gyro saved and in sync across the network; position,
    // rotation and body velocity are all synchronised.
    var nv=prefab.GetComponent<ZNetView>();nv.m_persistent=true;nv.m_distant=true;var transformSync=prefab.GetComponent<ZSyncTransform>();if(!transformSync)transformSync=prefab.AddComponent<ZSyncTransform>();transformSync.m_syncPosition=true;transformSync.m_syncRotation=true;transformSync.m_syncBodyVelocity=true;
    // Costs come from RecipeSpec.Items through Cost, so every material is refunded when the piece
    // is deconstructed.
    var piece=prefab.GetComponent<Piece>();piece.m_name="$cg_name";piece.m_description="$cg_description";piece.m_craftingStation=Native("piece_workbench").GetComponent<CraftingStation>();piece.m_noInWater=false;piece.m_comfort=0;piece.m_comfortObject=null;piece.m_canBeRemoved=true;piece.m_resources=Array.ConvertAll(RecipeSpec.Items,c=>Cost(c.Item,c.Amount));
    // Takes the background, effects, default items and loot prefab from the cart's chest. The 4×2
    // grid gives 8 slots, and the guard stone check still applies despite public privacy.
    var container=prefab.GetComponent<Container>();if(!container)container=prefab.AddComponent<Container>();var cart=Native("Cart").GetComponentInChildren<Container>(true);if(!cart)throw new InvalidOperationException("Native cart container unavailable.");container.m_bkg=cart.m_bkg;container.m_openEffects=cart.m_openEffects;container.m_closeEffects=cart.m_closeEffects;container.m_defaultItems=cart.m_defaultItems;container.m_destroyedLootPrefab=cart.m_destroyedLootPrefab;container.m_name="$cg_cargo";container.m_width=4;container.m_height=2;container.m_wagon=null;container.m_rootObjectOverride=null;container.m_open=container.m_closed=null;container.m_checkGuardStone=true;container.m_privacy=Container.PrivacySetting.Public;container.m_autoDestroyEmpty=false;
    // New, worn and broken states all point at the same model, so damage never swaps the visuals;
    // fragments also come from that model.
    var controller=prefab.AddComponent<GyroController>();var model=NativeModel.Build(prefab,controller);var wear=prefab.GetComponent<WearNTear>();wear.m_new=wear.m_worn=wear.m_broken=model;wear.m_wet=null;wear.m_snowBroken=null;wear.m_snow=wear.m_snowWorn=null;wear.m_noSupportWear=false;wear.m_noRoofWear=false;wear.m_supports=false;wear.m_staticPosition=false;wear.m_snowDamageImmune=true;wear.m_ashDamageImmune=true;wear.m_burnable=false;wear.m_health=1500f;wear.m_fragmentRoots=new[]{model};wear.m_nonSolidRenderers=new List<Renderer>();
    // A failed icon render only logs a warning and registration continues.
    if(!Headless)try{var icon=RenderManager.Instance.Render(model,RenderManager.IsometricRotation);if(icon)piece.m_icon=icon;}catch(Exception e){Logger.LogWarning("Gyro icon render: "+e.Message);}
// registered is set only once AddPiece succeeds; any exception above skips it and is logged by the
// catch.
var custom=new CustomPiece(prefab,"Hammer",false){Usage=new[]{"Crafting"}};if(!PieceManager.Instance.AddPiece(custom))throw new InvalidOperationException("Could not register Core Gyro build piece.");registered=true;Logger.LogInfo("Core Gyro ready: Cytatec_CoreGyro, 1 pilot seat, 1 standing passenger, 8 cargo slots, Shift throttle increase, Ctrl throttle decrease, R toggle surface reverse, 22 m/s (79.2 km/h) maximum, persistent 0-100% throttle, W/S pitch, flight HUD, water buoyancy and combat-only durability.");}
 catch(Exception e){Logger.LogError("Core Gyro registration failed: "+e);}
 }
 /// <summary>
 /// m_recover makes each requirement returnable on removal.
 /// </summary>
 static Piece.Requirement Cost(string name,int amount)=>new Piece.Requirement{m_resItem=Native(name).GetComponent<ItemDrop>(),m_amount=amount,m_recover=true};
 internal static void LogInfo(string message){if(Instance)Instance.Logger.LogInfo(message);}
 internal static void Error(string message,Exception e){if(Instance)Instance.Logger.LogError(message+": "+e);}
 /// <summary>
 /// Releases the seated camera, drops the pending subscription and removes this instance's patches
 /// before clearing Instance.
 /// </summary>
 void OnDestroy(){GyroCamera.Release();PrefabManager.OnVanillaPrefabsAvailable-=Register;if(harmony!=null)harmony.UnpatchSelf();Instance=null;}
}
/// <summary>
/// Runs before Player.SetControls and affects only a player whose doodad controller is a GyroSeat.
/// </summary>
[HarmonyPatch(typeof(Player),"SetControls")] static class SeatedInputPatch {
 /// <summary>
 /// Zeroing movement and every action flag keeps the seated character from walking, attacking,
 /// blocking, jumping or dodging.
 /// </summary>
 static void Prefix(Player __instance,ref Vector3 movedir,ref bool attack,ref bool attackHold,ref bool secondaryAttack,ref bool secondaryAttackHold,ref bool block,ref bool blockHold,ref bool jump,ref bool crouch,ref bool run,ref bool autoRun,ref bool dodge){if(!(__instance.GetDoodadController() is GyroSeat))return;movedir=Vector3.zero;attack=attackHold=secondaryAttack=secondaryAttackHold=block=blockHold=jump=crouch=run=autoRun=dodge=false;}
}
[HarmonyPatch(typeof(WearNTear),"CanBeRemoved")] static class OccupiedRemovalPatch {
 /// <summary>
 /// Forces removal to be refused while the gyro reports an occupant; otherwise the original result
 /// is kept.
 /// </summary>
 static void Postfix(WearNTear __instance,ref bool __result){var g=__instance.GetComponent<GyroController>();if(g&&g.Occupied)__result=false;}
}
}
