/*
 * Each test builds its own Host world, with the local player riding a mount at the origin, and
 * disposes of it afterwards, since xUnit creates a new instance for each test. One test drives 500
 * frames along the bent road and requires the mount to stay on paved paint in every frame. The
 * theory checks how the plug-in's static settings change the ridden mount's run speed factor and
 * its stamina use.
 */
using System;
using UnityEngine;
using Xunit;
using Plugin = AutoFollowPath.AutoFollowPath;

namespace AutoFollowPath.Tests
{
    public class RidingTests : IDisposable
    {
        private readonly Host host = new Host();
        private readonly Sadle sadle = Host.Mount(new Vector3(0, 0, 0), 1);

        public RidingTests()
        {
            host.Ride(sadle);
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void SaddleIsSteeredAlongTheRoadAndTheMoveDirectionLeftAlone()
        {
            host.RoadWithBend();
            Transform mount = sadle.m_character.transform;
            for (int frame = 0; frame < 500; frame++)
            {
                host.Frame();
                host.heightmap.WorldToVertex(mount.position, out int x, out int y);
                Assert.Equal(Heightmap.m_paintMaskPaved, host.heightmap.GetPaintMask(x, y));
            }
            Assert.True(mount.position.x > 20);
            // The player's own move direction must stay zero while the saddle does the steering.
            Assert.Equal(new Vector3(), host.player.m_moveDir);
        }

        // Two fellow riders count; an unridden mount and one beyond FellowRiderDistance do not.
        [Theory]
        [InlineData(1f, 1f, 1f, 0.9f, 1.2f, 8f)]
        [InlineData(1f, 0.15f, 1f, 0.1f, 1.15f, 9f)]
        [InlineData(2f, 1f, 0.5f, 0.9f, 2.4f, 4f)]
        public void RiddenMountSpeedAndStaminaScaleWithFellowRiders(float speedBase, float speedCap, float staminaBase, float staminaCap, float speed, float taken)
        {
            Sadle fellow = Host.Mount(new Vector3(5, 0, 0), 2);
            Host.Mount(new Vector3(-5, 0, 5), 3);
            Host.Mount(new Vector3(0, 0, -5), 0);
            Host.Mount(new Vector3(80, 0, 0), 4);
            Plugin.MountSpeedModifierFactorConfig.Value = speedBase;
            Plugin.MaxMountSpeedGroupModifierFactorConfig.Value = speedCap;
            Plugin.MountStaminaModifierFactorConfig.Value = staminaBase;
            Plugin.MaxMountStaminaGroupModifierFactorConfig.Value = staminaCap;
            host.Frame();

            Assert.Equal(speed, sadle.m_character.GetRunSpeedFactor(), 0.001f);
            Assert.Equal(1f, fellow.m_character.GetRunSpeedFactor());
            // Unpatched, this would take 10 of the 100 stamina, but the first row expects 92 left,
            // so the patch takes 8.
            sadle.UseStamina(10);
            Assert.Equal(100 - taken, sadle.m_stamina, 0.001f);
        }
    }
}
