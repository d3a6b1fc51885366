/*
 * Tests the mod against the stub game by building levels, sprites, menus and lookouts, then
 * reading what its hooks changed: sprite modes, private fields through DynData, colours and
 * texture paths. The constructor resets the static state that tests share (the mod's settings, the
 * module list, the save, the silhouette variant and the gameplay atlas) before each test.
 * EnterLevel repeats the loader's steps to get a player. All tests sit in one xUnit collection
 * with the fixture, so they run one at a time over that shared state.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.JungleHelper;
using Celeste.Mod.JungleHelper.Entities;
using Celeste.Mod.KyaruMod;
using ExtendedVariants;
using ExtendedVariants.Module;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Utils;
using Xunit;
using static Celeste.Mod.KyaruMod.KyaruModStatic;

namespace KyaruMod.Tests;

/// <summary>
/// One test for each thing the mod does, then the rules that those rest on. Each test starts from the default
/// settings, a fresh save and only the mod registered.
/// </summary>
[Collection("mod")]
public class ModTests {
    readonly ModFixture fixture;
    /// <summary>
    /// The settings are static on the module, so a value set by one test stays for the next unless
    /// the constructor resets it.
    /// </summary>
    static KyaruModSettings Settings => KyaruModModule.Settings;

    public ModTests(ModFixture fixture) {
        this.fixture = fixture;
        Engine.Scene = null;
        // Enabled goes false before the other resets and true only after them, so turning the skin
        // back on loads the hooks with the module list and settings set below.
        Settings.Enabled = false;
        // Drops every module but the mod, including the JungleHelper the fixture registered; tests
        // that need another mod register it again through Register.
        Everest.Modules.RemoveAll(m => m != fixture.Module);
        Settings.Backpack = KyaruModSettings.BackpackMode.Default;
        Settings.Sprite = KyaruModSettings.SpriteMode.RealKyaru;
        Settings.LookoutBlocking = false;
        Settings.Enabled = true;
        // A fresh save clears the PlayAsBadeline assist that LoadLevel reads.
        SaveData.Instance = new SaveData();
        LuaCutscenesUtils.Variants["MadelineIsSilhouette"] = false;
        KyaruModModule.playback = false;
        // Points the atlas back at the mod's textures, since one test swaps it for another folder.
        GFX.Game = new Atlas(Path.Combine(fixture.Root, "Graphics", "Atlases", "Gameplay"));
    }

    /// <summary>
    /// Enters a level for a new session, as the game does, and returns its player.
    /// </summary>
    internal static Player EnterLevel(bool backpack = true) {
        // The session's backpack decides the vanilla mode LoadLevel passes to the player, Madeline
        // with it and MadelineNoBackpack without, before the mod's hooks change it.
        var loader = new LevelLoader(new Session { Inventory = { Backpack = backpack } });
        Engine.Scene = loader;
        loader.Level.LoadLevel();
        // Leaving the level as the scene lets Engine.Scene.Update later update this player.
        Engine.Scene = loader.Level;
        return loader.Level.Tracker.GetEntity<Player>();
    }

    /// <summary>
    /// spriteName is private, so it is read by reflection through DynData.
    /// </summary>
    static string SpriteName(PlayerSprite sprite) => new DynData<PlayerSprite>(sprite).Get<string>("spriteName");

    /// <summary>
    /// Registers another mod and switches the skin off and on, so that LoadHooks sees it.
    /// </summary>
    static void Register(EverestModule module) {
        Everest.Register(module);
        Settings.Enabled = false;
        Settings.Enabled = true;
    }

    [Fact]
    public void LoadMod_FindsTheModuleReadsTheSavedSettingsAndLoads() {
        Assert.Same(fixture.Module, KyaruModModule.Instance);
        Assert.Contains(fixture.Module, Everest.Modules);
        Assert.Equal("KyaruMod", fixture.Module.Metadata.Name);
        // True only because the fixture registered JungleHelper before LoadMod.
        Assert.True(fixture.DetouredAtLoad);
        // The saved file asks for Kyaru with Backpack Off, so the player got Kyaru_B although the
        // new session had a backpack.
        Assert.Equal(SpriteMode_Kyaru_B, fixture.ModeAtLoad);
    }

    [Fact]
    public void PlayerSprite_InALevel_GetsTheSkinAndItsSpriteData() {
        var sprite = EnterLevel().Sprite;

        Assert.Equal(SpriteMode_RealKyaru_A, sprite.Mode);
        Assert.Equal("real_kyaru", SpriteName(sprite));
        // Play throws when the id is not among the animations copied from the sprite bank, so this
        // call is itself the check.
        sprite.Play("idle");
    }

    /// <summary>
    /// A is the backpack variant and B the one without: Default follows the session, Off and On
    /// ignore it.
    /// </summary>
    [Theory]
    [InlineData(KyaruModSettings.BackpackMode.Default, false, SpriteMode_RealKyaru_B)]
    [InlineData(KyaruModSettings.BackpackMode.Off, true, SpriteMode_RealKyaru_B)]
    [InlineData(KyaruModSettings.BackpackMode.On, false, SpriteMode_RealKyaru_A)]
    public void Backpack_DefaultFollowsTheInventory_OffAndOnOverrideIt(KyaruModSettings.BackpackMode backpack, bool inventory, PlayerSpriteMode expected) {
        Settings.Backpack = backpack;

        Assert.Equal(expected, EnterLevel(inventory).Sprite.Mode);
    }

    /// <summary>
    /// With the RealKyaru setting and no assist the mode would be RealKyaru_A; here the assist,
    /// which makes LoadLevel pass MadelineAsBadeline, turns it into Kyaru_A.
    /// </summary>
    [Theory]
    [InlineData(KyaruModSettings.SpriteMode.Kyaru, false)]
    [InlineData(KyaruModSettings.SpriteMode.RealKyaru, true)]
    public void Sprite_KyaruOrThePlayAsBadelineAssist_GiveKyaru(KyaruModSettings.SpriteMode sprite, bool playAsBadeline) {
        Settings.Sprite = sprite;
        SaveData.Instance.Assists.PlayAsBadeline = playAsBadeline;

        Assert.Equal(SpriteMode_Kyaru_A, EnterLevel().Sprite.Mode);
    }

    [Fact]
    public void Playback_SpritesAndTheSilhouetteVariant_GetThePlaybackSkin() {
        Register(new ExtendedVariantsModule());
        LuaCutscenesUtils.Variants["MadelineIsSilhouette"] = true;
        var player = EnterLevel(backpack: false);
        var playback = new PlayerPlayback();

        Assert.Equal(SpriteMode_KyaruPlayback_B, player.Sprite.Mode);
        Assert.Equal("kyaru_no_backpack_playback", SpriteName(player.Sprite));
        // The playback sprite is built in Playback mode, yet it takes the same skin mode as the
        // player, here the one without a backpack.
        Assert.Equal(SpriteMode_KyaruPlayback_B, playback.Sprite.Mode);
    }

    [Fact]
    public void SilhouetteVariant_WithoutExtendedVariantMode_IsNotRead() {
        LuaCutscenesUtils.Variants["MadelineIsSilhouette"] = true;

        Assert.Equal(SpriteMode_RealKyaru_A, EnterLevel().Sprite.Mode);
    }

    [Fact]
    public void Ghosts_AreTagged_ModCodesGetTheirSkin_OthersThePlayerSprite() {
        EnterLevel(backpack: false);
        var own = new PlayerSprite(SpriteMode_Kyaru_A_Ghost);
        var other = new PlayerSprite((PlayerSpriteMode)(-1));

        // PlayerSprite has no isGhost field, so DynData reads it from the values kept beside each
        // sprite. Mode -1 gives an empty name in the stub; the mod gives it the level player's
        // player_no_backpack.
        Assert.Equal((true, "kyaru"), (new DynData<PlayerSprite>(own).Get<bool>("isGhost"), SpriteName(own)));
        Assert.Equal((true, "player_no_backpack"), (new DynData<PlayerSprite>(other).Get<bool>("isGhost"), SpriteName(other)));
    }

    [Fact]
    public void LevelLoader_StoresFrameMetadataForTheTenSprites() {
        PlayerSprite.FrameMetadata.Clear();
        _ = new LevelLoader(new Session());

        // One entry per distinct id passed to CreateFramesMetadata, all stored while the loader is
        // built.
        Assert.Equal(10, PlayerSprite.FrameMetadata.Count);
    }

    [Fact]
    public void HairDashAndTrail_TakeTheBadelineOrPlaybackColours_RealKyaruItsOwn() {
        Settings.Sprite = KyaruModSettings.SpriteMode.Kyaru;
        var kyaru = EnterLevel();
        kyaru.UpdateHair();
        kyaru.DashUpdate();
        var playback = new PlayerPlayback();
        playback.SetFrame(0);
        Settings.Sprite = KyaruModSettings.SpriteMode.RealKyaru;
        var real = EnterLevel();
        real.UpdateHair();

        // ModeColor gives MediumPurple for MadelineAsBadeline, LightGray for Playback and
        // IndianRed for anything else, so this shows which vanilla mode the mod hands through each
        // get_Mode site.
        Assert.Equal([Color.MediumPurple, Color.MediumPurple, Color.MediumPurple], [kyaru.HairColor, kyaru.DashColor, kyaru.GetTrailColor()]);
        Assert.Equal(Color.LightGray, playback.HairColor);
        Assert.Equal(Color.IndianRed, real.HairColor);
    }

    [Fact]
    public void StarFlyTexture_ComesFromTheSkinFolderOfTheBackpack() {
        var withBackpack = EnterLevel();
        withBackpack.Render();
        var without = EnterLevel(backpack: false);
        without.Render();

        Assert.Equal("characters/kyaru/startStarFlyWhite", withBackpack.StarFlyTexture);
        Assert.Equal("characters/kyaru_no_backpack/startStarFlyWhite", without.StarFlyTexture);
    }

    [Fact]
    public void StarFlyTexture_WithoutTheSkinFrame_StaysVanilla() {
        // This folder is expected to lack the skin's frame, so Atlas.Has finds no file and the
        // path stays vanilla.
        GFX.Game = new Atlas(Path.GetTempPath());
        var player = EnterLevel();
        player.Render();

        Assert.Equal("characters/player/startStarFlyWhite", player.StarFlyTexture);
    }

    [Fact]
    public void SpriteBank_UsesThePrefixedIdOnlyWhileEnabled_AndGivesNullForAnEmptyPlayerSpriteId() {
        Settings.Sprite = KyaruModSettings.SpriteMode.Kyaru;
        var player = EnterLevel(backpack: false);

        // This works only through the id the fixture added, KyaruMod_kyaru_nobp_badeline, which
        // has the skin animation that plain badeline lacks.
        GFX.SpriteBank.Create("badeline").Play("skin");
        // An empty id would throw in CreateOnBody; while the mod is enabled the call gives null.
        Assert.Null(GFX.SpriteBank.CreateOn(player.Sprite, ""));
        Settings.Enabled = false;
        Assert.Throws<Exception>(() => GFX.SpriteBank.Create("badeline").Play("skin"));
    }

    [Fact]
    public void Lookout_PrefixFollowsTheSkinSpriteName() {
        var lookout = new Lookout();
        lookout.Interact(EnterLevel(backpack: false));

        Assert.Equal("real_kyaru_nobackpack_", new DynData<Lookout>(lookout).Get<string>("animPrefix"));
    }

    /// <summary>
    /// With blocking on, Kyaru takes badeline_ whatever the backpack, and RealKyaru takes the
    /// vanilla prefixes with and without a backpack.
    /// </summary>
    [Theory]
    [InlineData(KyaruModSettings.SpriteMode.Kyaru, true, "badeline_")]
    [InlineData(KyaruModSettings.SpriteMode.Kyaru, false, "badeline_")]
    [InlineData(KyaruModSettings.SpriteMode.RealKyaru, true, "")]
    [InlineData(KyaruModSettings.SpriteMode.RealKyaru, false, "nobackpack_")]
    public void LookoutBlocking_RemapsEachSkinPrefix(KyaruModSettings.SpriteMode sprite, bool backpack, string expected) {
        Settings.Sprite = sprite;
        Settings.LookoutBlocking = true;
        var lookout = new Lookout();
        lookout.Interact(EnterLevel(backpack));

        Assert.Equal(expected, new DynData<Lookout>(lookout).Get<string>("animPrefix"));
    }

    [Fact]
    public void JungleHelperLantern_GivesTheLanternSkin_ThenTheSkinComesBack() {
        Register(new JungleHelperModule());
        var player = EnterLevel();

        EnforceSkinController.ChangePlayerSpriteMode(player, true);
        // Scene.Update runs Player.Update, which applies a mode queued with ResetSpriteNextFrame.
        Engine.Scene.Update();
        var lantern = player.Sprite;
        var started = lantern.CurrentAnimationID;
        lantern.Play("lookUp");
        // OnFinish is a plain delegate, so this throws if nothing set it; here the mod's handler
        // moves lookUp to frame 5.
        lantern.OnFinish("lookUp");
        EnforceSkinController.ChangePlayerSpriteMode(player, false);
        // lantern still holds the old sprite; player.Sprite is rebuilt for the default mode.
        Engine.Scene.Update();

        Assert.Equal((SpriteMode_RealKyaru_C, "junglehelper_real_kyaru_lantern", "idle"), (lantern.Mode, SpriteName(lantern), started));
        Assert.Equal(("lookUp", 5), (lantern.CurrentAnimationID, lantern.CurrentAnimationFrame));
        Assert.Equal(SpriteMode_RealKyaru_A, player.Sprite.Mode);
    }

    [Fact]
    public void JungleHelperDetours_OnlyWithJungleHelper_GoneWhenDisabled_LanternOnlyForCAndD() {
        // Without JungleHelper, HasLantern runs its own comparison with mode 100, which is false
        // here.
        Assert.False(EnforceSkinController.HasLantern(SpriteMode_Kyaru_C));
        Register(new JungleHelperModule());

        Assert.All([SpriteMode_Kyaru_C, SpriteMode_Kyaru_D, SpriteMode_RealKyaru_C, SpriteMode_RealKyaru_D], mode => Assert.True(EnforceSkinController.HasLantern(mode)));
        Assert.All([SpriteMode_Kyaru_A, SpriteMode_RealKyaru_B, SpriteMode_KyaruPlayback_A], mode => Assert.False(EnforceSkinController.HasLantern(mode)));
        Settings.Enabled = false;
        Assert.False(EnforceSkinController.HasLantern(SpriteMode_Kyaru_C));
    }

    [Fact]
    public void ModOptions_AreLabelledFromTheDialog_AndAChangeAppliesOnTheNextFrame() {
        var menu = new TextMenu();
        fixture.Module.CreateModMenuSection(menu, false);
        var player = EnterLevel();
        // Items follow the order Enabled, Backpack, Sprite, Lookout Blocking. One step right moves
        // Sprite from RealKyaru to Kyaru and Backpack from Default to the no-backpack B mode. Each
        // change shows only after a Scene.Update.
        var enabled = (TextMenu.OnOff)menu.Items[0];

        ((TextMenu.Slider)menu.Items[2]).RightPressed();
        Engine.Scene.Update();
        var skin = player.Sprite.Mode;
        ((TextMenu.Slider)menu.Items[1]).RightPressed();
        Engine.Scene.Update();
        var noBackpack = player.Sprite.Mode;
        enabled.LeftPressed();
        Engine.Scene.Update();
        player.Render();
        var vanilla = (player.Sprite.Mode, SpriteName(player.Sprite), player.StarFlyTexture);
        enabled.RightPressed();
        Engine.Scene.Update();
        player.Render();

        Assert.Equal(["Enabled", "Backpack", "Sprite", "Lookout Blocking"], menu.Items.Select(item => item.Label));
        Assert.Equal((SpriteMode_Kyaru_A, SpriteMode_Kyaru_B), (skin, noBackpack));
        Assert.Equal((PlayerSpriteMode.Madeline, "player", "characters/player/startStarFlyWhite"), vanilla);
        Assert.Equal((SpriteMode_Kyaru_B, "characters/kyaru_no_backpack/startStarFlyWhite"), (player.Sprite.Mode, player.StarFlyTexture));
    }

    [Fact]
    public void Unload_TakesOutEveryHook() {
        Register(new JungleHelperModule());
        Settings.Sprite = KyaruModSettings.SpriteMode.Kyaru;
        Settings.LookoutBlocking = true;
        var kyaru = EnterLevel(backpack: false);
        var playback = new PlayerPlayback();
        // Cleared after the level is entered, so a later entry could only come from a hook that
        // outlived Unload.
        PlayerSprite.FrameMetadata.Clear();
        // The module is shared with later tests, so the finally block loads it again.
        fixture.Module.Unload();
        try {
            var player = EnterLevel(backpack: false);
            var lookout = new Lookout();
            lookout.Interact(player);
            player.Render();
            var vanilla = (player.Sprite.Mode, SpriteName(player.Sprite), new DynData<Lookout>(lookout).Get<string>("animPrefix"), player.StarFlyTexture);
            // These were built while the mod was loaded; with the IL hooks gone their skin modes
            // reach ModeColor unchanged and fall to IndianRed.
            kyaru.UpdateHair();
            kyaru.DashUpdate();
            playback.SetFrame(0);
            // With the detour gone, ChangePlayerSpriteMode resets to DefaultSpriteMode,
            // MadelineNoBackpack, over the Badeline sprite just set.
            player.ResetSprite(PlayerSpriteMode.Badeline);
            EnforceSkinController.ChangePlayerSpriteMode(player, false);

            Assert.Equal((PlayerSpriteMode.MadelineNoBackpack, "player_no_backpack", "nobackpack_", "characters/player/startStarFlyWhite"), vanilla);
            Assert.Equal(PlayerSpriteMode.MadelineNoBackpack, player.Sprite.Mode);
            Assert.All([kyaru.HairColor, kyaru.DashColor, kyaru.GetTrailColor(), playback.HairColor], color => Assert.Equal(Color.IndianRed, color));
            Assert.Empty(PlayerSprite.FrameMetadata);
            Assert.Throws<Exception>(() => GFX.SpriteBank.CreateOn(player.Sprite, ""));
            Assert.Throws<Exception>(() => GFX.SpriteBank.Create("badeline").Play("skin"));
        } finally {
            fixture.Module.Load();
        }
    }
}
