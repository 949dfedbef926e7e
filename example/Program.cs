// The start. It does the host's part: like the loader it adds the plug-in to a GameObject, then,
// as the game would, it fires a ship's cannon at creatures and ships and prints what each took.
using System;
using System.IO;
using System.Linq;
using Example;
using MinoNex;
using PassiveTree;

// Loads the plug-in through Scene, prints where its settings file is and the section headers in
// it, then runs five scenarios on targets that Scene builds and prints each target through Show.
// The game-modifier scenario changes three static game values and sets them back to 0, 1 and 1
// right after it, because they are global and apply to every later hit.
Plugin plugin = Scene.Load();
Console.WriteLine($"Settings file: {Path.GetFullPath(plugin.Config.ConfigFilePath)}");
// Binding a setting sets its value, and setting a value saves the file, so after loading the file
// holds every bound setting; only its section lines, those starting with '[', are printed.
foreach (string section in File.ReadLines(plugin.Config.ConfigFilePath).Where(line => line.StartsWith('[')))
    Console.WriteLine($"  {section}");

Console.WriteLine("\nDirect hit and splash, 1000 health each: struck, a second 2.5 m beside it, a third 6 m away");
foreach (string ammo in new[] { "stone", "grausten", "iron", "blackmetal", "basic" })
{
    (var cannon, Character struck, Character beside, Character beyond) = Scene.Targets(1000f);
    Scene.Fire(cannon, ammo);
    Console.WriteLine($"  {ammo,-10} struck: {Show(struck)}\n{"",12} beside: {Show(beside)}\n{"",12} beyond: {Show(beyond)}");
}

Console.WriteLine("\nBomb, 1000 health each: struck, a second 2.5 m beside it, a tamed one 1.5 m beside it");
{
    (var cannon, Character struck, Character beside, _) = Scene.Targets(1000f);
    // The tamed creature sits 1.5 m from the struck one along −x, and it is marked tamed before
    // the cannon fires.
    Character tamed = Scene.Creature(struck.transform.position + new UnityEngine.Vector3(-1.5f, 0f, 0f), 1000f);
    tamed.m_tamed = true;
    Scene.Fire(cannon, "bomb");
    // Shoot runs the given action on the new target before firing, so the boss flag is in place
    // when the shot lands.
    Character boss = Scene.Shoot<Character>("bomb", 10000f, creature => creature.m_boss = true);
    Console.WriteLine($"  struck: {Show(struck)}\n  beside: {Show(beside)}\n  tamed:  {Show(tamed)}");
    Console.WriteLine($"  boss of 10000: {Show(boss)}");
}

Console.WriteLine("\nTarget rules, one iron shot each (1000 health, the boss 10000)");
// The last argument, 3, is the creature's level.
Console.WriteLine($"  rare, level 3: {Show(Scene.Shoot<Character>("iron", 1000f, creature => CreatureRarity.Set(creature, ItemRarity.Rare), 3))}");
Console.WriteLine($"  boss:          {Show(Scene.Shoot<Character>("iron", 10000f, creature => creature.m_boss = true))}");
Console.WriteLine($"  tamed:         {Show(Scene.Shoot<Character>("iron", 1000f, creature => creature.m_tamed = true))}");
Console.WriteLine($"  player:        {Show(Scene.Shoot<Player>("iron", 1000f))}");

Console.WriteLine("\nGame modifiers: staggered, world level 2, difficulty scale 1.5, player damage rate 2");
Game.m_worldLevel = 2;
Game.instance.m_difficultyScale = 1.5f;
Game.m_playerDamageRate = 2f;
Character shot = Scene.Shoot<Character>("iron", 1000f, creature => creature.m_staggering = true);
// This creature is hit directly through Damage rather than by a cannon, to show the same modifiers
// acting on an ordinary hit.
Character hit = Scene.Creature(Scene.Place(), 1000f);
hit.m_staggering = true;
hit.Damage(new HitData { m_damage = new() { m_blunt = 100f } });
Console.WriteLine($"  iron shot:                 {Show(shot)} (650 left without them)");
Console.WriteLine($"  ordinary hit of 100 blunt: {Show(hit)} (900 left without them)");
(Game.m_worldLevel, Game.instance.m_difficultyScale, Game.m_playerDamageRate) = (0, 1f, 1f);

Console.WriteLine("\nOwn ship: a shot lands on a rock beside the firing ship and another ship (100 health each)");
foreach (string ammo in new[] { "stone", "bomb" })
{
    (Destructible own, Destructible other, Destructible rock) = Scene.BesideOwnShip(ammo);
    Console.WriteLine($"  {ammo,-5} own ship's piece {own.m_health}, other ship's piece {other.m_health}, rock {rock.m_health}");
}

// A null m_lastHit means nothing ever hit the creature.
static string Show(Character creature) => creature.m_lastHit is not HitData last
    ? $"{creature.GetHealth():0.##} left, not hit"
    : $"{creature.GetHealth():0.##} left; last hit {last.m_damage.GetTotalDamage():0.##} (fire {last.m_damage.m_fire:0.##}), "
      + $"push {last.m_pushForce:0.##} along {last.m_dir}; burning {creature.m_burning:0.##}";
