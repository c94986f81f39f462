using System;
using UnityEngine;

// Reads a line at a time: a key's name (F9) presses that key, any other line is typed into the
// chat and submitted. About one second of frames runs after each line.
Example.World world = Example.World.Start();
string line;
while ((line = Console.ReadLine()) != null)
{
    if (Enum.IsDefined(typeof(KeyCode), line))
    {
        world.RunSecond(Enum.Parse<KeyCode>(line));
    }
    else
    {
        world.Type(line);
    }
}
UnityEngine.Object.Destroy(world.PluginObject);
