/*
 * The start: runs the stand-in server with the bola mod, a client for each joined player, and
 * reads the commands from standard input, one a line. The first argument is the data folder.
 */
using Vintagestory.StandIn;

var game = new Game(args.Length > 0 ? args[0] : "data", typeof(Bola.BolaModSystem).Assembly, Console.Out);
while (Console.ReadLine() is { } line) game.Execute(line);
