using System.IO;

namespace NewtSortingChests.Example
{
    /// <summary>
    /// The start: plays a world file (example/world.txt) with the plug-in loaded, printing the HUD
    /// messages, the log and every chest's stacks.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                System.Console.Error.WriteLine("usage: dotnet run --project example -- WORLD_FILE");
                return 2;
            }
            // Each run starts from a fresh install, with the default settings.
            string config = Path.Combine(BepInEx.Paths.BepInExRootPath, "config");
            if (Directory.Exists(config)) { Directory.Delete(config, true); }
            World.Load(File.ReadAllText(args[0])).Play();
            return 0;
        }
    }
}
