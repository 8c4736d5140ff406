// The example host: does BepInEx's and the game's part and no more. It boots the stand-in game,
// loads the mod's plugins as BepInEx's chainloader would, hosts a single-player world, and sends
// each line of standard input to the game's console; the end of input quits (and saves).
using System.Globalization;
using System.IO;
using System.Reflection;

internal static class Program
{
    private static int Main(string[] args)
    {
        string world = "Example";
        int? seed = null;
        string dir = Path.Combine(Directory.GetCurrentDirectory(), "game");
        for (int i = 0; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--world" when value != null:
                    world = value;
                    i++;
                    break;
                case "--seed" when value != null && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int s):
                    seed = s;
                    i++;
                    break;
                case "--dir" when value != null:
                    dir = value;
                    i++;
                    break;
                default:
                    System.Console.Error.WriteLine("Usage: ExampleHost [--world NAME] [--seed N] [--dir GAMEDIR]");
                    return 2;
            }
        }

        StandInGame.Boot(dir);
        // The mod's types are internal: BepInEx finds its plugins by loading the assembly.
        BepInEx.Bootstrap.Chainloader.LoadPlugins(Assembly.Load("Lyngbakr"));
        // A new world without --seed gets one from its name; a saved world keeps its own.
        StandInGame.StartWorld(world, seed ?? StableSeed(world));
        Print();

        string line;
        while (StandInGame.Running && (line = System.Console.ReadLine()) != null)
        {
            if (System.Console.IsInputRedirected)
            {
                System.Console.WriteLine("> " + line);
            }
            foreach (string output in StandInGame.Run(line))
            {
                System.Console.WriteLine(output);
            }
        }
        if (StandInGame.Running)
        {
            StandInGame.Quit();
            Print();
        }
        return 0;
    }

    private static void Print()
    {
        foreach (string output in StandInGame.TakeOutput())
        {
            System.Console.WriteLine(output);
        }
    }

    private static int StableSeed(string name)
    {
        int h = 17;
        foreach (char c in name)
        {
            h = unchecked(h * 31 + c);
        }
        return h & 0x7fffffff;
    }
}
