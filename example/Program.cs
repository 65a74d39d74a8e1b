// The example: a paved road that runs north and bends east, a rock at one side of it before the
// bend, and the local player autorunning along it.
using System;
using UnityEngine;

using Host host = new Host();
host.RoadWithBend();
host.player.m_autoRun = true;

Console.WriteLine("On foot: position and direction at each update");
for (int frame = 0; frame < 700; frame++)
{
    host.Frame();
    if (frame % 10 == 0)
    {
        Console.WriteLine($"  {host.player.transform.position} heading {host.player.m_moveDir}");
    }
}
