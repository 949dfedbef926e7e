using BepInEx;
using HarmonyLib;

namespace MinoNex;

/// <summary>
/// The start: the loader adds the plug-in, whose Awake binds the settings and applies every patch
/// in this assembly.
/// </summary>
[BepInPlugin(Guid, "MinoNex", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "calvetro.cannons";

    private void Awake()
    {
        CannonBalance.Bind(Config);
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }
}
