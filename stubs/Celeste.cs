// Stand-in for the game (namespace Celeste): the player, its sprite, levels, the telescope, saves and the options
// menu, with only the members that the mod and its loader call. Each hookable method runs through its On./IL. hooks.
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public enum PlayerSpriteMode { Madeline, MadelineNoBackpack, Badeline, MadelineAsBadeline, Playback }

public static class GFX {
    public static Atlas Game;
    public static SpriteBank SpriteBank = new();

    static GFX() {
        using var stream = typeof(GFX).Assembly.GetManifestResourceStream("Sprites.xml");
        SpriteBank.Add(XDocument.Load(stream));
    }
}

public class SaveData {
    /// <summary>
    /// The game has a save loaded before any level starts.
    /// </summary>
    public static SaveData Instance = new();
    public Assists Assists;
}

public struct Assists {
    public bool PlayAsBadeline;
}

public struct PlayerInventory {
    public bool Backpack;
}

public class Session {
    public PlayerInventory Inventory = new() { Backpack = true };
}

public class LevelLoader : Scene {
    public Level Level;

    public LevelLoader(Session session, Vector2? startPosition = null) => On.Celeste.LevelLoader.Chain(Body)(this, session, startPosition);

    static void Body(LevelLoader self, Session session, Vector2? startPosition) => self.Level = new Level { Session = session };
}

public class Level : Scene {
    public Session Session;

    /// <summary>
    /// Adds the player in the mode that the session and the assists give.
    /// </summary>
    public void LoadLevel() {
        var mode = SaveData.Instance.Assists.PlayAsBadeline ? PlayerSpriteMode.MadelineAsBadeline
            : Session.Inventory.Backpack ? PlayerSpriteMode.Madeline : PlayerSpriteMode.MadelineNoBackpack;
        Add(new Player(mode));
    }
}

public class PlayerSprite : Sprite {
    public static Dictionary<string, SpriteData> FrameMetadata = new();
    private string spriteName;
    public PlayerSpriteMode Mode { get; private set; }

    public PlayerSprite(PlayerSpriteMode mode) => On.Celeste.PlayerSprite.Chain(Body)(this, mode);

    static void Body(PlayerSprite self, PlayerSpriteMode mode) {
        self.Mode = mode;
        self.spriteName = mode switch {
            PlayerSpriteMode.Madeline => "player",
            PlayerSpriteMode.MadelineNoBackpack => "player_no_backpack",
            PlayerSpriteMode.Badeline => "badeline",
            PlayerSpriteMode.MadelineAsBadeline => "player_badeline",
            PlayerSpriteMode.Playback => "player_playback",
            _ => "",
        };
        GFX.SpriteBank.CreateOn(self, self.spriteName);
    }

    public static void CreateFramesMetadata(string sprite) => FrameMetadata[sprite] = GFX.SpriteBank.SpriteData[sprite];
}

public class Player : Entity {
    public PlayerSprite Sprite;
    public PlayerSpriteMode DefaultSpriteMode;
    public Color HairColor, DashColor;
    public string StarFlyTexture;
    private PlayerSpriteMode? nextSpriteMode;

    public Player(PlayerSpriteMode mode) {
        DefaultSpriteMode = mode;
        ResetSprite(mode);
    }

    public void ResetSprite(PlayerSpriteMode mode) => Sprite = new PlayerSprite(mode);

    public void ResetSpriteNextFrame(PlayerSpriteMode mode) => nextSpriteMode = mode;

    public override void Update() {
        if (nextSpriteMode is { } mode) {
            nextSpriteMode = null;
            ResetSprite(mode);
        }
    }

    /// <summary>
    /// Draws nothing, unlike the game's Player.Render: this stub only stores the texture path that
    /// the IL hooks leave at the ldstr site.
    /// </summary>
    public void Render() => StarFlyTexture = IL.Celeste.Player.RenderPatches.Pass("characters/player/startStarFlyWhite");

    /// <summary>
    /// In this stub the hair colour depends only on the mode handed through the get_Mode site,
    /// unlike the game, where it also follows the dashes left.
    /// </summary>
    public void UpdateHair() => HairColor = ModeColor(IL.Celeste.Player.UpdateHairPatches.Pass("get_Mode", Sprite.Mode));

    public void DashUpdate() => DashColor = ModeColor(IL.Celeste.Player.DashUpdatePatches.Pass("get_Mode", Sprite.Mode));

    public Color GetTrailColor() => ModeColor(IL.Celeste.Player.GetTrailColorPatches.Pass("get_Mode", Sprite.Mode));

    internal static Color ModeColor(PlayerSpriteMode mode) => mode switch {
        PlayerSpriteMode.MadelineAsBadeline => Color.MediumPurple,
        PlayerSpriteMode.Playback => Color.LightGray,
        _ => Color.IndianRed,
    };
}

public class PlayerPlayback : Entity {
    public PlayerSprite Sprite = new(PlayerSpriteMode.Playback);
    public Color HairColor;

    public void SetFrame(int index) => HairColor = Player.ModeColor(IL.Celeste.PlayerPlayback.SetFramePatches.Pass("get_Mode", Sprite.Mode));
}

public class Lookout : Entity {
    private string animPrefix = "";

    public void Interact(Player player) => On.Celeste.Lookout.Chain(Body)(this, player);

    static void Body(Lookout self, Player player) => self.animPrefix = player.Sprite.Mode switch {
        PlayerSpriteMode.MadelineAsBadeline => "badeline_",
        PlayerSpriteMode.MadelineNoBackpack => "nobackpack_",
        _ => "",
    };
}

public class TextMenu {
    public List<Item> Items = new();

    public void Add(Item item) => Items.Add(item);

    public class Item {
        public string Label;
    }

    public class Option<T> : Item {
        public int Index;
        public List<(string, T)> Values = new();
        private Action<T> onChange;

        public Option<T> Change(Action<T> action) {
            onChange = action;
            return this;
        }

        public void LeftPressed() => Move(-1);

        public void RightPressed() => Move(1);

        void Move(int step) {
            if (Index + step >= 0 && Index + step < Values.Count) {
                Index += step;
                onChange?.Invoke(Values[Index].Item2);
            }
        }
    }

    public class OnOff : Option<bool> {
        public OnOff(string label, bool on) {
            Label = label;
            Values.AddRange([("Off", false), ("On", true)]);
            Index = on ? 1 : 0;
        }
    }

    public class Slider : Option<int> {
        public Slider(string label, Func<int, string> values, int min, int max, int value) {
            Label = label;
            for (int i = min; i <= max; i++) {
                Values.Add((values(i), i));
            }
            Index = value - min;
        }
    }
}
