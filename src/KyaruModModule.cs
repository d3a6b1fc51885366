/*
 * Replaces the Celeste player sprite with custom Kyaru sprites through Everest On and IL hooks.
 * Load registers hooks that, whenever a PlayerSprite is built, pick a custom PlayerSpriteMode from
 * the settings and session, then load the matching sprite under a stored spriteName. The lookout,
 * sprite bank and star-fly texture hooks read that state or the same settings to swap in matching
 * assets. The static backpackOn and playback flags are shared by every hook and change only when a
 * non-ghost PlayerSprite is built while a level or level loader is the scene. IL patches on four
 * methods fold the custom modes back into vanilla ones wherever get_Mode is read, and optional
 * JungleHelper detours route its lantern sprite logic into Kyaru modes.
 */
using System;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using MonoMod.Utils;
using Mono.Cecil.Cil;
using ExtendedVariants;
using ExtendedVariants.Module;
using Celeste.Mod.KyaruMod;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.KyaruMod;

public class KyaruModModule : EverestModule {
    /// <summary>
    /// Handles for the detours into JungleHelper.
    /// </summary>
    static private Hook
        //Jungle
        Jungle_ChangePlayerSpriteMode, Jungle_HasLantern;
    /// <summary>
    /// Stores the instance so the static hooks can reach Settings through it.
    /// </summary>
    public KyaruModModule() {
        Instance = this;
    }

    /// <summary>
    /// backpackOn picks the A (backpack) or B (no backpack) variant of every custom mode, and
    /// playback, taken from the MadelineIsSilhouette variant, forces the playback modes ahead of
    /// the sprite setting.
    /// </summary>
    public static bool Hooked = false, playback = false, backpackOn = true;
    public static KyaruModModule Instance { get; private set; }

    public override Type SettingsType => typeof(KyaruModSettings);
    public static KyaruModSettings Settings => Instance._Settings as KyaruModSettings;

    /// <summary>
    /// Registers the hooks that stay for the module's lifetime; the Player.Render IL hook and the
    /// JungleHelper detours are added separately by LoadHooks, which the Enabled setting calls.
    /// </summary>
    public override void Load() {
        // Provide our custom player sprite here.
        On.Celeste.LevelLoader.ctor += on_LevelLoader_ctor;
        On.Celeste.PlayerSprite.ctor += on_PlayerSprite_ctor;
        On.Monocle.SpriteBank.CreateOn += SpriteBankCreateOn;
        On.Celeste.Lookout.Interact += on_Lookout_Interact;
        On.Monocle.SpriteBank.Create += SpriteBankCreateHook;
        // A second CreateOn hook that only forwards to the next handler.
        On.Monocle.SpriteBank.CreateOn += SpriteBankCreateOnHook;

        // In each of these methods, reads of PlayerSprite.Mode are rewritten by
        // patch_SpriteMode_Checks so the vanilla comparisons recognise the custom modes.
        IL.Celeste.Player.UpdateHair += patch_SpriteMode_Checks;
        IL.Celeste.Player.DashUpdate += patch_SpriteMode_Checks;
        IL.Celeste.Player.GetTrailColor += patch_SpriteMode_Checks;
        IL.Celeste.PlayerPlayback.SetFrame += patch_SpriteMode_Checks;
    }

    public override void Unload() {
        On.Celeste.LevelLoader.ctor -= on_LevelLoader_ctor;
        On.Celeste.PlayerSprite.ctor -= on_PlayerSprite_ctor;
        On.Monocle.SpriteBank.CreateOn -= SpriteBankCreateOn;
        On.Celeste.Lookout.Interact -= on_Lookout_Interact;
        On.Monocle.SpriteBank.Create -= SpriteBankCreateHook;
        On.Monocle.SpriteBank.CreateOn -= SpriteBankCreateOnHook;

        IL.Celeste.Player.UpdateHair -= patch_SpriteMode_Checks;
        IL.Celeste.Player.DashUpdate -= patch_SpriteMode_Checks;
        IL.Celeste.Player.GetTrailColor -= patch_SpriteMode_Checks;
        IL.Celeste.PlayerPlayback.SetFrame -= patch_SpriteMode_Checks;
        // Also drops the Render IL hook and the JungleHelper detours, which Load does not add
        // itself.
        UnloadHooks();
    }

