// Stand-in for the mod loader (BepInEx): plug-in attributes, the plug-in base class, paths, config and logging.
using System;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour { }
    public sealed class BepInPlugin : Attribute { }
    public sealed class BepInDependency : Attribute { }
    public static class Paths { }
}
namespace BepInEx.Configuration
{
    public class ConfigFile { }
    public sealed class ConfigEntry<T> { }
    public class ConfigDescription { }
    public class AcceptableValueRange<T> { }
}
namespace BepInEx.Logging
{
    public class ManualLogSource { }
}
