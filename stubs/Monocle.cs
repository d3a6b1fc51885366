// Stand-in for the game engine's Monocle namespace: scenes, entities, sprites, the sprite bank and the atlas,
// with only the members that the mod and its loader call. Not the engine; nothing is drawn.
using System.Xml.Linq;

namespace Monocle;

public static class Engine {
    public static Scene Scene { get; set; }
}

public class Scene {
    public Tracker Tracker { get; } = new();

    public void Add(Entity entity) => Tracker.Entities.Add(entity);

    /// <summary>
    /// Updates the active entities.
    /// </summary>
    public void Update() {
        foreach (var entity in Tracker.Entities.ToList()) {
            if (entity.Active) {
                entity.Update();
            }
        }
    }
}

public class Tracker {
    internal readonly List<Entity> Entities = new();

    public T GetEntity<T>() where T : Entity => Entities.OfType<T>().FirstOrDefault();
}

public class Entity {
    public bool Active = true;

    public virtual void Update() {
    }
}

public class SpriteData {
    /// <summary>
    /// The ids of the sprite's Anim and Loop elements.
    /// </summary>
    public readonly List<string> Animations = new();
}

public class Sprite {
    internal List<string> Animations = new();
    public string CurrentAnimationID { get; private set; } = "";
    public int CurrentAnimationFrame { get; private set; }
    public Action<string> OnFinish;

    public void Play(string id, bool restart = false) {
        if (!Animations.Contains(id)) {
            throw new Exception($"No animation defined for id: {id}");
        }
        if (restart || CurrentAnimationID != id) {
            CurrentAnimationID = id;
            CurrentAnimationFrame = 0;
        }
    }

    public void SetAnimationFrame(int frame) => CurrentAnimationFrame = frame;
}

public class SpriteBank {
    public Dictionary<string, SpriteData> SpriteData = new();

    /// <summary>
    /// Adds every sprite of a Sprites.xml document, by element name.
    /// </summary>
    public void Add(XDocument xml) {
        foreach (var element in xml.Root.Elements()) {
            var data = SpriteData[element.Name.LocalName] = new SpriteData();
            data.Animations.AddRange(element.Elements().Where(e => e.Name == "Anim" || e.Name == "Loop").Select(e => (string)e.Attribute("id")));
        }
    }

    public Sprite Create(string id) => On.Monocle.SpriteBank.Chain(CreateBody)(this, id);

    public Sprite CreateOn(Sprite sprite, string id) => On.Monocle.SpriteBank.Chain(CreateOnBody)(this, sprite, id);

    static Sprite CreateBody(SpriteBank self, string id) => self.CreateOn(new Sprite(), id);

    static Sprite CreateOnBody(SpriteBank self, Sprite sprite, string id) {
        if (!self.SpriteData.TryGetValue(id, out var data)) {
            throw new Exception($"Missing sprite id in SpriteData: '{id}'");
        }
        sprite.Animations = new(data.Animations);
        return sprite;
    }
}

/// <summary>
/// A folder of PNG textures, by path without the extension.
/// </summary>
public class Atlas(string folder) {
    public bool Has(string path) => File.Exists(Path.Combine(folder, path + ".png"));
}
