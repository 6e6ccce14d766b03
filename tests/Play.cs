/*
 * Test helper: starts the stand-in game with the mod as the example does, on a fresh data folder,
 * and runs the example's commands against it.
 */
using Vintagestory.API.Common.Entities;
using Vintagestory.StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Bola.Tests;

internal class Play {
    public readonly string Data = Directory.CreateTempSubdirectory("bola").FullName;
    public readonly StringWriter Log = new();
    public Game Game;

    /// <summary>Writes the given files (relative path, text) into the data folder, then starts the game.</summary>
    public Play(params (string Path, string Text)[] files) {
        foreach (var (path, text) in files) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Data, path))!);
            File.WriteAllText(Path.Combine(Data, path), text);
        }
        Game = new Game(Data, typeof(BolaModSystem).Assembly, Log);
    }

    public Play Run(params string[] lines) {
        foreach (string line in lines) Game.Execute(line);
        return this;
    }

    public Entity Entity(long id) => Game.Server.World.GetEntityById(id);

    public HoldState Hold(long id) => new(Entity(id).WatchedAttributes.GetTreeAttribute("bola"));

    /// <summary>Throws the held bola at entity TARGET by NAME with a 0.5 s aim, then lets it fly.</summary>
    public Play Throw(string name, long target) => Run($"look {name} {target}", $"mouse {name} right down", "tick 0.5", $"mouse {name} right up", "tick 0.5");

    public string Output => Log.ToString();
}

internal record HoldState(Vintagestory.API.Datastructures.ITreeAttribute Tree) {
    public int Immobilized => Tree.GetInt("immobilized");
    public float Duration => Tree.GetFloat("bolaedduration");
    public float Accumulated => Tree.GetFloat("accumulatedtime");
}
