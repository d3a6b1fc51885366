// Stand-in for the mod loader's generated hook events (On.* and IL.*): an On. hook wraps the stand-in method, the
// hook added last running first with the next one as orig; an IL. hook patches the method's IL sites (see ILPatches).
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;

namespace On {
    internal static class HookChain {
        /// <summary>
        /// Wraps body in each hook in turn, so the hook added last runs first.
        /// </summary>
        public static T Wrap<T>(Delegate hooks, T body, Func<Delegate, T, T> wrap) {
            foreach (var hook in hooks?.GetInvocationList() ?? []) {
                body = wrap(hook, body);
            }
            return body;
        }
    }
}

namespace On.Celeste {
    public static class LevelLoader {
        public delegate void orig_ctor(global::Celeste.LevelLoader self, Session session, Vector2? startPosition);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.LevelLoader self, Session session, Vector2? startPosition);
        public static event hook_ctor ctor;

        internal static orig_ctor Chain(orig_ctor body) =>
            HookChain.Wrap(ctor, body, (hook, next) => (self, session, startPosition) => ((hook_ctor)hook)(next, self, session, startPosition));
    }

    public static class PlayerSprite {
        public delegate void orig_ctor(global::Celeste.PlayerSprite self, PlayerSpriteMode mode);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.PlayerSprite self, PlayerSpriteMode mode);
        public static event hook_ctor ctor;

        internal static orig_ctor Chain(orig_ctor body) =>
            HookChain.Wrap(ctor, body, (hook, next) => (self, mode) => ((hook_ctor)hook)(next, self, mode));
    }

    public static class Lookout {
        public delegate void orig_Interact(global::Celeste.Lookout self, global::Celeste.Player player);
        public delegate void hook_Interact(orig_Interact orig, global::Celeste.Lookout self, global::Celeste.Player player);
        public static event hook_Interact Interact;

        internal static orig_Interact Chain(orig_Interact body) =>
            HookChain.Wrap(Interact, body, (hook, next) => (self, player) => ((hook_Interact)hook)(next, self, player));
    }
}

namespace On.Monocle {
    public static class SpriteBank {
        public delegate Sprite orig_Create(global::Monocle.SpriteBank self, string id);
        public delegate Sprite hook_Create(orig_Create orig, global::Monocle.SpriteBank self, string id);
        public delegate Sprite orig_CreateOn(global::Monocle.SpriteBank self, Sprite sprite, string id);
        public delegate Sprite hook_CreateOn(orig_CreateOn orig, global::Monocle.SpriteBank self, Sprite sprite, string id);
        public static event hook_Create Create;
        public static event hook_CreateOn CreateOn;

        internal static orig_Create Chain(orig_Create body) =>
            HookChain.Wrap(Create, body, (hook, next) => (self, id) => ((hook_Create)hook)(next, self, id));

        internal static orig_CreateOn Chain(orig_CreateOn body) =>
            HookChain.Wrap(CreateOn, body, (hook, next) => (self, sprite, id) => ((hook_CreateOn)hook)(next, self, sprite, id));
    }
}

namespace IL.Celeste {
    public static class Player {
        internal static readonly ILPatches RenderPatches = new(typeof(global::Celeste.Player), "Render");
        internal static readonly ILPatches UpdateHairPatches = new(typeof(global::Celeste.Player), "UpdateHair");
        internal static readonly ILPatches DashUpdatePatches = new(typeof(global::Celeste.Player), "DashUpdate");
        internal static readonly ILPatches GetTrailColorPatches = new(typeof(global::Celeste.Player), "GetTrailColor");

        /// <summary>
        /// Unlike a real IL hook, adding one does not rewrite Render: the manipulators run on IL
        /// read from disk, and Render only takes what Pass returns at the matched sites.
        /// </summary>
        public static event ILContext.Manipulator Render { add => RenderPatches.Add(value); remove => RenderPatches.Remove(value); }
        public static event ILContext.Manipulator UpdateHair { add => UpdateHairPatches.Add(value); remove => UpdateHairPatches.Remove(value); }
        public static event ILContext.Manipulator DashUpdate { add => DashUpdatePatches.Add(value); remove => DashUpdatePatches.Remove(value); }
        public static event ILContext.Manipulator GetTrailColor { add => GetTrailColorPatches.Add(value); remove => GetTrailColorPatches.Remove(value); }
    }

    public static class PlayerPlayback {
        internal static readonly ILPatches SetFramePatches = new(typeof(global::Celeste.PlayerPlayback), "SetFrame");

        public static event ILContext.Manipulator SetFrame { add => SetFramePatches.Add(value); remove => SetFramePatches.Remove(value); }
    }
}
