// Starts the game with the mod and reads commands, one a line, from the terminal or a piped file.
using System;
using System.IO;

string data = "host-data";
for (int i = 0; i < args.Length; i++) if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
var game = new Host.Game(Path.GetFullPath(data), Console.Out);
game.Boot();
Console.WriteLine("Ready. Commands: wait S, click X Y, rclick X Y, move X Y, key K, hold K, release K, type TEXT, scroll DY, button N, axis N V, damage ally N, stage, status, quit");
string line;
while ((line = Console.ReadLine()) != null && game.Run(line)) { }
