/*
 * Adds a playable character and a companion body, Enma, to the game's content. Awake binds config,
 * loads media and installs helpers, then Build clones stock Commando and Merc prefabs and
 * reconfigures them, then Hooks attaches stat and damage handlers. The nested Provider copies the
 * static prefabs, lists and definitions into a content pack when the content manager loads, so
 * Build must have filled them first. The rest of the file holds a lobby component that plays a
 * selection voice line, the pole-vault skill state, and a guard component that the vault arms to
 * give back an air jump and suppress fall damage until landing.
 */
using BepInEx;using BepInEx.Configuration;using BepInEx.Logging;using System;
using System.Collections.Generic;using System.Reflection;using R2API;
using R2API.Utils;using RoR2;using RoR2.ContentManagement;using RoR2.Skills;
using System.Collections;using System.Linq;using UnityEngine;
using UnityEngine.Networking;

namespace HiruzenMod {
[BepInPlugin(Id, "Hiruzen Sarutobi", Version)]
[BepInDependency("com.bepis.r2api.prefab")]
[BepInDependency("com.bepis.r2api.language")]
[BepInDependency("com.bepis.r2api.recalculatestats")]
[BepInDependency("com.bepis.r2api.sound")]
[BepInDependency("com.KingEnderBrine.ExtraSkillSlots")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
public sealed class Plugin : BaseUnityPlugin {
    /// <summary>
    /// Id is both the BepInEx plugin GUID and the content pack identifier set in the Provider.
    /// </summary>
    public const string Id="henry.HiruzenSarutobi";public const string Version="1.1.5";
    public static Plugin Instance;public static ManualLogSource Log;
    /// <summary>
    /// Filled by Build and BuildEnma during Awake. The Provider reads them later, and
    /// HiruzenSelectionVoice uses Body to look up its catalog index.
    /// </summary>
    public static GameObject Body,Display,Master,EnmaBody,EnmaMaster;
    public static SurvivorDef Survivor;
    public static BuffDef Soaked;
    /// <summary>
    /// This file only reads these lists. They are copied to arrays in LoadStaticContentAsync, so
    /// entries added after that point are not registered.
    /// </summary>
    public static readonly List<SkillDef> Skills=new List<SkillDef>();
    public static readonly List<SkillFamily> Families=new List<SkillFamily>();
    public static readonly List<GameObject> NetworkPrefabs=new List<GameObject>();
    public static readonly List<GameObject> ExtraBodies=new List<GameObject>();
    /// <summary>
    /// Handed to the content pack's entityStateTypes in the Provider. The list covers the main and
    /// death states of both bodies and the skill states.
    /// </summary>
    public static readonly Type[] StateTypes={typeof(HiruzenMain),typeof(HiruzenDeath),
        typeof(StaffCombo),typeof(ShurikenBarrage),typeof(WaterCast),typeof(LightningCast),typeof(ElementPlaceholder),
        typeof(VaultPlaceholder),typeof(FiveStylePlaceholder),typeof(PoleVault),typeof(Feint),
        typeof(WindCast),typeof(FireBreath),typeof(EarthCast),typeof(FiveStyleCast),
        typeof(CycleElement),typeof(EnmaSwap),typeof(EnmaStrike),typeof(EnmaDeath)};
    /// <summary>
    /// Order matters here: config is bound before anything reads Tuning, and Build fills the
    /// statics before Hooks and the content load use them.
    /// </summary>
    void Awake(){Instance=this;Log=Logger;Tuning.Bind(Config);Media.Load();Snd.Init();Inputs.Install();WallRun.Install();SkinMigration10.Install();gameObject.AddComponent<HiruzenSelectionVoice>();Build();Hooks();
        ContentManager.collectContentPackProviders+=add=>add(new Provider());
        Logger.LogInfo("HIRUZEN_BUILD "+Version+" path="+Info.Location);
        // After the game loads, this touches meshes, materials, textures and effect resources
        // once. Any exception is only logged as HIRUZEN_WARM, so loading continues.
        RoR2Application.onLoad+=delegate{try{string r;Rigs.RestMesh("Wall",out r);Rigs.Mat(r);string r2;Rigs.RestMesh("Fuma",out r2);Rigs.Mat(r2);Media.Texture("fire_flame.png");Media.Texture("wind_streak.png");Media.Texture("water_body.png");var m=Fx.SmokeMat;var rk=Fx.Rocks;Fx.Debris(Vector3.zero,0,0,0,1,1);}catch(Exception e){Logger.LogWarning("HIRUZEN_WARM "+e.Message);}};
        // The log shows the catalog indices of both bodies; a body missing from the catalog shows
        // as BodyIndex.None.
        RoR2Application.onLoad+=delegate{Logger.LogInfo("HIRUZEN_READY body="+BodyCatalog.FindBodyIndex(Body)+" enma="+BodyCatalog.FindBodyIndex(EnmaBody)+" skills="+Skills.Count);};
    }

    /// <summary>
    /// Registers every text token the body, survivor, skins and Enma prefab refer to.
    /// </summary>
    static void Tokens() {
        LanguageAPI.Add("HIRUZEN_NAME", "Hiruzen Sarutobi");
        LanguageAPI.Add("HIRUZEN_SUBTITLE", "The Professor");
        LanguageAPI.Add("HIRUZEN_DESCRIPTION",
            "The Third Hokage, the Professor, fights with Monkey King Enma as his extending Adamantine Staff, or at his side, and commands all five chakra natures." +
            "<color=#CCD3E0>\n\n< ! > Tap C to swap: recalling Enma empowers your next staff strike; deploying him lands a leaping slam." +
            "\n\n< ! > X cycles the element on M2. Each element keeps its own cooldown, so cycle to whatever is ready." +
            "\n\n< ! > Soak enemies with Water, then strike them with Lightning.</color>");
        LanguageAPI.Add("HIRUZEN_OUTRO", "..and so he left, an old man walking home with his pipe unlit and his lessons still unfinished.");
        LanguageAPI.Add("HIRUZEN_FAIL", "..and so he vanished, trusting that someone, somewhere, had been listening.");
        LanguageAPI.Add("HIRUZEN_LORE",
            "<style=cMono>// Field notes recovered from a satchel, ink smudged by rain //</style>\n\n" +
            "They called me the Professor because I never stopped asking questions. They called me the God of Shinobi because, for a while, I always seemed to have an answer. Both names were generous. The truth is that I was a student for longer than I was ever a teacher, and I only kept up by reading everything twice.\n\n" +
            "Enma grumbles that I talk too much for a man who claims to be listening. He has been my staff, my shield and my sparring partner for longer than most of my students have been alive. When I put him in my hand he becomes unbreakable; when I set him down he becomes the worst-tempered monkey on any battlefield. I would not trade either version of him.\n\n" +
            "Fire, water, wind, earth, lightning. My teacher, Lord Second, could bend a river to his will; I only learned that every element has a conversation with the others, and that a good shinobi knows when to start it. Soak the ground and the lightning follows. Feed the wind and the fire grows. Raise a wall, and the flame will make it a furnace.\n\n" +
            "I do not know this planet. Its creatures do not know me. But I have buried friends, raised a village, watched my own son pick up the blades I could never teach him to love, and sent my best student out into the world to write books I pretend not to read. A strange sky is not enough to make me forget how to protect people.\n\n" +
            "If you find these notes, know this: the will of fire does not need a village to burn in. It only needs someone stubborn enough to carry it.");
        LanguageAPI.Add("HIRUZEN_SKIN_BATTLE", "Professor (Battle Garb)");
        LanguageAPI.Add("HIRUZEN_SKIN_REANIM", "Reanimation");
        LanguageAPI.Add("HIRUZEN_ENMA_NAME", "Monkey King Enma");
    }

    /// <summary>
    /// Builds the buff, the survivor body, its lobby display, the SurvivorDef, an AI master, then
    /// Enma and the effect actors. Each clone is edited in place before the content pack is filled.
    /// </summary>
    void Build() {
        Tokens();
        Fx.Prepare();
        // Soaked is a non-stacking debuff; re-applying it does not raise a count.
        Soaked=ScriptableObject.CreateInstance<BuffDef>();Soaked.name="HiruzenSoaked";
        Soaked.buffColor=new Color(0.45f,0.75f,1f);Soaked.iconSprite=Media.Icon("soaked");
        Soaked.canStack=false;Soaked.isDebuff=true;

        // A clone of the Commando body; InstantiateClone registers it for networking by default,
        // unlike the display at 86.
        Body=PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"),"HiruzenBody");
        var body=Body.GetComponent<CharacterBody>();
        body.baseNameToken="HIRUZEN_NAME";body.subtitleNameToken="HIRUZEN_SUBTITLE";
        // Stats grow per level past 1. At level 10, max health is 140+42*9=518 and damage is
        // 12+2.4*9=33.6.
        body.baseMaxHealth=140;body.levelMaxHealth=42;
        body.baseDamage=12;body.levelDamage=2.4f;body.baseArmor=0;
        body.baseRegen=1;body.levelRegen=0.2f;
        body.baseMoveSpeed=7;body.sprintingSpeedMultiplier=1.45f;body.baseAcceleration=80;body.baseJumpPower=16;body.baseJumpCount=1;
        body.bodyColor=new Color(0.85f,0.62f,0.2f);body.portraitIcon=Media.Icon("portrait").texture;
        Body.GetComponent<CharacterMotor>().airControl=0.6f;

        // Only the main state of the "Body" machine is replaced. The inherited initial state is
        // kept, unlike Enma at 120 where both are set.
        foreach(var sm in Body.GetComponents<EntityStateMachine>())
            if(sm.customName=="Body")sm.mainStateType=new EntityStates.SerializableEntityStateType(typeof(HiruzenMain));
        // Two extra machines let Enma swaps and element states run alongside the Body machine's
        // movement and skill states.
        AddMachine(Body,"Enma");AddMachine(Body,"Element");
        Body.GetComponent<CharacterDeathBehavior>().deathState=new EntityStates.SerializableEntityStateType(typeof(HiruzenDeath));
        Body.AddComponent<EnmaController>();Body.AddComponent<ElementController>();
        Body.AddComponent<WallRun>();Body.AddComponent<HiruzenRemoteMotion>();
        CharVisual.Build(Body.GetComponent<ModelLocator>().modelTransform.gameObject,false);
        SkillSetup.Build(Body);

        // Passing false skips network registration, because the lobby display is never spawned
        // over the network.
        Display=PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"),"HiruzenDisplay",false);
        var display=Display.GetComponentInChildren<CharacterModel>(true);
        // If no CharacterModel child exists, the visuals are built on the display root instead.
        CharVisual.Build(display?display.gameObject:Display,display:true);
        // Animators are switched off and their controllers cleared, so the inherited Commando
        // animations cannot drive the display.
        foreach(var animator in Display.GetComponentsInChildren<Animator>(true)){
            animator.enabled=false;animator.runtimeAnimatorController=null;
        }
        // The display is inert cosmetics; it must not play Wwise or Commando grunt/AkEvent audio.
        foreach(var c in Display.GetComponentsInChildren<Component>(true))
            if(c&&(c.GetType().Name=="AkEvent"||c.GetType().Name=="AkAmbient"||c.GetType().Name=="PlaySoundOnEvent"))UnityEngine.Object.DestroyImmediate(c);

        Survivor=ScriptableObject.CreateInstance<SurvivorDef>();
        Survivor.name="HiruzenSurvivor";Survivor.cachedName="HiruzenSarutobi";
        Survivor.bodyPrefab=Body;Survivor.displayPrefab=Display;
        Survivor.displayNameToken="HIRUZEN_NAME";Survivor.descriptionToken="HIRUZEN_DESCRIPTION";
        Survivor.outroFlavorToken="HIRUZEN_OUTRO";Survivor.mainEndingEscapeFailureFlavorToken="HIRUZEN_FAIL";
        // desiredSortPosition orders the survivor among others on the character select screen.
        Survivor.primaryColor=body.bodyColor;Survivor.desiredSortPosition=110;

        // The Merc monster master's AI is reused, pointed at this body.
        Master=PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster"),"HiruzenMonsterMaster");
        Master.GetComponent<CharacterMaster>().bodyPrefab=Body;

        BuildEnma();
        VortexActor.Build();GaleZone.Build();EarthWall.Build();DecoyActor.Build();FiveStyleActor.Build();
    }

    static void BuildEnma() {
        EnmaBody=PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"),"HiruzenEnmaBody");
        var body=EnmaBody.GetComponent<CharacterBody>();
        body.baseNameToken="HIRUZEN_ENMA_NAME";body.subtitleNameToken="";
        // Enma is tankier than Hiruzen. At level 10 he has 320+96*9=1184 health, plus a flat 20
        // armor.
        body.baseMaxHealth=320;body.levelMaxHealth=96;
        body.baseDamage=12;body.levelDamage=2.4f;body.baseArmor=20;
        body.baseRegen=2;body.levelRegen=0.4f;
        body.baseMoveSpeed=9.5f;body.sprintingSpeedMultiplier=1.4f;body.baseAcceleration=90;body.baseJumpPower=18;body.baseJumpCount=1;
        // Enma always ignores fall damage, so VaultFallGuard would never need to add or remove
        // this flag on him.
        body.bodyFlags|=CharacterBody.BodyFlags.IgnoreFallDamage;body.portraitIcon=Media.Icon("enma").texture;
        body.bodyColor=new Color(0.9f,0.8f,0.6f);
        // Both the initial and main state are set to the generic main state, replacing the
        // Commando state on this machine.
        foreach(var esm in EnmaBody.GetComponents<EntityStateMachine>())
            if(esm.customName=="Body")esm.initialStateType=esm.mainStateType=new EntityStates.SerializableEntityStateType(typeof(EntityStates.GenericCharacterMain));
        EnmaBody.GetComponent<CharacterDeathBehavior>().deathState=new EntityStates.SerializableEntityStateType(typeof(EnmaDeath));
        var model=EnmaBody.GetComponent<ModelLocator>().modelTransform.gameObject;
        // Enma's visible model is bulkier than the inherited hurtbox colliders, so they are enlarged.
        CharVisual.Build(model,enma:true);
        foreach(var hb in model.GetComponentsInChildren<HurtBox>(true)){
            var c=hb.GetComponent<CapsuleCollider>();
            // The radius grows by 25% and the height by 20%. The center moves by the same 20% so
            // the capsule stays aligned; a radius of 0.4 becomes 0.5.
            if(c){c.radius*=1.25f;c.height*=1.2f;c.center*=1.2f;}
        }
        // EnmaBrain is added on the body, while the master's inherited skill drivers and BaseAI
        // are destroyed below, so the stock monster AI does not steer Enma.
        EnmaBody.AddComponent<EnmaBrain>();EnmaBody.AddComponent<HiruzenRemoteMotion>();
        // Clearing logUnlockableDef keeps a kill of Enma from granting a monster log.
        foreach(var dr in EnmaBody.GetComponents<DeathRewards>())dr.logUnlockableDef=null;

        EnmaMaster=PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMonsterMaster"),"HiruzenEnmaMaster");
        // DestroyImmediate is used because these are prefab components being edited before any
        // instance exists.
        foreach(var d in EnmaMaster.GetComponents<RoR2.CharacterAI.AISkillDriver>())UnityEngine.Object.DestroyImmediate(d);
        foreach(var ai in EnmaMaster.GetComponents<RoR2.CharacterAI.BaseAI>())UnityEngine.Object.DestroyImmediate(ai);
        var master=EnmaMaster.GetComponent<CharacterMaster>();
        // The master is removed along with the body when Enma dies, and his death does not hold
        // off a game over.
        master.bodyPrefab=EnmaBody;master.destroyOnBodyDeath=true;master.preventGameOver=false;
    }

    /// <summary>
    /// Adds a machine that starts and rests in Idle. The prefab must already have a
    /// NetworkStateMachine; otherwise reading the field fails.
    /// </summary>
    static void AddMachine(GameObject prefab,string name) {
        var sm=prefab.AddComponent<EntityStateMachine>();
        sm.customName=name;sm.initialStateType=sm.mainStateType=new EntityStates.SerializableEntityStateType(typeof(EntityStates.Idle));
        // NetworkStateMachine only syncs the machines in its own serialized array, so the new one is appended there.
        var net=prefab.GetComponent<NetworkStateMachine>();
        // The field is looked up for both public and non-public access, because the array is
        // serialized but not exposed.
        var f=typeof(NetworkStateMachine).GetField("stateMachines",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public);
        var arr=(EntityStateMachine[])f.GetValue(net);f.SetValue(net,arr.Concat(new[]{sm}).ToArray());
        var death=prefab.GetComponent<CharacterDeathBehavior>();
        // CharacterDeathBehavior puts the machines in idleStateMachine into Idle on death, so the
        // new machine stops with the others.
        if(death)death.idleStateMachine=death.idleStateMachine.Concat(new[]{sm}).ToArray();
    }

    void Hooks(){
        // Runs the original stat calculation first, so ElementController.AfterStats sees final
        // values. It runs for every body, and any exception is logged, not rethrown.
        On.RoR2.CharacterBody.RecalculateStats+=(orig,self)=>{orig(self);try{ElementController.AfterStats(self);}catch(Exception e){Log.LogWarning("HIRUZEN_STATS "+e.Message);}};
        // Staff armor is added only while the body's EnmaController reports the Staff form. Bodies
        // without the controller are untouched.
        R2API.RecalculateStatsAPI.GetStatCoefficients+=(body,args)=>{var c=body?body.GetComponent<EnmaController>():null;
            if(c&&c.CurrentForm==EnmaController.Form.Staff)args.armorAdd+=Tuning.StaffArmor.Value;};
        // Remember who last damaged a body that carries an EnmaController.
        GlobalEventManager.onServerDamageDealt+=report=>{
            // The report, victim and attacker are all checked first, so environmental damage with
            // no attacker body leaves the last record unchanged.
            if(report==null||!report.victimBody||!report.attackerBody)return;
            var c=report.victimBody.GetComponent<EnmaController>();
            if(c){c.LastAttacker=report.attackerBody;c.LastAttackedAt=Time.time;}};
        // The last three installers wait for onLoad, when catalogs and game resources are
        // available.
        ElementPips.Install();
        RoR2Application.onLoad+=SoakedFx.Install;
        RoR2Application.onLoad+=CharVisual.InstallHiruzenRules;
        RoR2Application.onLoad+=FiveStyleLook.WarmPool;
    }

    /// <summary>
    /// Feeds the prefabs and definitions built in Awake to the content manager. Only
    /// LoadStaticContentAsync does real work.
    /// </summary>
    sealed class Provider:IContentPackProvider {
        readonly ContentPack pack=new ContentPack();
        string IContentPackProvider.identifier=>Id;
        IEnumerator IContentPackProvider.LoadStaticContentAsync(LoadStaticContentAsyncArgs args){
            // The identifier's setter is not public, so it is set through reflection using the
            // same Id as the plugin.
            typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(pack,new object[]{Id});
            // The lists are snapshotted as arrays here; bodies built earlier by other helpers
            // arrive through ExtraBodies.
            pack.bodyPrefabs.Add(new[]{Body,EnmaBody});pack.bodyPrefabs.Add(ExtraBodies.ToArray());
            pack.survivorDefs.Add(new[]{Survivor});
            pack.masterPrefabs.Add(new[]{Master,EnmaMaster});
            pack.skillDefs.Add(Skills.ToArray());pack.skillFamilies.Add(Families.ToArray());
            pack.buffDefs.Add(new[]{Soaked});
            pack.networkedObjectPrefabs.Add(NetworkPrefabs.ToArray());
            pack.effectDefs.Add(Fx.Effects.ToArray());
            pack.entityStateTypes.Add(StateTypes);
            args.ReportProgress(1);yield break;
        }
        /// <summary>
        /// Copies the prepared pack into the manager's output. Finalizing only reports completion.
        /// </summary>
        IEnumerator IContentPackProvider.GenerateContentPackAsync(GetContentPackAsyncArgs args){ContentPack.Copy(pack,args.output);args.ReportProgress(1);yield break;}
        IEnumerator IContentPackProvider.FinalizeAsync(FinalizeAsyncArgs args){args.ReportProgress(1);yield break;}
    }
}

// Plays the character-select voice line when a local player picks this survivor in the lobby,
// in the voice language chosen in that player's loadout.
public sealed class HiruzenSelectionVoice : MonoBehaviour {
    /// <summary>
    /// Maps each local user to the last (body, language) key seen, so a line plays only when the
    /// selection changes.
    /// </summary>
    readonly Dictionary<RoR2.NetworkUser,int> choices=new Dictionary<RoR2.NetworkUser,int>();
    /// <summary>
    /// playing is the Wwise playing ID, with 0 meaning nothing is playing. Plays counts lines
    /// started across all instances.
    /// </summary>
    GameObject emitter;uint playing;float nextPoll;public static int Plays;
    void Update(){
        // Leaving the lobby clears the remembered choices, so returning to it and picking the
        // survivor again replays the line.
        if(!RoR2.PreGameController.instance){ if(choices.Count>0)choices.Clear();Stop();return; }
        if(Time.unscaledTime<nextPoll)return;
        // Polls every 0.1 s of unscaled time, so it keeps working when the time scale is 0.
        nextPoll=Time.unscaledTime+0.1f;
        var hiruzenIndex=RoR2.BodyCatalog.FindBodyIndex(Plugin.Body);
        foreach(var user in RoR2.NetworkUser.readOnlyInstancesList){
            if(!user||!user.isLocalPlayer)continue;
            var body=user.bodyIndexPreference;
            // Japanese is the default. The loadout is read only when this survivor is the selected
            // body, and any exception there keeps the default.
            var lang=VoiceLoadout.Lang.Japanese;
            try{var profile=user.localUser!=null?user.localUser.userProfile:null;
                if(profile!=null&&body==hiruzenIndex)lang=VoiceLoadout.Get(profile.loadout,body);}catch{}
            // The key is body*2 plus the language's integer value. Body index 37 with language
            // value 1 gives 75.
            int choice=(int)body*2+(int)lang;
            int previous;
            // An unchanged key is skipped, so the line is not restarted on every poll.
            if(choices.TryGetValue(user,out previous)&&previous==choice)continue;
            choices[user]=choice;
            // A new selection replaces the previous line instead of stacking on top of it.
            Stop();
            // The previous line is already stopped above, so switching to another survivor
            // silences it.
            if(body!=hiruzenIndex)continue;
            string eventName=lang==VoiceLoadout.Lang.English?"Play_Hiruzen_VE_Select":"Play_Hiruzen_V_Select";
            var camera=Camera.main;
            emitter=new GameObject("Hiruzen selection voice");
            // The emitter sits one unit in front of the main camera; with no camera it stays at
            // the world origin.
            if(camera)emitter.transform.position=camera.transform.position+camera.transform.forward;
            emitter.AddComponent<AkGameObj>();playing=AkSoundEngine.PostEvent(eventName,emitter);
            // The temporary emitter object is destroyed after 3.2 seconds.
            Plays++;UnityEngine.Object.Destroy(emitter,3.2f);
            Plugin.Log.LogInfo("HIRUZEN_SELECT_VOICE lang="+lang+" event="+eventName+" id="+playing+" plays="+Plays);
        }
    }
    /// <summary>
    /// StopPlayingID fades over 80 ms. The emitter is destroyed 0.1 s later, after the fade has
    /// finished.
    /// </summary>
    void Stop(){if(playing!=0)AkSoundEngine.StopPlayingID(playing,80);playing=0;if(emitter)UnityEngine.Object.Destroy(emitter,0.1f);emitter=null;}
    void OnDestroy(){Stop();}
}

/// <summary>Pole vault: plant the staff on the ground, hold, then let go of the utility key
/// to spring skyward. An early release gives a short hop with a smaller charge.
/// VaultFallGuard restores an air jump on the way down.</summary>
public sealed class PoleVault:EntityStates.BaseSkillState {
    /// <summary>
    /// PlantTime is the shortest hold before a release counts, MaxHold forces the launch, and
    /// HoldAfter is how long the state lasts after launch.
    /// </summary>
    const float PlantTime=0.14f,MaxHold=0.45f,HoldAfter=0.3f;
    /// <summary>
    /// UpScale multiplies the vertical launch speed.
    /// </summary>
    public const float UpScale=1.732f;
    Vector3 plant,dir;bool launched;float charge,launchedAt;ActionPlay play;StaffPlant sp;
    public override void OnEnter(){
        // Uses move input when it is meaningful, else the facing direction. The direction is
        // flattened to the ground plane, and world forward is the fallback when it is near zero.
        base.OnEnter();dir=inputBank.moveVector.sqrMagnitude>.1f?inputBank.moveVector:characterDirection.forward;
        dir.y=0;dir=dir.sqrMagnitude>.01f?dir.normalized:Vector3.forward;
        // The staff tip is planted just ahead of the feet.
        Vector3 tipTarget=characterBody.footPosition+dir*1.1f;
        // TryGround starts one unit above the tip target with 6 as its second argument. If it
        // fails, the tip goes 0.2 below foot level, 1.1 ahead.
        plant=Combat.TryGround(tipTarget+Vector3.up,6,out var ground)?ground:
            characterBody.footPosition+dir*1.1f-Vector3.up*0.2f;
        if(characterDirection)characterDirection.forward=dir;
        var look=CharVisual.Find(characterBody);
        // The StaffPlant keeps the staff visually planted until MaxHold plus HoldAfter. Launch
        // shortens this at 261.
        if(look){play=new ActionPlay{clip="cmb19",startF=2f,endF=30f,duration=0.9f,pinRoot=true};
            look.PlayAction(play);sp=new StaffPlant{ground=plant,until=Time.time+MaxHold+HoldAfter};
            look.Plant=sp;}
        Snd.Sfx("S_SwingLarge",gameObject);Combat.Trace?.Invoke("VAULT_ENTER grounded="+(characterMotor&&characterMotor.isGrounded));
    }
    public override void FixedUpdate(){
        base.FixedUpdate();
        if(!launched){
            // While charging, the authority keeps 35% of horizontal speed each tick and allows no
            // downward speed. 10 m/s drops to 3.5, then 1.225.
            if(isAuthority&&characterMotor)characterMotor.velocity=new Vector3(characterMotor.velocity.x*0.35f,Mathf.Max(characterMotor.velocity.y,0),
                characterMotor.velocity.z*0.35f);
            // Non-authority copies cannot read the key, so a remote upward speed above 8 stands in
            // for the release.
            var remote=isAuthority?null:HiruzenRemoteMotion.For(characterBody);
            bool released=fixedAge>=PlantTime&&(fixedAge>=MaxHold||(isAuthority?!inputBank.skill3.down:
                remote&&remote.RawVelocity.y>8));
            if(released){
                launched=true;launchedAt=fixedAge;
                // Charge maps hold time onto 0..1 between 0.16 s and MaxHold. A release at 0.14 s
                // gives 0, at 0.3 s about 0.48, and at 0.45 s gives 1.
                charge=Mathf.InverseLerp(PlantTime+0.02f,MaxHold,fixedAge);
                if(isAuthority&&characterMotor){
                    if(inputBank.moveVector.sqrMagnitude>.1f){var d=inputBank.moveVector;d.y=0;dir=d.normalized;}
                    // Unground first so the motor does not snap the launch back onto the floor.
                    characterMotor.Motor.ForceUnground(.1f);
                    // At charge 0 the launch is 15 forward and 19*1.732≈32.9 up. At charge 1 it is
                    // 21 forward and about 52 up.
                    characterMotor.velocity=dir*Mathf.Lerp(15,21,charge)+Vector3.up*Mathf.Lerp(19,30,charge)*UpScale;
                }
                // Arm runs on every copy of the state. The air-jump grant inside the guard still
                // needs effective authority.
                VaultFallGuard.Arm(characterBody);
                // After launch, the planted staff visual is kept for HoldAfter more seconds.
                if(sp!=null)sp.until=Time.time+HoldAfter;
                RoR2.Util.PlaySound("Play_loader_shift_release",gameObject);
                Combat.Trace?.Invoke("VAULT_LAUNCH charge="+charge.ToString("0.00")+" held="+fixedAge.ToString("0.00"));
            }
        }
        // Only the authority leaves the state, HoldAfter seconds after launch; other copies follow
        // the network.
        if(isAuthority&&launched&&fixedAge-launchedAt>=HoldAfter)outer.SetNextStateToMain();
    }
    /// <summary>
    /// Plant is cleared only if it still holds this state's StaffPlant, so a newer plant set by
    /// another action survives.
    /// </summary>
    public override void OnExit(){var look=CharVisual.Find(characterBody);
        if(look){look.EndAction(play);if(look.Plant==sp)look.Plant=null;}
        base.OnExit();
    }
    // Once launched, any state may take over.
    public override EntityStates.InterruptPriority GetMinimumInterruptPriority()=>
        launched?EntityStates.InterruptPriority.Any:EntityStates.InterruptPriority.PrioritySkill;
}

/// <summary>After a pole vault, gives back one air jump once the body has left the ground and
/// ignores fall damage until it lands again (or at most 12 seconds).</summary>
public sealed class VaultFallGuard:MonoBehaviour {
    RoR2.CharacterBody body;
    bool added,left,jumpGiven;
    float armedAt,y0,apex;
    /// <summary>
    /// Reuses an existing guard and resets its tracking on each arm. With no body it does nothing.
    /// </summary>
    public static void Arm(RoR2.CharacterBody b){
        if(!b)return;
        var g=b.GetComponent<VaultFallGuard>()??b.gameObject.AddComponent<VaultFallGuard>();
        g.body=b;g.armedAt=Time.time;g.left=false;g.y0=b.footPosition.y;g.apex=g.y0;g.jumpGiven=false;
        // The flag is added only if missing, and added records that. The guard later removes only
        // a flag it set itself.
        if((b.bodyFlags&RoR2.CharacterBody.BodyFlags.IgnoreFallDamage)==0){
            b.bodyFlags|=RoR2.CharacterBody.BodyFlags.IgnoreFallDamage;g.added=true;}
        g.enabled=true;
    }
    void FixedUpdate(){
        if(!body){enabled=false;return;}
        var m=body.characterMotor;if(!m)return;
        // left latches true on the first airborne tick and stays true until the guard ends.
        if(!m.isGrounded)left=true;
        apex=Mathf.Max(apex,body.footPosition.y);
        // Waits 0.1 s and for the body to leave the ground, then runs once on the authority.
        // Lowering jumpCount by one, floored at 0, makes one more jump usable, so a count of 1
        // becomes 0.
        if(!jumpGiven&&left&&Time.time-armedAt>0.1f&&m.hasEffectiveAuthority){
            jumpGiven=true;
            int before=m.jumpCount;
            m.jumpCount=Mathf.Max(0,m.jumpCount-1);
            Combat.Trace?.Invoke("VAULT_AIRJUMP jumpCount "+before+" -> "+
                m.jumpCount+" max="+body.maxJumpCount+" y="+(body.footPosition.y-y0).ToString("0.0"));
        }
        // The guard ends on landing more than 0.25 s after arming, once the body has left the
        // ground, or after 12 s. It then disables itself until armed again.
        if((left&&m.isGrounded&&Time.time-armedAt>0.25f)||Time.time-armedAt>12f){
            if(added)body.bodyFlags&=~RoR2.CharacterBody.BodyFlags.IgnoreFallDamage;
            added=false;enabled=false;
            Combat.Trace?.Invoke("VAULT_LANDED guard off apex="+(apex-y0).ToString("0.0")+
                " hp="+body.healthComponent.health.ToString("0"));
        }
    }
}
}
