// Stand-in for the Jotunn mod library, which can't be had here: its log, the attribute and
// managers that the plug-in calls, and the input manager's binding of a button to its key.
using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        public static void LogInfo(object data) => Console.WriteLine($"[Info] {data}");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
    }

    public enum VersionStrictness
    {
        Minor,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
    }
}

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        public string Name { get; set; }
        public ConfigEntry<KeyboardShortcut> ShortcutConfig { get; set; }
        public string HintToken { get; set; }
        public bool ActiveInCustomGUI { get; set; }
        public bool ActiveInGUI { get; set; }
    }

    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly { get; set; }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => new CustomLocalization();
    }

    public class InputManager
    {
        public static InputManager Instance { get; } = new InputManager();

        // Binds the button's shortcut key under its name, so that ZInput.GetButtonDown(name) follows it.
        public void AddButton(string modGuid, ButtonConfig button)
        {
            ZInput.AddButton(button.Name, button.ShortcutConfig.Value.MainKey);
        }
    }

    public static class CreatureManager
    {
        // Raised by the library once the game's creatures are loaded; the host here has none.
        public static event Action OnVanillaCreaturesAvailable;
    }
}
