/*
 * Adding the plug-in to a GameObject runs its Awake through the stub, and the test checks the
 * bound setting defaults, that the AutoSprint button follows LeftShift, and which methods Harmony
 * patches under the plug-in's id. Destroying the object must then leave none of them patched.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Plugin = AutoFollowPath.AutoFollowPath;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoFollowPath.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void AwakeBindsSettingsRegistersTheSprintButtonAndPatches()
        {
            GameObject host = new GameObject("plugin");
            host.AddComponent<Plugin>();

            Assert.Equal(200, Plugin.UpdateTimeMillisConfig.Value);
            Assert.False(Plugin.PavedOnlyConfig.Value);
            Assert.Equal(0.9f, Plugin.MaxMountStaminaGroupModifierFactorConfig.Value);
            // A fresh frame number means that no earlier press counts as down in this frame.
            Time.frameCount++;
            Assert.False(ZInput.GetButtonDown("AutoSprint"));
            Input.PressKey(KeyCode.LeftShift);
            Assert.True(ZInput.GetButtonDown("AutoSprint"));
            Assert.Equal(new[] { "GetRunSpeedFactor", "SetControls", "Update", "UseStamina" }, Patched());

            Object.Destroy(host);
            Assert.Empty(Patched());
        }

        private static string[] Patched()
        {
            return Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGUID)).Select(m => m.Name).OrderBy(n => n).ToArray();
        }
    }
}
