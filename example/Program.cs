// The example: a paved road that runs north and bends east, a rock at one side of it before the
// bend, and the local player autorunning along it; then the sprint key, held within stamina; then
// the player rides the road with two fellow riders near.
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

Console.WriteLine("Sprint: LeftShift pressed, then stamina falls and refills");
Input.PressKey(KeyCode.LeftShift);
foreach (float stamina in new[] { 100f, 60f, 30f, 50f, 90f, 100f })
{
    host.player.m_stamina = stamina;
    host.Frame();
    Console.WriteLine($"  stamina {stamina,3}: {(host.player.m_run ? "runs" : "does not run")}");
}

Console.WriteLine("Riding: the mount's position and control direction at each update");
Sadle sadle = Host.Mount(new Vector3(0, 0, 0), 1);
Host.Mount(new Vector3(-6, 0, 2), 2);
Host.Mount(new Vector3(6, 0, 4), 3);
host.Ride(sadle);
for (int frame = 0; frame < 500; frame++)
{
    host.Frame();
    if (frame % 10 == 0)
    {
        Console.WriteLine($"  {sadle.m_character.transform.position} heading {sadle.m_controlDir}");
    }
}
float before = sadle.m_stamina;
sadle.UseStamina(10);
Console.WriteLine($"With two fellow riders the mount's run speed factor is {sadle.m_character.GetRunSpeedFactor():F2}, and using 10 stamina takes {before - sadle.m_stamina:F2}");
