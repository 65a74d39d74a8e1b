/*
 * Checks how the plug-in steers an autorunning player. Each test builds a scene through Host:
 * painted or paved road, boxes on named layers, the player's position and flags. It then sets
 * static plug-in config values and runs one or more frames. Steer turns the resulting m_moveDir
 * into a heading, and most cases only ask whether that heading stayed within 1 degree of north.
 * Scene and config must be set before the frame that is measured.
 */
using System;
using UnityEngine;
using Xunit;
using Plugin = AutoFollowPath.AutoFollowPath;

namespace AutoFollowPath.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own Host, and Dispose runs
    /// after each test.
    /// </summary>
    public class RoadTests : IDisposable
    {
        private readonly Host host = new Host();

        public RoadTests()
        {
            // Autorun is on by default because the last theory shows that nothing is steered
            // without it.
            host.player.m_autoRun = true;
        }

        public void Dispose() => host.Dispose();

        // Degrees from north, positive to the east.
        internal static float Heading(Vector3 direction) => (float)(Math.Atan2(direction.x, direction.z) * 180 / Math.PI);

        /// <summary>
        /// Runs one frame, then reads the heading. A move direction of (1,0,0) gives 90 and (0,0,1)
        /// gives 0, so |heading| &lt; 1 means the player kept straight north.
        /// </summary>
        private float Steer()
        {
            host.Frame();
            return Heading(host.player.m_moveDir);
        }

        /// <summary>
        /// Paves a wide square around the origin, so that only obstacles, steps or settings decide
        /// the heading.
        /// </summary>
        private void PaveAll() => host.Road(-100, -100, 100, 100, Heightmap.m_paintMaskPaved);

        [Fact]
        public void PlayerFollowsTheRoadPastTheRockAndRoundTheBend()
        {
            host.RoadWithBend();
            // Every one of the 700 frames checks that the vertex under the player is paved, so the
            // player never leaves the road; x > 40 at the end shows it went round the bend.
            for (int frame = 0; frame < 700; frame++)
            {
                host.Frame();
                host.heightmap.WorldToVertex(host.player.transform.position, out int x, out int y);
                Assert.Equal(Heightmap.m_paintMaskPaved, host.heightmap.GetPaintMask(x, y));
            }
            Assert.True(host.player.transform.position.x > 40);
        }

        // A dirt road north, paved ground to the east of it.
        [Theory]
        [InlineData(1f, 0f, 0f, false, 0.3f, true)]
        [InlineData(1f, 0f, 0f, true, 0.3f, false)]
        [InlineData(0f, 0f, 0.75f, false, 0.3f, true)]
        [InlineData(0f, 0f, 0.75f, false, 0.2f, false)]
        public void PaintCountsAsRoadByKindAndTolerance(float r, float g, float b, bool pavedOnly, float tolerance, bool north)
        {
            // The dirt strip spans x -3 to 0.5, and paved ground lies east of it. A paint of
            // (1,0,0) counts as road unless PavedOnly is set. A blue of 0.75 counts at tolerance
            // 0.3 but not at 0.2. When the dirt doesn't count, the heading leaves north.
            host.Road(-3, -5, 0.5f, 20, new Color(r, g, b));
            host.Road(0.5f, -5, 20, 20, Heightmap.m_paintMaskPaved);
            Plugin.PavedOnlyConfig.Value = pavedOnly;
            Plugin.PathToleranceConfig.Value = tolerance;

            Assert.Equal(north, Math.Abs(Steer()) < 1);
        }

        // The ground's top at height ground; a step across the way 3 m ahead, or a drop there from a
        // platform that the player stands on.
        [Theory]
        [InlineData(0f, 0.3f, 0f, true)]
        [InlineData(0f, 1f, 0f, false)]
        [InlineData(0f, 0f, 2f, false)]
        [InlineData(-2f, 0f, 0f, true)]
        public void TooSteepStepsAndDropsAreRefused(float ground, float step, float platform, bool straight)
        {
            PaveAll();
            host.ground.transform.position = new Vector3(0, ground - 0.5f, 0);
            // The step box spans z 3 to 6. A 0.3 m step keeps the player straight, and a 1 m step
            // turns it away. A zero step or platform gives a box of no height.
            Host.Box("step", "terrain", new Vector3(0, ground + step / 2, 4.5f), new Vector3(100, step, 3));
            // The platform spans z -49 to 3, so a 2 m platform ends in a 2 m drop 3 m ahead. With
            // ground at -2 and no step or platform, the heading stays north, so the absolute
            // height alone changes nothing.
            Host.Box("platform", "terrain", new Vector3(0, ground + platform / 2, -23), new Vector3(100, platform, 52));
            host.player.transform.position = new Vector3(0, ground + platform, 0);

            Assert.Equal(straight, Math.Abs(Steer()) < 1);
        }

        [Theory]
        [InlineData(true, true)]
        [InlineData(false, false)]
        public void ColliderOffTheGroundIsWalkableOnlyAsPartOfAPiece(bool piece, bool straight)
        {
            PaveAll();
            GameObject floor = Host.Box("floor", "piece", new Vector3(0, 0.1f, 4.5f), new Vector3(100, 0.2f, 3));
            // The 0.2 m floor on the piece layer is walked over only when it is a child of a
            // Piece; loose, it turns the player away.
            if (piece)
            {
                floor.transform.parent = new GameObject("built").AddComponent<Piece>().transform;
            }

            Assert.Equal(straight, Math.Abs(Steer()) < 1);
        }

        [Fact]
        public void OffRoadTheSecondPassStillAvoidsObstacles()
        {
            // Nothing is paved here, yet a 2 m rock 4 m ahead still bends the heading by more than
            // 9 degrees.
            Host.Box("rock", "static_solid", new Vector3(0, 1, 4), new Vector3(2, 2, 2));

            Assert.True(Math.Abs(Steer()) > 9);
        }

        // A far rock turns the fan to -9 degrees; boxes at the player's sides block the short checks.
        [Theory]
        [InlineData(true, false, 21f)]
        [InlineData(false, true, -39f)]
        [InlineData(true, true, 171f)]
        public void NearCollisionsTurnAwayOrReverse(bool left, bool right, float heading)
        {
            // Each expected heading follows the sign rule of Heading, where positive is east.
            // Blocking the left gives 21, blocking the right gives -39, and blocking both gives
            // 171, nearly a reversal; each is checked to within 0.5 degree.
            PaveAll();
            Host.Box("rock", "static_solid", new Vector3(0, 1, 4), new Vector3(0.6f, 2, 2));
            if (left)
            {
                Host.Box("left", "static_solid", new Vector3(-0.65f, 1, 0.55f), new Vector3(0.7f, 2, 0.7f));
            }
            if (right)
            {
                Host.Box("right", "static_solid", new Vector3(0.575f, 1, 0.6f), new Vector3(0.85f, 2, 0.6f));
            }

            Assert.Equal(heading, Steer(), 0.5f);
        }

        [Theory]
        [InlineData(8, false)]
        [InlineData(4, true)]
        public void RaysLookMaxDistanceAhead(int maxDistance, bool straight)
        {
            PaveAll();
            // The rock's face is 6 m ahead. A max distance of 8 reaches it and turns the player; a
            // max distance of 4 does not, so the player keeps straight.
            Host.Box("rock", "static_solid", new Vector3(0, 1, 6.5f), new Vector3(2, 2, 1));
            Plugin.MaxDistanceConfig.Value = maxDistance;

            Assert.Equal(straight, Math.Abs(Steer()) < 1);
        }

        [Fact]
        public void DirectionIsUpdatedEveryUpdateMillis()
        {
            PaveAll();
            Plugin.UpdateTimeMillisConfig.Value = 180;
            Time.deltaTime = 0.05f;
            // The first frame steers, and zeroing m_moveDir afterwards makes any later steering
            // visible.
            host.Frame();
            Vector3 unsteered = new Vector3();
            host.player.m_moveDir = unsteered;
            // Frames two to four add 150 ms, under 180, and leave the zeroed direction untouched;
            // the fifth frame brings 200 ms and steers again.
            for (int frame = 2; frame <= 4; frame++)
            {
                host.Frame();
                Assert.Equal(unsteered, host.player.m_moveDir);
            }
            host.Frame();
            Assert.NotEqual(unsteered, host.player.m_moveDir);
        }

        [Theory]
        [InlineData(false, false, true)]
        [InlineData(true, true, true)]
        [InlineData(true, false, false)]
        public void NothingIsSteeredWhenDisabledFlyingOrNeitherRunningNorRiding(bool enabled, bool flying, bool autoRun)
        {
            PaveAll();
            Plugin.EnabledConfig.Value = enabled;
            host.player.m_debugFly = flying;
            host.player.m_autoRun = autoRun;
            // An eastward move of heading 90 must survive the frame in each case: plug-in
            // disabled, debug flying, or enabled on foot without autorun.
            host.player.m_moveDir = new Vector3(1, 0, 0);

            Assert.Equal(90f, Steer());
        }
    }
}
