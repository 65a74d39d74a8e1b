/*
 * Checks the plug-in's sprint toggle on an autorunning player. Runs sets stamina, can press
 * LeftShift through the test Input, runs one frame and reports m_run. The sprint and exhaustion
 * flags are static, so the constructor resets them by reflection before each test.
 */
using System;
using System.Reflection;
using UnityEngine;
using Xunit;
using Plugin = AutoFollowPath.AutoFollowPath;

namespace AutoFollowPath.Tests
{
    public class SprintTests : IDisposable
    {
        private readonly Host host = new Host();

        public SprintTests()
        {
            // Sprint and exhaustion are the plug-in's static state, which outlives one test.
            foreach (string field in new[] { "IsSprint", "IsExhausted" })
            {
                typeof(Plugin).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            }
            host.player.m_autoRun = true;
        }

        public void Dispose() => host.Dispose();

        private bool Runs(float stamina, bool pressSprint = false)
        {
            if (pressSprint)
            {
                Input.PressKey(KeyCode.LeftShift);
            }
            host.player.m_stamina = stamina;
            host.Frame();
            return host.player.m_run;
        }

        [Fact]
        public void SprintKeyMakesTheAutorunningPlayerRun()
        {
            // Without a press there is no run. One press starts running, and the run lasts into
            // later frames without pressing again.
            Assert.False(Runs(100));
            Assert.True(Runs(100, pressSprint: true));
            Assert.True(Runs(100));
        }

        [Theory]
        [InlineData(false, 0, false)]
        [InlineData(true, 0, true)]
        [InlineData(true, 1, true)]
        public void SprintKeyWithoutAutorunNeedsGlobalSprintToggle(bool global, int otherPlayers, bool runs)
        {
            host.player.m_autoRun = false;
            Plugin.GlobalSprintToggleConfig.Value = global;
            // A second Player in the scene doesn't stop the global toggle from working.
            for (int i = 0; i < otherPlayers; i++)
            {
                new GameObject("other player").AddComponent<Player>();
            }

            Assert.Equal(runs, Runs(100, pressSprint: true));
        }

        [Fact]
        public void RunStopsAtTheThresholdUntilStaminaIsFull()
        {
            // Running at 31 stamina stops at 30 and stays off at 99. It comes back only once
            // stamina is full at 100.
            Assert.True(Runs(31, pressSprint: true));
            Assert.False(Runs(30));
            Assert.False(Runs(99));
            Assert.True(Runs(100));
        }

        [Fact]
        public void SprintOffAndOnAgainRunsAtOnce()
        {
            // After exhaustion at 30, one press turns sprint off. The next press runs at 50
            // stamina without waiting for a full bar.
            Runs(30, pressSprint: true);
            Assert.False(Runs(50, pressSprint: true));
            Assert.True(Runs(50, pressSprint: true));
        }
    }
}
