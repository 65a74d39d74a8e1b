// The host's part: loads the plug-in as the loader does, then runs frames.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

GameObject plugin = null;
foreach (Type type in Assembly.Load("AutoFollowPath").GetTypes())
{
    BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
    if (info != null && type.IsSubclassOf(typeof(BaseUnityPlugin)))
    {
        plugin = new GameObject(info.Name);
        plugin.AddComponent(type);
    }
}

for (int frame = 0; frame < 100; frame++)
{
    Time.frameCount = frame;
    Time.deltaTime = 0.02f;
    plugin.SendMessage("Update");
}
