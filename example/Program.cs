// Starts the game as Unity would: loads the main scene, then runs frames as the player's commands
// (one a line on standard input) ask. Ends when standard input ends.
using System;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var host = new Host(Console.Out);
            Scenes.Load();
            Engine.RunFrame();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                host.Execute(line);
            }
        }
    }
}
