// The loader's part, and no more: loads the mod from the current folder (an optional argument names a settings
// YAML file), enters a level for a new session, and prints the player's sprite and the mod's options menu.
using Celeste;
using Celeste.Mod;
using Monocle;
using MonoMod.Utils;

var module = Everest.Loader.LoadMod(".", args.FirstOrDefault());
var loader = new LevelLoader(new Session());
Engine.Scene = loader;
loader.Level.LoadLevel();
Engine.Scene = loader.Level;
var sprite = loader.Level.Tracker.GetEntity<Player>().Sprite;
Console.WriteLine($"{module.Metadata.Name} {module.Metadata.Version}");
Console.WriteLine($"player sprite: mode {(int)sprite.Mode}, spriteName {new DynData<PlayerSprite>(sprite).Get<string>("spriteName")}");
var menu = new TextMenu();
module.CreateModMenuSection(menu, false);
foreach (var item in menu.Items) {
    var shown = item switch {
        TextMenu.OnOff onOff => onOff.Values[onOff.Index].Item1,
        TextMenu.Slider slider => slider.Values[slider.Index].Item1,
        _ => "",
    };
    Console.WriteLine($"{item.Label}: {shown}");
}
