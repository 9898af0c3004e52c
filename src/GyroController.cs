/*
 * Runs a networked two-seat rotor craft. Clients send seat claims, releases, lease pings, control
 * input and action toggles as RPCs to whoever owns the network object. Only that owner runs the
 * physics in FixedUpdate and writes the shared state into the ZDO. Every client, owner included,
 * reads that state through the internal properties, and Update uses it to animate the rotor,
 * propeller, wheels, stick, lights and sound. A seat claim takes two steps: the client records a
 * pending seat, then the owner checks the rules, stores the occupant and replies to the sender
 * alone. Stale occupants are cleared by a once-per-second sweep that uses per-seat lease times.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CoreGyro
{
    public sealed class GyroController : MonoBehaviour
    {
        /// <summary>
        /// ZDO keys for state shared across clients; several other keys are written as literals
        /// further down and must match between writers and readers.
        /// </summary>
        private const string PilotKey = "cg_pilot_v1";
        private const string PassengerKey = "cg_passenger_v1";
        private const string EngineKey = "cg_engine_v1";
        private const string LightsKey = "cg_lights_v1";
        private const string SpeedKey = "cg_speed_v1";
        private const string GroundKey = "cg_ground_v1";
        private const string PowerKey = "cg_power_v2";
        private const string PitchKey = "cg_pitch_v2";
        private const string HoverKey = "cg_hover_v1";
        [SerializeField] private Transform rotor;
        [SerializeField] private Transform pusher;
        [SerializeField] private Light[] surveyLights = Array.Empty<Light>();
        [SerializeField] private AudioSource sound;
        [SerializeField] private GyroSeat[] seats = Array.Empty<GyroSeat>();
        [SerializeField] private Transform[] wheels = Array.Empty<Transform>();
        [SerializeField] private Transform stick;
        /// <summary>
        /// One cached water volume per float point, reused by WaterLevel before it scans every
        /// volume; MeasureHeight and UpdateParking also pass index 0 and so share the first slot.
        /// </summary>
        private readonly WaterVolume[] floatVolumes = new WaterVolume[4];
        /// <summary>
        /// Four local-space points near the hull corners where buoyancy is applied, one quarter of
        /// the weight share each.
        /// </summary>
        private readonly Vector3[] floatPoints = {
            new Vector3(-0.72f, 0.08f, -0.8f), new Vector3(0.72f, 0.08f, -0.8f),
            new Vector3(-0.72f, 0.08f, 0.8f), new Vector3(0.72f, 0.08f, 0.8f)
        };
        /// <summary>
        /// Shared by GroundCheck and ParkingSupport; hits beyond 24 are dropped by RaycastNonAlloc.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[24];
        /// <summary>
        /// Last Time.time each seat (0 pilot, 1 passenger) showed life through a claim, ping or
        /// accepted input; the sweep clears a seat from these.
        /// </summary>
        private readonly float[] lease = new float[2];
        /// <summary>
        /// Negative means no parking countdown is running.
        /// </summary>
        private float parkSince = -1f;
        private ZNetView view;
        private Rigidbody body;
        private Container cargo;
        /// <summary>
        /// power is the throttle fraction 0..1, pitchAngle is in degrees, and the three command
        /// floats hold the pilot's latest pitch, vertical and rudder axes in -1..1.
        /// </summary>
        private float inputAt, sweepAt, stateAt, heading, speed, rpm, actionAt, rotorSpin, diagnosticAt, power, pitchAngle, pitchCommand, verticalCommand, lastVertical;
        private float rudderCommand;
        private Vector3 hoverPoint;
        private bool hoverLocked;
        /// <summary>
        /// Highest accepted input sequence for inputActor; -1 lets the next sequence 0 through, and
        /// both are reset on pilot release and on gaining ownership.
        /// </summary>
        private int inputSequence = -1;
        private long inputActor;
        /// <summary>
        /// Seat index this client asked for, or -1; a request is only honoured until pendingUntil.
        /// </summary>
        private int pending = -1;
        private bool parked;
        /// <summary>
        /// x is the throttle adjustment, y the packed drive flags and z the turn input, as packed
        /// by SendInput.
        /// </summary>
        private Vector3 command;
        private float pendingUntil;
        /// <summary>
        /// Lets FixedUpdate detect the step in which this client becomes owner and reload state
        /// from the ZDO once.
        /// </summary>
        private bool wasOwner;
        /// <summary>
        /// Assigns the visual and seat references; seats must hold an entry for index 0 and 1
        /// before any seat RPC runs, since those handlers index it directly.
        /// </summary>
        internal void Configure(Transform mainRotor,Transform rearPropeller,Light[] lights,AudioSource audio,GyroSeat[]crew,Transform[]wheelParts,Transform controlStick){rotor=mainRotor;pusher=rearPropeller;surveyLights=lights;sound=audio;seats=crew;wheels=wheelParts;stick=controlStick;}
        /// <summary>
        /// Heading starts from the current yaw so the attitude controller does not turn the craft
        /// on spawn; RPCs are registered only when the network view is valid.
        /// </summary>
        private void Awake()
        {
            view=GetComponent<ZNetView>();body=GetComponent<Rigidbody>();cargo=GetComponent<Container>();heading=transform.eulerAngles.y;
            if(!view||!view.IsValid())return;
            view.Register<long,int>("cg_seat",RPC_Seat);view.Register<long,int,bool>("cg_seat_reply",RPC_SeatReply);view.Register<long,int>("cg_release",RPC_Release);view.Register<long,int>("cg_lease",RPC_Lease);view.Register<long,int,Vector3,Vector3>("cg_controls_v5",RPC_Input);view.Register<long,int>("cg_action",RPC_Action);
        }
        /// <summary>
        /// Returns the player ID stored for a seat, 0 when empty or invalid; any index other than 0
        /// reads the passenger seat.
        /// </summary>
        internal bool Valid=>view&&view.IsValid();internal long Occupant(int index)=>Valid?view.GetZDO().GetLong(index==0?PilotKey:PassengerKey):0;
        public bool Occupied=>Occupant(0)!=0||Occupant(1)!=0;internal bool EngineOn=>Valid&&view.GetZDO().GetBool(EngineKey);internal bool LampsOn=>Valid&&view.GetZDO().GetBool(LightsKey);internal bool Grounded=>Valid&&view.GetZDO().GetBool(GroundKey);
        /// <summary>
        /// Prefers the synced horizontal speed and falls back to the absolute signed forward speed
        /// when that key is absent.
        /// </summary>
        internal float DisplaySpeed=>Valid?Mathf.Max(0f,view.GetZDO().GetFloat("cg_speed_abs_v2",Mathf.Abs(view.GetZDO().GetFloat(SpeedKey,0f)))):0f;
        internal float PowerPercent=>Valid?Mathf.Clamp01(view.GetZDO().GetFloat(PowerKey,0f))*100f:0f;
        internal float DisplayPitch=>Valid?view.GetZDO().GetFloat(PitchKey,0f):0f;
        internal float HeightAboveSurface=>Valid?view.GetZDO().GetFloat("cg_agl_v2",0f):0f;
        /// <summary>
        /// True once the synced rotor spin has reached 0.999 of full.
        /// </summary>
        internal bool SpunUp=>Valid&&view.GetZDO().GetFloat("cg_spin_v2",0f)>=.999f;
        internal float HullPercent{get{WearNTear w=GetComponent<WearNTear>();return w?w.GetHealthPercentage()*100f:0f;}}
        internal bool Parked=>Valid&&view.GetZDO().GetBool("cg_parked_v1",false);
        internal bool ReverseSelected=>Valid&&view.GetZDO().GetBool("cg_reverse_selected_v2",false);
        internal bool ReverseOn=>Valid&&view.GetZDO().GetBool("cg_reverse_v1",false);
        internal bool AirbrakeOn=>Valid&&view.GetZDO().GetBool("cg_airbrake_v1",false);
        internal bool HoverOn=>Valid&&view.GetZDO().GetBool(HoverKey,false);
        internal bool HoverLocked=>Valid&&view.GetZDO().GetBool("cg_hover_lock_v1",false);
        /// <summary>
        /// Resolves the player only if it belongs to the sending peer, is alive and is not
        /// teleporting, so an RPC cannot act for someone else's player.
        /// </summary>
        private Player Actor(long sender,long actor){Player p=Player.GetPlayer(actor);return p&&p.GetOwner()==sender&&!p.IsDead()&&!p.IsTeleporting()?p:null;}
        /// <summary>
        /// Accepts seat index 0 or 1 only, then defers to FlightRules.CommandAllowed with that
        /// seat's current occupant and the player's distance to the craft.
        /// </summary>
        private bool IsCrew(long sender,long actor,int index,out Player player){player=Actor(sender,actor);return player&&index>=0&&index<2&&FlightRules.CommandAllowed(actor,Occupant(index),sender,player.GetOwner(),Vector3.Distance(player.transform.position,transform.position),true);}
        internal void RequestSeat(Player player,int index)
        {
            // Local pre-checks: seat index in range, player not already attached, and ward access
            // at the craft position.
            if(!Valid||index<0||index>1||!player||player.IsAttached()||!PrivateArea.CheckAccess(transform.position,0f,true,false))return;
            // Only one request may be in flight; after 5 s without a reply a new request replaces
            // it.
            if(Time.time<pendingUntil&&pending>=0)return;pending=index;pendingUntil=Time.time+5f;view.InvokeRPC("cg_seat",player.GetPlayerID(),index);
        }
        private void RPC_Seat(long sender,long actor,int index)
        {
            if(!Valid||!view.IsOwner()||index<0||index>1)return;
            // The owner measures distance to the chosen seat's anchor and also consults the other
            // seat's occupant, then requires ward access for the actor.
            Player player=Actor(sender,actor);bool allowed=player&&FlightRules.SeatAllowed(actor,Occupant(index),Occupant(1-index),sender,player.GetOwner(),Vector3.Distance(player.transform.position,seats[index].Anchor.position),true)&&WardAccess.Allowed(transform.position,actor);
            // Starting the lease at claim time keeps the sweep from clearing the seat before the
            // first ping arrives.
            if(allowed){view.GetZDO().Set(index==0?PilotKey:PassengerKey,actor);lease[index]=Time.time;}
            // The reply goes out even on refusal so the requester can clear its pending state and
            // show a message.
            view.InvokeRPC(sender,"cg_seat_reply",actor,index,allowed);
        }
        private void RPC_SeatReply(long sender,long actor,int index,bool allowed)
        {
            // Ignores replies from anyone but the current ZDO owner, for another player, for a
            // different seat or after the 5 s window.
            Player player=Player.m_localPlayer;if(!Valid||sender!=view.GetZDO().GetOwner()||player==null||player.GetPlayerID()!=actor||pending!=index||Time.time>pendingUntil)return;
            // If the seat was granted but the player attached elsewhere meanwhile, the seat stays
            // recorded until a release or the lease sweep clears it.
            pending=-1;pendingUntil=0f;if(allowed&&!player.IsAttached())seats[index].BeginLocal(player);else if(!allowed)player.Message(MessageHud.MessageType.Center,"$cg_full");
        }
        internal void Release(Player player,int index){if(Valid&&player)view.InvokeRPC("cg_release",player.GetPlayerID(),index);}
        private void RPC_Release(long sender,long actor,int index)
        {
            // The release only applies when IsCrew passes for that seat.
            if(!Valid||!view.IsOwner()||!IsCrew(sender,actor,index,out _))return;view.GetZDO().Set(index==0?PilotKey:PassengerKey,0L);lease[index]=0f;
            // Dropping the pilot clears the stored command and sequence tracking so the next pilot
            // starts fresh and old input is not replayed.
            if(index==0){command=Vector3.zero;inputAt=0f;inputActor=0L;inputSequence=-1;}
        }
        /// <summary>
        /// Keeps the seat's lease alive; without pings or input for more than 5 s the sweep empties
        /// the seat.
        /// </summary>
        internal void Ping(Player player,int index){if(Valid)view.InvokeRPC("cg_lease",player.GetPlayerID(),index);}
        private void RPC_Lease(long sender,long actor,int index){if(Valid&&view.IsOwner()&&IsCrew(sender,actor,index,out _))lease[index]=Time.time;}
        /// <summary>
        /// Packs two vectors: (throttle adjustment, drive flags from FlightRules.DriveFlags, turn)
        /// and (pitch, vertical, rudder).
        /// </summary>
        internal void SendInput(Player player,int sequence,int adjustment,bool reverse,float turn,float pitch,float vertical,float rudder,bool airbrake){if(Valid)view.InvokeRPC("cg_controls_v5",player.GetPlayerID(),sequence,new Vector3(adjustment,FlightRules.DriveFlags(reverse,airbrake),turn),new Vector3(pitch,vertical,rudder));}
        private void RPC_Input(long sender,long actor,int sequence,Vector3 value,Vector3 axes)
        {
            // Rejects non-finite values, any axis outside -1..1, invalid drive flags, and any
            // sequence from the same actor not above the last one; after sequence 7, a packet
            // numbered 7 or 5 is dropped.
            if(!Valid||!view.IsOwner()||!IsCrew(sender,actor,0,out _)||!FlightRules.Finite(value.x)||!FlightRules.Finite(value.y)||!FlightRules.Finite(value.z)||!FlightRules.Finite(axes.x)||!FlightRules.Finite(axes.y)||!FlightRules.Finite(axes.z)||Mathf.Abs(value.x)>1||!FlightRules.ValidDriveFlags(value.y)||Mathf.Abs(value.z)>1||Mathf.Abs(axes.x)>1||Mathf.Abs(axes.y)>1||Mathf.Abs(axes.z)>1||actor == inputActor && sequence <= inputSequence)return;
            // Accepted input also counts as a pilot lease ping.
            inputActor=actor;inputSequence=sequence;command=value;pitchCommand=axes.x;verticalCommand=axes.y;rudderCommand=axes.z;inputAt=Time.time;lease[0]=Time.time;
        }
        /// <summary>
        /// Action 1 toggles the lights and needs the engine running; action 2 toggles hover, and
        /// engaging it needs FlightRules.CanHover with the synced throttle fraction.
        /// </summary>
        internal void Action(Player player,int action){
            if(!Valid)return;
            if(action==1&&!EngineOn)player.Message(MessageHud.MessageType.Center,"$cg_nopower");
            else if(action==2&&!HoverOn&&!FlightRules.CanHover(EngineOn,PowerPercent*.01f))player.Message(MessageHud.MessageType.Center,"Set throttle to at least 50% to engage hover.");
            else view.InvokeRPC("cg_action",player.GetPlayerID(),action);
        }
        private void RPC_Action(long sender,long actor,int action)
        {
            // Pilot only, with a 0.25 s cooldown shared by all actions.
            if(!Valid||!view.IsOwner()||!IsCrew(sender,actor,0,out _)||Time.time-actionAt<.25f)return;actionAt=Time.time;
            if(action==1&&EngineOn)view.GetZDO().Set(LightsKey,!LampsOn);
            // Engaging hover captures the current position as the hold point and locks it at once
            // only below 0.2 m/s horizontal speed; otherwise FixedUpdate brakes first and then
            // locks.
            if(action==2){if(HoverOn)view.GetZDO().Set(HoverKey,false);else if(FlightRules.CanHover(EngineOn,power)){hoverPoint=transform.position;hoverLocked=Vector3.ProjectOnPlane(body.linearVelocity,Vector3.up).magnitude<.2f;lastVertical=0f;pitchAngle=0f;view.GetZDO().Set(HoverKey,true);view.GetZDO().Set("cg_hover_point_v1",hoverPoint);view.GetZDO().Set("cg_hover_lock_v1",hoverLocked);}}
        }
        private bool GroundCheck()
        {
            // Casts from 0.5 above the pivot for 1.15, reaching 0.65 below it, ignoring triggers,
            // the craft's own colliders and characters.
            int count=Physics.RaycastNonAlloc(transform.position+Vector3.up*.5f,Vector3.down,groundHits,1.15f,~0,QueryTriggerInteraction.Ignore);
            for(int i=0;i<count;i++){Collider c=groundHits[i].collider;if(c&&!c.transform.IsChildOf(transform)&&!c.GetComponentInParent<Character>())return true;}
            return false;
        }
        private bool WaterColumnContains(WaterVolume volume,Vector3 point)
        {
            if(!volume||!volume.isActiveAndEnabled||volume.GetLiquidType()!=LiquidType.Water)return false;
            Collider col=volume.GetComponent<Collider>();if(!col||!col.enabled)return false;
            Bounds bounds=col.bounds;return FlightRules.WaterColumn(point.x,point.z,bounds.min.x,bounds.max.x,bounds.min.z,bounds.max.z);
        }
        private float WaterLevel(Vector3 point,int index)
        {
            // Tries the global liquid query first, then this point's cached volume if its column
            // contains the point and its surface lies within 128 of it, then scans all volumes.
            float exact=Floating.GetLiquidLevel(point,1f,LiquidType.Water);if(FlightRules.ValidWaterLevel(exact))return exact;
            WaterVolume cached=floatVolumes[index];if(WaterColumnContains(cached,point)){float level=cached.GetWaterSurface(point,1f);if(FlightRules.ValidWaterLevel(level)&&Mathf.Abs(level-point.y)<128f)return level;}
            // The scan keeps the volume whose surface is nearest the point's height and caches it;
            // -10000 is returned when none qualifies.
            floatVolumes[index]=null;float bestLevel=-10000f,bestGap=float.MaxValue;
            List<WaterVolume> volumes=WaterVolume.Instances;for(int i=0;i<volumes.Count;i++){WaterVolume volume=volumes[i];if(!WaterColumnContains(volume,point))continue;float level=volume.GetWaterSurface(point,1f);if(!FlightRules.ValidWaterLevel(level))continue;float gap=Mathf.Abs(level-point.y);if(gap<bestGap){bestGap=gap;bestLevel=level;floatVolumes[index]=volume;}}
            return bestLevel;
        }
        private bool FloatOnWater()
        {
            // Depth is positive when the point is below the surface; each point's buoyancy is
            // scaled by a quarter of the body mass, and any point reporting water contact makes
            // the whole craft count as in water.
            bool contact=false;for(int i=0;i<floatPoints.Length;i++){Vector3 point=transform.TransformPoint(floatPoints[i]);float level=WaterLevel(point,i);float depth=level-point.y;if(!FlightRules.ValidWaterLevel(level))continue;float upward=FlightRules.Buoyancy(depth,body.GetPointVelocity(point).y);if(upward>0f)body.AddForceAtPosition(Vector3.up*(upward*body.mass/floatPoints.Length),point,ForceMode.Force);if(FlightRules.WaterContact(depth))contact=true;}return contact;
        }
        /// <summary>
        /// Larger buffer than groundHits because this ray runs 1000 down and includes triggers.
        /// </summary>
        private readonly RaycastHit[] altitudeHits=new RaycastHit[64];
        private float MeasureHeight()
        {
            // The floor starts at the higher of 1000 below the origin and the water level under
            // the craft; water-volume hits add their surface and solid hits add their point, so
            // the highest surface wins.
            Vector3 origin=transform.position+Vector3.up*.2f;float ground=Mathf.Max(origin.y-1000f,WaterLevel(transform.position,0));
            int count=Physics.RaycastNonAlloc(origin,Vector3.down,altitudeHits,1000f,~0,QueryTriggerInteraction.Collide);
            for(int i=0;i<count;i++){Collider collider=altitudeHits[i].collider;if(!collider||collider.transform.IsChildOf(transform)||collider.GetComponentInParent<Character>())continue;WaterVolume water=collider.GetComponent<WaterVolume>();if(water&&water.GetLiquidType()==LiquidType.Water)ground=Mathf.Max(ground,water.GetWaterSurface(altitudeHits[i].point,1f));else if(!collider.isTrigger)ground=Mathf.Max(ground,altitudeHits[i].point.y);}
            // Example: pivot at 120 over terrain hit at 95 gives 25; results are clamped to
            // 0..1000.
            return Mathf.Clamp(transform.position.y-ground,0f,1000f);
        }
        private bool ParkingSupport()
        {
            // Each wheel with a SphereCollider probes down radius+0.12; a hit counts only on a
            // surface with normal y of at least 0.6, and any hit on a collider with a Rigidbody
            // aborts parking entirely.
            int supports=0;foreach(Transform wheel in wheels){if(!wheel)continue;SphereCollider wheelCollider=wheel.GetComponent<SphereCollider>();if(!wheelCollider)continue;Vector3 contactOrigin=wheel.position+Vector3.up*.04f;float reach=wheelCollider.radius+.12f;int count=Physics.RaycastNonAlloc(contactOrigin,Vector3.down,groundHits,reach,~0,QueryTriggerInteraction.Ignore);bool planted=false;for(int i=0;i<count;i++){Collider collider=groundHits[i].collider;if(!collider||collider.transform.IsChildOf(transform)||collider.GetComponentInParent<Character>()||groundHits[i].normal.y<.6f)continue;if(collider.attachedRigidbody)return false;planted=true;}if(planted)supports++;}
            // At least two planted wheels are needed.
            return supports>=2;
        }
        private void SetParking(bool engage)
        {
            // Engaging zeroes motion and freezes all axes; releasing unfreezes, wakes the body and
            // resets heading to the current yaw so the attitude torque does not swing back.
            if(parked==engage)return;parked=engage;if(engage){body.linearVelocity=Vector3.zero;body.angularVelocity=Vector3.zero;body.constraints=RigidbodyConstraints.FreezeAll;return;}
            body.constraints=RigidbodyConstraints.None;body.WakeUp();parkSince=-1f;heading=body.rotation.eulerAngles.y;
        }
        private void UpdateParking(bool water,bool engine,bool hover)
        {
            // Support needs no water contact, engine off, no hover, water below the craft and
            // planted wheels.
            bool support=!water&&!engine&&!hover&&WaterLevel(transform.position,0)<transform.position.y&&ParkingSupport();
            // Once parked, only loss of support unparks; otherwise any ineligible step restarts
            // the countdown.
            if(parked){if(!support)SetParking(false);return;}if(!FlightRules.ParkEligible(support,water,engine,hover,Vector3.ProjectOnPlane(body.linearVelocity,Vector3.up).magnitude,body.linearVelocity.y,body.angularVelocity.magnitude)){parkSince=-1f;return;}
            // The craft parks after 0.75 s of continuous eligibility.
            if(parkSince<0f)parkSince=Time.time;if(Time.time-parkSince>=.75f)SetParking(true);
        }
        private void FixedUpdate()
        {
            // Non-owners drop parking so frozen constraints do not block replicated motion; on
            // gaining ownership, throttle, pitch, hover, spin and speed are reloaded from the ZDO
            // and leases and input tracking are reset.
            if(!Valid||!body)return;if(!view.IsOwner()){if(parked)SetParking(false);wasOwner=false;return;}if(!wasOwner){power=Mathf.Clamp01(view.GetZDO().GetFloat(PowerKey));pitchAngle=view.GetZDO().GetFloat(PitchKey);hoverPoint=view.GetZDO().GetVec3("cg_hover_point_v1",transform.position);hoverLocked=view.GetZDO().GetBool("cg_hover_lock_v1");wasOwner=true;body.constraints=RigidbodyConstraints.None;body.WakeUp();rotorSpin=EngineOn?1:0;heading=body.rotation.eulerAngles.y;speed=view.GetZDO().GetFloat(SpeedKey);if(!FlightRules.Finite(speed))speed=0f;speed=Mathf.Clamp(speed,-FlightRules.ReverseLimit,GyroPlugin.Instance.ForwardLimit);lease[0]=lease[1]=Time.time;inputAt=0f;inputSequence=-1;inputActor=0L;}
            // Water contact counts as ground; input is used only with a pilot and while fresh, and
            // throttle adjustment triggers past ±0.5. The engine is on exactly while power is
            // above 0, and turning it off also turns the lights off.
            if(body.isKinematic)return;GyroPlugin cfg=GyroPlugin.Instance;if(!cfg)return;float dt=Time.fixedDeltaTime;bool water=FloatOnWater();bool ground=GroundCheck()||water;bool engine=EngineOn;bool validInput=Occupant(0)!=0&&FlightRules.Fresh(Time.time,inputAt);int adjust=validInput?(command.x>.5f?1:command.x<-.5f?-1:0):0;power=FlightRules.Throttle(power,adjust,validInput,dt,cfg.ThrottleUpRate.Value,cfg.ThrottleDownRate.Value);engine=power>0f;if(engine!=EngineOn){view.GetZDO().Set(EngineKey,engine);if(!engine)view.GetZDO().Set(LightsKey,false);}
            // Hover cannot outlive the engine.
            if(!engine&&HoverOn)view.GetZDO().Set(HoverKey,false);
            bool hover=HoverOn;UpdateParking(water,engine,hover);
            bool airbrake=validInput&&FlightRules.AirbrakeHeld(command.y);
            // Reverse needs engine, ground contact, fresh input and no hover.
            bool reverse=engine&&ground&&validInput&&FlightRules.ReverseHeld(command.y)&&!hover;float steer=validInput?command.z:0f,pitch=validInput?pitchCommand:0f,rudder=validInput?rudderCommand:0f;
            // Pitch is limited to 0 on water, 8 degrees on ground and the configured limit in the
            // air; hover holds it level.
            pitchAngle=hover?0f:FlightRules.Pitch(pitchAngle,pitch,dt,cfg.PitchRate.Value,water?0f:ground?8f:cfg.PitchLimit.Value);
            // The rotor spins up or down over 1.2 s from 0 to 1.
            rotorSpin=Mathf.MoveTowards(rotorSpin,engine?1f:0f,dt/1.2f);bool rotorReady=FlightRules.RotorReady(engine,rotorSpin);
            speed=FlightRules.DriveSpeed(speed,power,engine,reverse,dt,cfg.ForwardLimit,cfg.Acceleration.Value,cfg.Braking.Value);
            // Water damps horizontal and angular motion by 1.5 per second.
            Vector3 forward=Vector3.ProjectOnPlane(transform.forward,Vector3.up).normalized;Vector3 vel=body.linearVelocity;Vector3 horizontal=Vector3.ProjectOnPlane(vel,Vector3.up);if(water){body.AddForce(-horizontal*1.5f,ForceMode.Acceleration);body.AddTorque(-body.angularVelocity*1.5f,ForceMode.Acceleration);}
            // along is the signed forward speed; while hovering, the airbrake drags the hold point
            // along and relocks it below 0.2 m/s.
            float along=Vector3.Dot(horizontal,forward),forwardSpeed=Mathf.Max(0f,along);if(airbrake){float opposing=horizontal.magnitude;if(opposing>.0001f)body.AddForce(horizontal/opposing*FlightRules.AirbrakeAcceleration(opposing,cfg.AirbrakeRate.Value,dt),ForceMode.Acceleration);if(hover){hoverPoint.x=transform.position.x;hoverPoint.z=transform.position.z;hoverLocked=opposing<.2f;}}
            // The velocity change toward forward*speed is capped at (Acceleration+5*power)*dt per
            // step; with Acceleration 4, power 0.5 and dt 0.02 that is 0.13 m/s, applied as 6.5
            // m/s².
            if(engine&&!hover&&!airbrake){Vector3 driveForce=Vector3.ClampMagnitude(forward*speed-horizontal,(cfg.Acceleration.Value+5f*power)*dt);body.AddForce(driveForce/Mathf.Max(.001f,dt),ForceMode.Acceleration);}
            // Vertical target is 0 while reversing.
            float targetVertical=reverse?0f:FlightRules.PoweredVertical(power,pitchAngle,forwardSpeed,cfg.ClimbRate.Value,cfg.DescentRate.Value);
            // Unlocked, hover brakes horizontally and lets the hold point follow until speed drops
            // below 0.2; locked, each axis is pulled back toward the hold point, capped at 6 m/s².
            if(hover&&rotorReady){float localVertical=validInput?verticalCommand:0f;Vector3 p=transform.position;if(!airbrake){if(!hoverLocked){body.AddForce(Vector3.ClampMagnitude(-horizontal*3f,cfg.Braking.Value),ForceMode.Acceleration);hoverPoint.x=p.x;hoverPoint.z=p.z;if(horizontal.magnitude<.2f)hoverLocked=true;}else{Vector3 drift=Vector3.ProjectOnPlane(hoverPoint-p,Vector3.up);Vector3 hold=new Vector3(FlightRules.HoverHorizontal(drift.x,horizontal.x),0f,FlightRules.HoverHorizontal(drift.z,horizontal.z));body.AddForce(Vector3.ClampMagnitude(hold,6f),ForceMode.Acceleration);}}
                // The hold height tracks the craft while the vertical axis is held and for one
                // more step after release, so the craft settles where the pilot let go. The height
                // is capped at 500, and above 500 the craft only holds or descends.
                if(Mathf.Abs(localVertical)>.1f||Mathf.Abs(lastVertical)>.1f)hoverPoint.y=p.y;lastVertical=localVertical;hoverPoint.y=Mathf.Min(500f,hoverPoint.y);
                // Above 500 hover cannot climb; below half throttle the climb is capped by the
                // powered vertical rate and the hold height follows the craft.
                float hoverVertical=FlightRules.HoverVertical(hoverPoint.y-p.y,localVertical,cfg.HoverRate.Value);if(p.y>500f)hoverVertical=Mathf.Min(0f,hoverVertical);if(power<.5f){hoverVertical=Mathf.Min(hoverVertical,FlightRules.PoweredVertical(power,0f,0f,cfg.ClimbRate.Value,cfg.DescentRate.Value));hoverPoint.y=p.y;}
                // Lift cancels gravity plus 3 times the vertical speed error, clamped ±8; target 2
                // with vy 0 adds 6. It is skipped when resting on water or within 0.1 of the
                // surface unless climbing.
                if(!(water||MeasureHeight()<.1f)||hoverVertical>0f){float weightSupport=-Physics.gravity.y+Mathf.Clamp((hoverVertical-vel.y)*3f,-8f,8f);body.AddForce(Vector3.up*weightSupport,ForceMode.Acceleration);}else hoverPoint.y=p.y;
            }
            // Outside hover, lift applies in the air or when climbing off the ground, with the
            // same 500 ceiling and gain.
            if(!hover&&rotorReady&&(!ground||targetVertical>0f)){if(transform.position.y>500f)targetVertical=Mathf.Min(0f,targetVertical);float weightSupport=-Physics.gravity.y+Mathf.Clamp((targetVertical-vel.y)*3f,-8f,8f);body.AddForce(Vector3.up*weightSupport,ForceMode.Acceleration);}
            // Bank is mapped to -180..180; airborne, yaw comes from the bank-induced lateral
            // force, on ground from steering. Heading advances only with engine on or airborne, at
            // 0.55 of the rate on ground.
            float bank=Mathf.DeltaAngle(0f,body.rotation.eulerAngles.z);float lateralAcceleration=engine&&rotorReady&&!ground&&!hover?FlightRules.BankAcceleration(bank,Physics.gravity.y):0f;if(lateralAcceleration!=0f)body.AddForce(Vector3.ProjectOnPlane(transform.right,Vector3.up).normalized*lateralAcceleration,ForceMode.Acceleration);float yaw=FlightRules.CombinedYaw(!ground&&!hover&&rotorReady?FlightRules.BankYaw(lateralAcceleration,horizontal.magnitude):steer*cfg.YawRate.Value,rudder,cfg.RudderRate.Value);if(engine||!ground)heading+=yaw*dt*(ground?.55f:1f);
            // Angle is wrapped so the correction takes the shorter way round.
            float targetBank=hover?0f:FlightRules.Bank(steer,forwardSpeed,ground,cfg.BankAngle.Value);Quaternion target=Quaternion.Euler(-pitchAngle,heading,targetBank);Quaternion delta=target*Quaternion.Inverse(body.rotation);delta.ToAngleAxis(out float angle,out Vector3 axis);if(angle>180f)angle-=360f;
            // Spring-damper torque of 8 per radian of error and 3 of damping, skipped while parked
            // or when the axis is not finite.
            if(!parked&&FlightRules.Finite(axis.x)&&FlightRules.Finite(axis.y)&&FlightRules.Finite(axis.z))body.AddTorque(axis*(angle*Mathf.Deg2Rad*8f)-body.angularVelocity*3f,ForceMode.Acceleration);
            // Shared state is written at most ten times a second; the hover point only while
            // hovering.
            if(Time.time>=stateAt){stateAt=Time.time+.1f;view.GetZDO().Set("cg_airbrake_v1",airbrake);view.GetZDO().Set("cg_parked_v1",parked);view.GetZDO().Set("cg_reverse_v1",reverse);view.GetZDO().Set("cg_reverse_selected_v2",ground&&validInput&&!hover&&FlightRules.ReverseHeld(command.y));view.GetZDO().Set(SpeedKey,along);view.GetZDO().Set("cg_speed_abs_v2",horizontal.magnitude);view.GetZDO().Set(GroundKey,ground);view.GetZDO().Set("cg_steer_v1",steer);view.GetZDO().Set(PowerKey,power);view.GetZDO().Set(PitchKey,pitchAngle);view.GetZDO().Set("cg_spin_v2",rotorSpin);view.GetZDO().Set("cg_agl_v2",MeasureHeight());view.GetZDO().Set("cg_stickpitch_v2",hover?0f:pitch);if(hover){view.GetZDO().Set("cg_hover_point_v1",hoverPoint);view.GetZDO().Set("cg_hover_lock_v1",hoverLocked);}}
            // Logs a drive summary every 5 s while piloted and powered.
            if(Occupied&&engine&&validInput&&Time.time>=diagnosticAt){diagnosticAt=Time.time+5f;GyroPlugin.LogInfo("Drive: throttle="+(power*100f).ToString("F1")+"%, adjust="+adjust+", pitch="+pitchAngle.ToString("F1")+", turn="+steer.ToString("F2")+", target="+speed.ToString("F2")+", actual="+horizontal.magnitude.ToString("F2")+"m/s, vy="+vel.y.ToString("F2")+", ready="+rotorReady+", water="+water+", reverse="+reverse+", surface="+ground+", constraints="+body.constraints+", kinematic="+body.isKinematic);}
            // Each second a seat is cleared after 5 s without a lease, or after 2 s when its
            // player is missing or dead.
            if(Time.time>=sweepAt){sweepAt=Time.time+1f;for(int i=0;i<2;i++){long occupant=Occupant(i);if(occupant==0)continue;Player player=Player.GetPlayer(occupant);float grace=Time.time-lease[i];if(grace>5f||((!player||player.IsDead())&&grace>2f))view.GetZDO().Set(i==0?PilotKey:PassengerKey,0L);}
                // An empty craft on ground below 1 m/s shuts down fully.
                if(!Occupied&&ground&&horizontal.magnitude<1f){view.GetZDO().Set(EngineKey,false);view.GetZDO().Set(LightsKey,false);speed=0f;power=0f;view.GetZDO().Set(PowerKey,0f);}
                // Mass is EmptyMass plus half the cargo weight, with the cargo share capped at
                // 600.
                if(cargo&&cargo.GetInventory()!=null)body.mass=FlightRules.EmptyMass+Mathf.Clamp(cargo.GetInventory().GetTotalWeight()*.5f,0f,600f);
            }
        }
        private void Update()
        {
            // Runs on every client and reads only synced values, so remote craft animate the same
            // way.
            if(!Valid)return;bool engine=EngineOn;float rate=PowerPercent*.01f;
            // RPM targets 240 plus 220 at full throttle, 350 at half, and moves 150 per second.
            rpm=Mathf.MoveTowards(rpm,engine?240f+rate*220f:0f,Time.deltaTime*150f);
            // The stick tilts 12 degrees per unit of synced pitch and steer, smoothed.
            if(stick)stick.localRotation=Quaternion.Slerp(stick.localRotation,Quaternion.Euler(-view.GetZDO().GetFloat("cg_stickpitch_v2",0f)*12f,0f,-view.GetZDO().GetFloat("cg_steer_v1")*12f),Time.deltaTime*8f);
            // rpm*6 degrees per second is rpm revolutions per minute; the pusher turns at twice
            // the rotor rate.
            if(rotor)rotor.Rotate(Vector3.up,rpm*6f*Time.deltaTime,Space.Self);if(pusher)pusher.Rotate(Vector3.forward,rpm*12f*Time.deltaTime,Space.Self);
            // Wheels spin with the signed forward speed, so they turn backwards when reversing.
            foreach(Transform wheel in wheels)if(wheel)wheel.Rotate(Vector3.right,view.GetZDO().GetFloat(SpeedKey)*Time.deltaTime*160f,Space.Self);
            // Adding forward and down aims the lights 45 degrees below the horizon; if the nose
            // points straight up or down, the yaw supplies the forward direction.
            foreach(Light light in surveyLights){if(!light)continue;Vector3 forward=Vector3.ProjectOnPlane(transform.forward,Vector3.up);if(forward.sqrMagnitude<.0001f)forward=Quaternion.Euler(0f,transform.eulerAngles.y,0f)*Vector3.forward;light.transform.rotation=Quaternion.LookRotation(forward.normalized+Vector3.down,Vector3.up);light.enabled=engine&&LampsOn;}
            // Volume fades toward 0.32 at 0.35 per second, and the clip stops once silent with the
            // engine off.
            if(sound){if(engine&&!sound.isPlaying)sound.Play();sound.volume=Mathf.MoveTowards(sound.volume,engine?.32f:0f,Time.deltaTime*.35f);sound.pitch=.62f+rate*.9f;if(!engine&&sound.volume<=.001f&&sound.isPlaying)sound.Stop();}
        }
        /// <summary>
        /// Detaches the local player if their attach point sits under this craft, so they are not
        /// left attached to a destroyed object.
        /// </summary>
        private void OnDestroy(){Player player=Player.m_localPlayer;if(player&&player.GetAttachPoint()&&player.GetAttachPoint().IsChildOf(transform)){player.AttachStop();player.StopDoodadControl();}}
    }
}
