/*
 * Holds the mod's user settings and builds their in-game menu items. Setting Enabled adds or
 * removes the module's Player.Render and JungleHelper hooks. Enabled, Backpack and Sprite each
 * then call RefreshPlayerSpriteMode so a player already in a level is updated at once.
 * LookoutBlocking only stores its value, which the lookout hook reads at each interaction. Every
 * menu item writes back through its property setter, so the same side effects run as for a direct
 * assignment.
 */
using Celeste.Mod.KyaruMod;
using System;

namespace Celeste.Mod.KyaruMod;

public class KyaruModSettings : EverestModuleSettings {
    private bool enabled = true;
    public bool Enabled {
        get => enabled;
        // Runs on every assignment, even with an unchanged value, so hooks are loaded or unloaded
        // each time.
        set {
            enabled = value;
            if (Enabled) {
                KyaruModModule.LoadHooks();
            } else {
                KyaruModModule.UnloadHooks();
            }
            KyaruModModule.RefreshPlayerSpriteMode();
        }
    }

    public enum BackpackMode { Default, Off, On }
    private BackpackMode backpack = BackpackMode.Default;
    public BackpackMode Backpack  {
        get => backpack;
        set {
            backpack = value;
            KyaruModModule.RefreshPlayerSpriteMode();
        }
    }


    public enum SpriteMode { RealKyaru, Kyaru }

    private SpriteMode sprite = SpriteMode.RealKyaru;
    public SpriteMode Sprite  {
        get => sprite;
        set {
            sprite = value;
            KyaruModModule.RefreshPlayerSpriteMode();
        }
    }

    /// <summary>
    /// Read only by the lookout hook at interaction time, so no refresh is needed here.
    /// </summary>
    private bool lookoutblocking = false;
    public bool LookoutBlocking { get => lookoutblocking; set {
            lookoutblocking = value;
        } }

    public void CreateEnabledEntry(TextMenu textMenu, bool inGame) {
        TextMenu.Item EnabledButton = new TextMenu.OnOff("KyaruMod_options_Enabled".DialogClean(), Enabled)
            .Change(value =>Enabled = value);
        textMenu.Add(EnabledButton);
    }

    public void CreateBackpackEntry(TextMenu textMenu, bool inGame) {
        // Sorting orders the values by their numbers, and the slider index is cast straight to
        // BackpackMode, so option i is enum value i: 0 Default, 1 Off, 2 On, labelled by dialog
        // keys such as KyaruMod_options_BackpackMode_Off.
        var options = Enum.GetValues(typeof(BackpackMode));
        Array.Sort(options);
        TextMenu.Item BackpackButton = new TextMenu.Slider("KyaruMod_options_Backpack".DialogClean(), i => {
            var s = options.GetValue(i).ToString();
            return ("KyaruMod_options_BackpackMode_" + s).DialogClean();
        }, 0, options.Length - 1, (int)Backpack).Change(value => Backpack = (BackpackMode)value);
        textMenu.Add(BackpackButton);
    }

    public void CreateSpriteEntry(TextMenu textMenu, bool inGame) {
        // Same index-to-enum scheme: 0 RealKyaru, 1 Kyaru.
        var options = Enum.GetValues(typeof(SpriteMode));
        Array.Sort(options);
        TextMenu.Item SpriteButton = new TextMenu.Slider("KyaruMod_options_Sprite".DialogClean(), i => {
            var s = options.GetValue(i).ToString();
            return ("KyaruMod_options_SpriteMode_" + s).DialogClean();
        }, 0, options.Length - 1, (int)Sprite).Change(value => Sprite = (SpriteMode)value);
        textMenu.Add(SpriteButton);
    }

    

    public void CreateLookoutBlockingEntry(TextMenu textMenu, bool inGame) {
        TextMenu.Item LookoutBlockingButton = new TextMenu.OnOff("KyaruMod_options_LookoutBlocking".DialogClean(), LookoutBlocking)
            .Change(value => LookoutBlocking = value);
        textMenu.Add(LookoutBlockingButton);
    }
}