    /// <summary>
    /// Removing before re-adding makes MonoMod rebuild Player.Render, so the patch picks up the
    /// current backpackOn, since the skin folder is fixed when the IL is built. When the mod is
    /// disabled the hook stays removed.
    /// </summary>
    public static void PlayerRenderIlHook_LoopReload() {
        IL.Celeste.Player.Render -= PlayerRenderIlHook;
        if (Settings.Enabled) {
            IL.Celeste.Player.Render += PlayerRenderIlHook;
        }
    }

    static public void LoadHooks() {
        IL.Celeste.Player.Render += PlayerRenderIlHook;
        // The detours are made only when a JungleHelper matching version 1.0.8 is loaded, because
        // the reflection below needs its EnforceSkinController type.
        if (Everest.Loader.DependencyLoaded(new EverestModuleMetadata() { Name = "JungleHelper", Version = new Version(1, 0, 8) })) {
            JungleHelperInstalled_Hook();
        }
    }
    static public void UnloadHooks() {
        IL.Celeste.Player.Render -= PlayerRenderIlHook;
        // Same dependency check as LoadHooks; the handles are disposed and nulled so a later
        // LoadHooks can create fresh ones.
        if (Everest.Loader.DependencyLoaded(new EverestModuleMetadata() { Name = "JungleHelper", Version = new Version(1, 0, 8) })) {
            Jungle_ChangePlayerSpriteMode?.Dispose();
            Jungle_ChangePlayerSpriteMode = null;
            Jungle_HasLantern?.Dispose();
            Jungle_HasLantern = null;
        }
    }
    /// <summary>
    /// Detours JungleHelper's public static EnforceSkinController.ChangePlayerSpriteMode and
    /// HasLantern to ChangeKyaruSpriteMode and HasLantern here. Neither replacement takes an orig
    /// delegate, so JungleHelper's own bodies are not called.
    /// </summary>
    static private void JungleHelperInstalled_Hook() {
        Jungle_ChangePlayerSpriteMode = new Hook(
              typeof(Celeste.Mod.JungleHelper.JungleHelperModule).Assembly.GetType("Celeste.Mod.JungleHelper.Entities.EnforceSkinController").GetMethod("ChangePlayerSpriteMode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static),
              typeof(KyaruModModule).GetMethod("ChangeKyaruSpriteMode", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            );
        Jungle_HasLantern = new Hook(
              typeof(Celeste.Mod.JungleHelper.JungleHelperModule).Assembly.GetType("Celeste.Mod.JungleHelper.Entities.EnforceSkinController").GetMethod("HasLantern", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static),
              typeof(KyaruModModule).GetMethod("HasLantern", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            );
    }

    /// <summary>
    /// Pure pass-through with unchanged arguments.
    /// </summary>
    private Sprite SpriteBankCreateOnHook(On.Monocle.SpriteBank.orig_CreateOn orig, SpriteBank self, Sprite sprite, string id) {
        return orig.Invoke(self, sprite, id);
    }

    /// <summary>
    /// When enabled, looks for a KyaruMod-prefixed replacement of the requested id and creates that
    /// instead, falling back to the plain id if the bank has no such entry. Example: with the Kyaru
    /// setting and backpackOn false, id X becomes KyaruMod_kyaru_nobp_X.
    /// </summary>
    private Sprite SpriteBankCreateHook(On.Monocle.SpriteBank.orig_Create orig, SpriteBank self, string id) {
        if (Settings.Enabled) {
            string nobp = backpackOn ? "" : "nobp_";
            // The PlayAsBadeline assist forces the kyaru_ set even when the setting is RealKyaru.
            string kyaru_real = (Settings.Sprite == KyaruModSettings.SpriteMode.Kyaru || SaveData.Instance?.Assists.PlayAsBadeline == true) ? "kyaru_" : "real_kyaru_";
            string sprite = $"KyaruMod_{kyaru_real}{nobp}{id}";
            if (self.SpriteData.ContainsKey(sprite)) {
                return orig.Invoke(self, sprite);
            }
        }
        return orig.Invoke(self, id);
    }

    /// <summary>
    /// Runs the vanilla interaction first, then overwrites the lookout's private animPrefix based
    /// on the spriteName field that the PlayerSprite constructor hook stores.
    /// </summary>
    static private void on_Lookout_Interact(On.Celeste.Lookout.orig_Interact orig, Lookout self, Player player) {
        orig.Invoke(self, player);
        if (!Settings.Enabled) { return; }
        DynData<Lookout> self_data = new DynData<Lookout>(self);
        DynData<PlayerSprite> player_sprite_data = new DynData<PlayerSprite>(player.Sprite);
        string anim = self_data.Get<string>("animPrefix");
        string spriteName = player_sprite_data.Get<string>("spriteName");
        // Lantern sprites share the prefix of their non-lantern counterpart; an unknown spriteName
        // keeps the prefix vanilla chose.
        anim = spriteName switch {
            "kyaru" => "kyaru_",
            "kyaru_no_backpack" => "kyaru_nobackpack_",
            "real_kyaru" => "real_kyaru_",
            "real_kyaru_no_backpack" => "real_kyaru_nobackpack_",
            "junglehelper_kyaru_lantern" => "kyaru_",
            "junglehelper_kyaru_no_backpack_lantern" => "kyaru_nobackpack_",
            "junglehelper_real_kyaru_lantern" => "real_kyaru_",
            "junglehelper_real_kyaru_no_backpack_lantern" => "real_kyaru_nobackpack_",
            _ => anim,
        };

        // Lookout Blocking
        if (Settings.LookoutBlocking) {
            // With blocking on, both kyaru prefixes become badeline_, real_kyaru_nobackpack_
            // becomes nobackpack_, and every other prefix, vanilla ones included, becomes empty.
            // Example: junglehelper_kyaru_lantern maps to kyaru_, then to badeline_.
            if (anim == "kyaru_" || anim == "kyaru_nobackpack_") { //kyaru, kyaru_no_backpack, junglehelper_kyaru_lantern, junglehelper_kyaru_no_backpack_lantern
                anim = "badeline_";
            } else if (anim == "real_kyaru_nobackpack_") { //real_kyaru_no_backpack, junglehelper_real_kyaru_no_backpack_lantern
                anim = "nobackpack_";
            } else {
                anim = "";
            }
        }
        self_data["animPrefix"] = anim;
    }


    /// <summary>
    /// Rewrites every load of the star-fly start texture path in Player.Render to the skin folder's
    /// copy; at run time the vanilla path is kept if the folder has no frame 00.
    /// </summary>
    private static void PlayerRenderIlHook(ILContext il) {
        // Captured once per IL build, which is why PlayerRenderIlHook_LoopReload re-applies the
        // hook after backpackOn changes.
        string skinFolder = backpackOn ? "kyaru" : "kyaru_no_backpack";
        ILCursor cursor = new ILCursor(il);
        while (cursor.TryGotoNext(MoveType.After, instr => instr.MatchLdstr("characters/player/startStarFlyWhite"))) {
            Logger.Log("KyaruMod", $"Changing startStarFlyWhite path at {cursor.Index} in CIL code for {cursor.Method.FullName}");
            // MoveType.After leaves the cursor past the ldstr, so the delegate receives the pushed
            // string and its return value replaces it on the stack.
            cursor.EmitDelegate<Func<string, string>>(orig => {
                string flypath = $"characters/{skinFolder}/startStarFlyWhite";
                // Checks the first animation frame, for example
                // characters/kyaru/startStarFlyWhite00.
                if (GFX.Game.Has(flypath + "00")) {
                    return flypath;

                }
                return orig;
            });
        }
    }


    /// <summary>
    /// Swallows a CreateOn call for a PlayerSprite with an empty id and returns null; the
    /// PlayerSprite constructor hook then calls CreateOn itself with the name it stores.
    /// </summary>
    private static Sprite SpriteBankCreateOn(On.Monocle.SpriteBank.orig_CreateOn orig, SpriteBank self, Sprite sprite, string id) {
        if (sprite is PlayerSprite && id == "") {
            return null;
        }
        return orig(self, sprite, id);
    }

    /// <summary>
    /// Called only after the ExtendedVariantMode dependency check; the cast expects the variant
    /// value to be a boxed bool.
    /// </summary>
    private static bool IsMadelineSilhouette() {
        return (bool)LuaCutscenesUtils.GetCurrentVariantValue("MadelineIsSilhouette");
    }


    /// <summary>
    /// Remaps the requested mode to a custom Kyaru mode before the vanilla constructor runs, then
    /// loads the matching sprite by name and records it in the private spriteName field.
    /// </summary>
    private static void on_PlayerSprite_ctor(On.Celeste.PlayerSprite.orig_ctor orig, PlayerSprite self, PlayerSpriteMode mode) {
        // While a level loads the scene is the LevelLoader, so its Level is used; with neither,
        // level stays null and the shared flags are not refreshed.
        Level level = Engine.Scene as Level;
        if (level == null) {
            LevelLoader levelLoader = Engine.Scene as LevelLoader;
            level = levelLoader?.Level;
        }
        DynData<PlayerSprite> data = new DynData<PlayerSprite>(self);

        // Ghost modes are negative values; they keep their mode and are only tagged isGhost.
        bool isGhost = (int)mode < 0;
        if (!isGhost && Settings.Enabled && level != null) {
            // On always keeps the backpack, Off never does, and Default follows the session
            // inventory. Example: Default with no backpack in the inventory gives false, so a
            // Madeline mode under RealKyaru becomes RealKyaru_B and loads real_kyaru_no_backpack.
            backpackOn = Settings.Backpack == KyaruModSettings.BackpackMode.On || (Settings.Backpack == KyaruModSettings.BackpackMode.Default && level.Session.Inventory.Backpack);
            PlayerRenderIlHook_LoopReload();
            // Without ExtendedVariantMode 0.26.3, playback keeps its last value.
            if (Everest.Loader.DependencyLoaded(new EverestModuleMetadata() { Name = "ExtendedVariantMode", Version = new Version(0, 26, 3) })) {
                playback = IsMadelineSilhouette();
            }
        }
        if (!isGhost && Settings.Enabled && mode == PlayerSpriteMode.Playback) {
            mode = backpackOn ? KyaruModStatic.SpriteMode_KyaruPlayback_A : KyaruModStatic.SpriteMode_KyaruPlayback_B;
        } else if (!isGhost && Settings.Enabled && (mode == PlayerSpriteMode.Madeline || mode == PlayerSpriteMode.MadelineNoBackpack || mode == PlayerSpriteMode.MadelineAsBadeline)) {
            // The silhouette flag takes precedence over both sprite settings.
            if (playback) {
                mode = backpackOn ? KyaruModStatic.SpriteMode_KyaruPlayback_A : KyaruModStatic.SpriteMode_KyaruPlayback_B;
            } else if (Settings.Sprite == KyaruModSettings.SpriteMode.Kyaru || SaveData.Instance?.Assists.PlayAsBadeline == true) {
                mode = backpackOn ? KyaruModStatic.SpriteMode_Kyaru_A : KyaruModStatic.SpriteMode_Kyaru_B;
            } else if (Settings.Sprite == KyaruModSettings.SpriteMode.RealKyaru) {
                mode = backpackOn ? KyaruModStatic.SpriteMode_RealKyaru_A : KyaruModStatic.SpriteMode_RealKyaru_B;
            }
        } else if (isGhost) {
            data["isGhost"] = true;
        }

        orig.Invoke(self, mode);
        // Each custom mode, or its ghost counterpart, has one sprite name, with the lantern modes
        // C and D tested first; the name is stored before CreateOn so later readers of spriteName
        // see it.
        if (KyaruModStatic.Is_SpriteMode_RealKyaru_C(mode) || KyaruModStatic.Is_SpriteMode_RealKyaru_C_Ghost(mode)) {
            string spriteName = "junglehelper_real_kyaru_lantern";
            data["spriteName"] = spriteName;
            GFX.SpriteBank.CreateOn(self, spriteName);

        } else if (KyaruModStatic.Is_SpriteMode_RealKyaru_D(mode) || KyaruModStatic.Is_SpriteMode_RealKyaru_D_Ghost(mode)) {
            string spriteName = "junglehelper_real_kyaru_no_backpack_lantern";
            data["spriteName"] = spriteName;
            GFX.SpriteBank.CreateOn(self, spriteName);

        } else if (KyaruModStatic.Is_SpriteMode_Kyaru_C(mode) || KyaruModStatic.Is_SpriteMode_Kyaru_C_Ghost(mode)) {
            string spriteName = "junglehelper_kyaru_lantern";
            data["spriteName"] = spriteName;
            GFX.SpriteBank.CreateOn(self, spriteName);

        } else if (KyaruModStatic.Is_SpriteMode_Kyaru_D(mode) || KyaruModStatic.Is_SpriteMode_Kyaru_D_Ghost(mode)) {
            string spriteName = "junglehelper_kyaru_no_backpack_lantern";
            data["spriteName"] = spriteName;
            GFX.SpriteBank.CreateOn(self, spriteName);

        } else if (KyaruModStatic.Is_SpriteMode_KyaruPlayback_A(mode) || KyaruModStatic.Is_SpriteMode_KyaruPlayback_A_Ghost(mode)) {
            string spriteName = "kyaru_playback";
            data["spriteName"] = spriteName;
            GFX.SpriteBank.CreateOn(self, spriteName);

        } else if (KyaruModStatic.Is_SpriteMode_KyaruPlayback_B(mode) || KyaruModStatic.Is_SpriteMode_KyaruPlayback_B_Ghost(mode)) {
            string spriteName = "kyaru_no_backpack_playback";
            data["spriteName"] = spriteName;
            GFX.SpriteBank.CreateOn(self, spriteName);

        } else if (KyaruModStatic.Is_SpriteMode_RealKyaru_A(mode) || KyaruModStatic.Is_SpriteMode_RealKyaru_A_Ghost(mode)) {
            string spriteName = "real_kyaru";
            data["spriteName"] = spriteName;
            GFX.SpriteBank.CreateOn(self, spriteName);

        } else if (KyaruModStatic.Is_SpriteMode_RealKyaru_B(mode) || KyaruModStatic.Is_SpriteMode_RealKyaru_B_Ghost(mode)) {
            string spriteName = "real_kyaru_no_backpack";
            data["spriteName"] = spriteName;
            GFX.SpriteBank.CreateOn(self, spriteName);

        } else if (KyaruModStatic.Is_SpriteMode_Kyaru_A(mode) || KyaruModStatic.Is_SpriteMode_Kyaru_A_Ghost(mode)) {
            string spriteName = "kyaru";
            data["spriteName"] = spriteName;
            GFX.SpriteBank.CreateOn(self, spriteName);

        } else if (KyaruModStatic.Is_SpriteMode_Kyaru_B(mode) || KyaruModStatic.Is_SpriteMode_Kyaru_B_Ghost(mode)) {
            string spriteName = "kyaru_no_backpack";
            data["spriteName"] = spriteName;
            GFX.SpriteBank.CreateOn(self, spriteName);

        } else if (isGhost && data["spriteName"] == "") {
            // A ghost that matched no custom mode and has no sprite yet gets the vanilla player
            // sprite, chosen by the session's backpack.
            string spriteName = "player";
            if (!level.Session.Inventory.Backpack) {
                spriteName = "player_no_backpack";
                data["spriteName"] = spriteName;
            } else {
                spriteName = "player";
                data["spriteName"] = spriteName;
            }
            GFX.SpriteBank.CreateOn(self, spriteName);
            return;
        } else {
            // Any other mode is left as the vanilla constructor built it.
            return;
        }

        // Lantern modes start idle and replace OnFinish: when lookUp ends it is replayed and set
        // to frame 5, so the pose holds there instead of finishing.
        if (
               mode == KyaruModStatic.SpriteMode_Kyaru_C
            || mode == KyaruModStatic.SpriteMode_Kyaru_D
            || mode == KyaruModStatic.SpriteMode_RealKyaru_C
            || mode == KyaruModStatic.SpriteMode_RealKyaru_D
            || mode == KyaruModStatic.SpriteMode_Kyaru_C_Ghost
            || mode == KyaruModStatic.SpriteMode_Kyaru_D_Ghost
            || mode == KyaruModStatic.SpriteMode_RealKyaru_C_Ghost
            || mode == KyaruModStatic.SpriteMode_RealKyaru_D_Ghost
            ) {
            self.Play("idle", true);
            self.OnFinish = anim => {
                if (anim == "lookUp") {
                    self.Play("lookUp", true);
                    self.SetAnimationFrame(5);
                }
            };
        }
    }

    /// <summary>
    /// After the vanilla loader constructor, registers frame metadata for each of the ten custom
    /// sprite names the PlayerSprite constructor hook can load.
    /// </summary>
    private static void on_LevelLoader_ctor(On.Celeste.LevelLoader.orig_ctor orig, LevelLoader self, Session session, Vector2? startPosition) {
        orig(self, session, startPosition);

        // Store our custom frame metadata.
        PlayerSprite.CreateFramesMetadata("real_kyaru");
        PlayerSprite.CreateFramesMetadata("real_kyaru_no_backpack");
        PlayerSprite.CreateFramesMetadata("kyaru");
        PlayerSprite.CreateFramesMetadata("kyaru_no_backpack");
        PlayerSprite.CreateFramesMetadata("kyaru_playback");
        PlayerSprite.CreateFramesMetadata("kyaru_no_backpack_playback");
        PlayerSprite.CreateFramesMetadata("junglehelper_real_kyaru_lantern");
        PlayerSprite.CreateFramesMetadata("junglehelper_kyaru_lantern");
        PlayerSprite.CreateFramesMetadata("junglehelper_real_kyaru_no_backpack_lantern");
        PlayerSprite.CreateFramesMetadata("junglehelper_kyaru_no_backpack_lantern");
    }

    /// <summary>
    /// Called from the settings setters and does nothing outside a Level or without a tracked
    /// Player. It passes MadelineAsBadeline to KyaruModStatic.SetPlayerSpriteMode when the assist
    /// is on, and null otherwise.
    /// </summary>
    public static void RefreshPlayerSpriteMode() {
        if (Engine.Scene is not Level) { return; }
        var player = Engine.Scene.Tracker?.GetEntity<Player>();
        if (player == null) { return; }
        if (SaveData.Instance?.Assists.PlayAsBadeline == true) {
            KyaruModStatic.SetPlayerSpriteMode(PlayerSpriteMode.MadelineAsBadeline);
        } else {
            KyaruModStatic.SetPlayerSpriteMode(null);
        }
    }




    /// <summary>
    /// After every PlayerSprite.get_Mode call, maps the playback modes to Playback and the four
    /// Kyaru modes to MadelineAsBadeline, so the comparisons that follow see a mode they know.
    /// RealKyaru modes and any other values pass through unchanged.
    /// </summary>
    private static void patch_SpriteMode_Checks(ILContext il) {
        ILCursor cursor = new ILCursor(il);
        while (cursor.TryGotoNext(MoveType.After, instr => instr.MatchCallvirt<PlayerSprite>("get_Mode"))) {
            cursor.EmitDelegate<Func<PlayerSpriteMode, PlayerSpriteMode>>(orig => {
                if (orig == KyaruModStatic.SpriteMode_KyaruPlayback_A || orig == KyaruModStatic.SpriteMode_KyaruPlayback_B) {
                    return PlayerSpriteMode.Playback;
                } else if (orig == KyaruModStatic.SpriteMode_Kyaru_A || orig == KyaruModStatic.SpriteMode_Kyaru_B || orig == KyaruModStatic.SpriteMode_Kyaru_C || orig == KyaruModStatic.SpriteMode_Kyaru_D) {
                    return PlayerSpriteMode.MadelineAsBadeline;
                }
                return orig;
            });
        }
    }

    /// <summary>
    /// Replaces JungleHelper's HasLantern; true only for the four lantern modes, with or without
    /// backpack.
    /// </summary>
    public static bool HasLantern(PlayerSpriteMode mode) {
        return (mode == KyaruModStatic.SpriteMode_RealKyaru_C || mode == KyaruModStatic.SpriteMode_RealKyaru_D || mode == KyaruModStatic.SpriteMode_Kyaru_C || mode == KyaruModStatic.SpriteMode_Kyaru_D);
    }

    /// <summary>
    /// Replaces JungleHelper's ChangePlayerSpriteMode. The player argument is overwritten with the
    /// tracked Player, and nothing happens outside a level or while the mod is disabled.
    /// </summary>
    public static void ChangeKyaruSpriteMode(Player player, bool hasLantern) {
        if (Engine.Scene is not Level) { return; }
        player = Engine.Scene.Tracker?.GetEntity<Player>();
        if (player == null) { return; }
        if (Settings.Enabled & hasLantern) {
            // Mirrors the constructor: RealKyaru_C or _D by backpackOn, switched to Kyaru_C or _D
            // by the Kyaru setting or the PlayAsBadeline assist.
            var mode = backpackOn ? KyaruModStatic.SpriteMode_RealKyaru_C : KyaruModStatic.SpriteMode_RealKyaru_D;
            if (Settings.Sprite == KyaruModSettings.SpriteMode.Kyaru || SaveData.Instance.Assists.PlayAsBadeline) {
                mode = backpackOn ? KyaruModStatic.SpriteMode_Kyaru_C : KyaruModStatic.SpriteMode_Kyaru_D;
            }
            KyaruModStatic.SetPlayerSpriteMode(mode);
        } else if (Settings.Enabled && !hasLantern) {
            // Same precedence as the constructor, playback first, then Kyaru or PlayAsBadeline,
            // then RealKyaru; Madeline is only the starting value.
            var mode = PlayerSpriteMode.Madeline;
            if (playback) {
                mode = backpackOn ? KyaruModStatic.SpriteMode_KyaruPlayback_A : KyaruModStatic.SpriteMode_KyaruPlayback_B;
            } else if (Settings.Sprite == KyaruModSettings.SpriteMode.Kyaru || SaveData.Instance.Assists.PlayAsBadeline) {
                mode = backpackOn ? KyaruModStatic.SpriteMode_Kyaru_A : KyaruModStatic.SpriteMode_Kyaru_B;
            } else if (Settings.Sprite == KyaruModSettings.SpriteMode.RealKyaru) {
                mode = backpackOn ? KyaruModStatic.SpriteMode_RealKyaru_A : KyaruModStatic.SpriteMode_RealKyaru_B;
            }
            KyaruModStatic.SetPlayerSpriteMode(mode);
        }
    }
}
