/*
 * Holds the module instance, a typed view of its settings, a set of custom PlayerSpriteMode codes
 * with one equality test per code, and a helper that rebuilds the current player's sprite. The
 * codes are plain integers cast into PlayerSpriteMode, so they matter only as values that the Is_
 * methods compare by equality. SetPlayerSpriteMode reads the engine's scene at call time, so it
 * acts only while a Level with a tracked Player is running.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;

namespace Celeste.Mod.KyaruMod
{
    public static class KyaruModStatic
    {
        /// <summary>
        /// Only this class can assign Instance; while it is still null, reading Settings throws a
        /// NullReferenceException.
        /// </summary>
        public static KyaruModModule Instance { get; private set; }

        /// <summary>
        /// The as cast yields null rather than throwing when _Settings holds some other type, so
        /// callers can receive null here.
        /// </summary>
        public static KyaruModSettings Settings => Instance._Settings as KyaruModSettings;

        /// <summary>
        /// Codes A to D within a group are consecutive and the groups step by ten. Every code must
        /// stay distinct from the others and from the game's own modes, because each Is_ test
        /// relies on plain equality.
        /// </summary>
        public const PlayerSpriteMode SpriteMode_Kyaru_A = (PlayerSpriteMode)14090200;
        public const PlayerSpriteMode SpriteMode_Kyaru_B = (PlayerSpriteMode)14090201;
        public const PlayerSpriteMode SpriteMode_Kyaru_C = (PlayerSpriteMode)14090202;
        public const PlayerSpriteMode SpriteMode_Kyaru_D = (PlayerSpriteMode)14090203;
        public const PlayerSpriteMode SpriteMode_RealKyaru_A = (PlayerSpriteMode)14090210;
        public const PlayerSpriteMode SpriteMode_RealKyaru_B = (PlayerSpriteMode)14090211;
        public const PlayerSpriteMode SpriteMode_RealKyaru_C = (PlayerSpriteMode)14090212;
        public const PlayerSpriteMode SpriteMode_RealKyaru_D = (PlayerSpriteMode)14090213;
        public const PlayerSpriteMode SpriteMode_KyaruPlayback_A = (PlayerSpriteMode)14090220;
        public const PlayerSpriteMode SpriteMode_KyaruPlayback_B = (PlayerSpriteMode)14090221;

        /// <summary>
        /// The ghost codes form a separate set with the same layout: A to D step by one and the
        /// groups step by ten. No Is_ test maps a ghost code to its normal counterpart or back.
        /// </summary>
        public const PlayerSpriteMode SpriteMode_Kyaru_A_Ghost = (PlayerSpriteMode)(-2133393448);
        public const PlayerSpriteMode SpriteMode_Kyaru_B_Ghost = (PlayerSpriteMode)(-2133393447);
        public const PlayerSpriteMode SpriteMode_Kyaru_C_Ghost = (PlayerSpriteMode)(-2133393446);
        public const PlayerSpriteMode SpriteMode_Kyaru_D_Ghost = (PlayerSpriteMode)(-2133393445);
        public const PlayerSpriteMode SpriteMode_RealKyaru_A_Ghost = (PlayerSpriteMode)(-2133393438);
        public const PlayerSpriteMode SpriteMode_RealKyaru_B_Ghost = (PlayerSpriteMode)(-2133393437);
        public const PlayerSpriteMode SpriteMode_RealKyaru_C_Ghost = (PlayerSpriteMode)(-2133393436);
        public const PlayerSpriteMode SpriteMode_RealKyaru_D_Ghost = (PlayerSpriteMode)(-2133393435);
        public const PlayerSpriteMode SpriteMode_KyaruPlayback_A_Ghost = (PlayerSpriteMode)(-2133393428);
        public const PlayerSpriteMode SpriteMode_KyaruPlayback_B_Ghost = (PlayerSpriteMode)(-2133393427);

        /// <summary>
        /// Each test returns true only for exactly its own code, so ghost and normal codes never
        /// match each other.
        /// </summary>
        public static bool Is_SpriteMode_KyaruPlayback_A(PlayerSpriteMode mode) => mode == SpriteMode_KyaruPlayback_A;
        public static bool Is_SpriteMode_KyaruPlayback_A_Ghost(PlayerSpriteMode mode) => mode == SpriteMode_KyaruPlayback_A_Ghost;
        public static bool Is_SpriteMode_KyaruPlayback_B(PlayerSpriteMode mode) => mode == SpriteMode_KyaruPlayback_B;
        public static bool Is_SpriteMode_KyaruPlayback_B_Ghost(PlayerSpriteMode mode) => mode == SpriteMode_KyaruPlayback_B_Ghost;
        public static bool Is_SpriteMode_RealKyaru_A(PlayerSpriteMode mode) => mode == SpriteMode_RealKyaru_A;
        public static bool Is_SpriteMode_RealKyaru_A_Ghost(PlayerSpriteMode mode) => mode == SpriteMode_RealKyaru_A_Ghost;
        public static bool Is_SpriteMode_RealKyaru_B(PlayerSpriteMode mode) => mode == SpriteMode_RealKyaru_B;
        public static bool Is_SpriteMode_RealKyaru_B_Ghost(PlayerSpriteMode mode) => mode == SpriteMode_RealKyaru_B_Ghost;
        public static bool Is_SpriteMode_Kyaru_A(PlayerSpriteMode mode) => mode == SpriteMode_Kyaru_A;
        public static bool Is_SpriteMode_Kyaru_A_Ghost(PlayerSpriteMode mode) => mode == SpriteMode_Kyaru_A_Ghost;
        public static bool Is_SpriteMode_Kyaru_B(PlayerSpriteMode mode) => mode == SpriteMode_Kyaru_B;
        public static bool Is_SpriteMode_Kyaru_B_Ghost(PlayerSpriteMode mode) => mode == SpriteMode_Kyaru_B_Ghost;
        public static bool Is_SpriteMode_RealKyaru_C(PlayerSpriteMode mode) => mode == SpriteMode_RealKyaru_C;
        public static bool Is_SpriteMode_RealKyaru_C_Ghost(PlayerSpriteMode mode) => mode == SpriteMode_RealKyaru_C_Ghost;
        public static bool Is_SpriteMode_RealKyaru_D(PlayerSpriteMode mode) => mode == SpriteMode_RealKyaru_D;
        public static bool Is_SpriteMode_RealKyaru_D_Ghost(PlayerSpriteMode mode) => mode == SpriteMode_RealKyaru_D_Ghost;
        public static bool Is_SpriteMode_Kyaru_C(PlayerSpriteMode mode) => mode == SpriteMode_Kyaru_C;
        public static bool Is_SpriteMode_Kyaru_C_Ghost(PlayerSpriteMode mode) => mode == SpriteMode_Kyaru_C_Ghost;
        public static bool Is_SpriteMode_Kyaru_D(PlayerSpriteMode mode) => mode == SpriteMode_Kyaru_D;
        public static bool Is_SpriteMode_Kyaru_D_Ghost(PlayerSpriteMode mode) => mode == SpriteMode_Kyaru_D_Ghost;

        /// <summary>
        /// Re-create the player sprite with the given mode, or the player's default mode when none is given.
        /// </summary>
        /// <param name="mode">Sprite mode.</param>
        public static void SetPlayerSpriteMode(PlayerSpriteMode? mode)
        {
            // Outside a Level, for example on a menu scene, the call returns without doing
            // anything and the requested mode is dropped.
            if (Engine.Scene is Level level)
            {
                // If the tracker finds no Player, nothing changes and the mode is dropped as well.
                if (level.Tracker.GetEntity<Player>() is Player player)
                {
                    if (mode == null)
                    {
                        // For example, calling with null rebuilds the sprite in the player's
                        // DefaultSpriteMode, which replaces any Kyaru code set earlier.
                        mode = player.DefaultSpriteMode;
                    }

                    // An active player gets the reset through ResetSpriteNextFrame, while an
                    // inactive one is passed straight to ResetSprite. Both calls use the same
                    // resolved mode.
                    if (player.Active)
                    {
                        // mode.Value cannot throw here because a null mode was replaced by the
                        // default above.
                        player.ResetSpriteNextFrame(mode.Value);
                    }
                    else
                    {
                        player.ResetSprite(mode.Value);
                    }
                }
            }
        }
    }
}
