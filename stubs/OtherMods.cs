// Stand-ins for the two other mods that the mod reads: JungleHelper's lantern controller and ExtendedVariantMode's
// variant values. Each module registers under its mod's name and version when a caller registers it.
using System.Reflection;
using Celeste;
using Celeste.Mod;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod.JungleHelper {
    public class JungleHelperModule : EverestModule {
        public JungleHelperModule() => Metadata = new() { Name = "JungleHelper", Version = new Version(1, 0, 8) };

        public override void Load() {
        }

        public override void Unload() {
        }
    }
}

namespace Celeste.Mod.JungleHelper.Entities {
    public static class EnforceSkinController {
        public const PlayerSpriteMode LanternMode = (PlayerSpriteMode)100;

        /// <summary>
        /// Puts the player's sprite into the lantern mode, or back to its default.
        /// </summary>
        public static void ChangePlayerSpriteMode(Player player, bool hasLantern) {
            if (!Hook.TryRun(MethodBase.GetCurrentMethod(), [player, hasLantern], out _)) {
                player.ResetSprite(hasLantern ? LanternMode : player.DefaultSpriteMode);
            }
        }

        public static bool HasLantern(PlayerSpriteMode mode) =>
            Hook.TryRun(MethodBase.GetCurrentMethod(), [mode], out var result) ? (bool)result : mode == LanternMode;
    }
}

namespace ExtendedVariants.Module {
    public class ExtendedVariantsModule : EverestModule {
        public ExtendedVariantsModule() => Metadata = new() { Name = "ExtendedVariantMode", Version = new Version(0, 26, 3) };

        public override void Load() {
        }

        public override void Unload() {
        }
    }
}

namespace ExtendedVariants {
    public static class LuaCutscenesUtils {
        /// <summary>
        /// The current value of each variant, set by the caller.
        /// </summary>
        public static Dictionary<string, object> Variants = new() { ["MadelineIsSilhouette"] = false };

        public static object GetCurrentVariantValue(string variant) => Variants[variant];
    }
}
