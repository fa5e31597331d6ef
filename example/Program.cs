using System;
using System.IO;

namespace EvilTim.Example
{
    /// <summary>
    /// The start: BepInEx and the game are not here, so this does their part, loading the plugin
    /// and playing a round from a scenario file.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Tim's choices (pauses, voice gaps, jukes) are random; a fixed seed makes a scenario
        /// play out the same every run, so a changed setting is the only thing that changes it.
        /// </summary>
        private const int Seed = 5;

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- SCENARIO_FILE");
                return 2;
            }
            UnityEngine.Random.InitState(Seed);
            Round.LoadPlugin();
            try
            {
                Scenario.Run(File.ReadAllLines(args[0]), Console.WriteLine);
            }
            catch (FormatException e)
            {
                Console.Error.WriteLine($"{args[0]}: {e.Message}");
                return 1;
            }
            return 0;
        }
    }
}
