using System;

namespace Stratum.Host
{
    /// <summary>
    /// Runs the game on the engine stand-in: reads commands from standard input, one a line, and
    /// prints the screen after each. Ends at the end of input or when the game quits.
    /// STRATUM_DATA names the folder for the high scores.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var runner = new CommandRunner(Environment.GetEnvironmentVariable("STRATUM_DATA"));
            Console.Write(runner.Show());
            string line;
            while (!runner.Ended && (line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("> " + line.Trim());
                Console.Write(runner.Run(line));
            }
            if (runner.Ended) Console.WriteLine("(the game quit)");
        }
    }
}
