/*
 * Checks the visual debug lines. With VisualDebug on, one frame with a road and a rock must leave
 * LineRenderers of the listed colours. The next frame must replace them all with new ones, each on
 * an object named "Line".
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Plugin = AutoFollowPath.AutoFollowPath;

namespace AutoFollowPath.Tests
{
    public class VisualDebugTests
    {
        [Fact]
        public void EachFrameDestroysTheLastLinesAndDrawsTheScan()
        {
            using Host host = new Host();
            // The road spans x -3 to 3, the player stands at x 2, and the rock sits to its right.
            host.Road(-3, -5, 3, 30, Heightmap.m_paintMaskPaved);
            Host.Box("rock", "static_solid", new Vector3(2.5f, 1, 4), new Vector3(3, 2, 2));
            host.player.transform.position = new Vector3(2, 0, 0);
            host.player.m_autoRun = true;
            Plugin.VisualDebugConfig.Value = true;

            host.Frame();
            LineRenderer[] drawn = Object.FindObjectsOfType<LineRenderer>();
            Color[] colors = drawn.Select(l => l.startColor).ToArray();
            Assert.Contains(Color.green, colors);
            Assert.Contains(Color.black, colors);
            Assert.True(colors.Contains(Color.blue) || colors.Contains(Color.red));

            host.Frame();
            LineRenderer[] next = Object.FindObjectsOfType<LineRenderer>();
            Assert.NotEmpty(next);
            // No renderer from the first frame is among the second frame's, so the old lines were
            // removed before the new ones were drawn.
            Assert.Empty(drawn.Intersect(next));
            // Equal counts tie each renderer to one object named "Line".
            Assert.Equal(next.Length, Object.FindObjectsOfType<GameObject>().Count(go => go.name == "Line"));
        }
    }
}
