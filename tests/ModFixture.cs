using Celeste;
using Celeste.Mod;
using Celeste.Mod.JungleHelper;
using Celeste.Mod.JungleHelper.Entities;
using Celeste.Mod.KyaruMod;
using Monocle;
using Xunit;

namespace KyaruMod.Tests;

/// <summary>
/// Loads the mod once for the whole run, as the game does: JungleHelper first, then the mod from the repository's
/// root with a saved settings file; and records what a level showed right after. The one test sprite, the Kyaru
/// skin's override of badeline without backpack, has an animation that badeline lacks.
/// </summary>
public class ModFixture {
    public readonly string Root;
    public readonly KyaruModModule Module;
    public readonly bool DetouredAtLoad;
    public readonly PlayerSpriteMode ModeAtLoad;

    public ModFixture() {
        Root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(Root, "everest.yaml"))) {
            Root = Path.GetDirectoryName(Root.TrimEnd('/'));
        }
        var settingsFile = Path.GetTempFileName();
        File.WriteAllText(settingsFile, "Enabled: true\nSprite: Kyaru\nBackpack: Off\n");
        Everest.Register(new JungleHelperModule());
        Module = (KyaruModModule)Everest.Loader.LoadMod(Root, settingsFile);
        DetouredAtLoad = EnforceSkinController.HasLantern(KyaruModStatic.SpriteMode_Kyaru_C);
        ModeAtLoad = ModTests.EnterLevel().Sprite.Mode;
        GFX.SpriteBank.SpriteData["KyaruMod_kyaru_nobp_badeline"] = new SpriteData { Animations = { "skin" } };
    }
}

[CollectionDefinition("mod")]
public class ModCollection : ICollectionFixture<ModFixture> {
}
