// The example host: boots the plugin in the stand-in game with the working directory as the game folder, starts a run as the Salvager, then runs typed lines through the stand-in console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SalvagerHost
{
    public static class Program
    {
        // dotnet run --project examples/Host -- [--loadout SLOT=N,SLOT=N...] [--skin N]
        public static int Main(string[] args)
        {
            // Slot names match case-insensitively. So --loadout primary=1,PRIMARY=2 sets one
            // entry, and the later pair wins with 2. The skin stays 0 when --skin is not given.
            var loadout = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int skin = 0;
            try
            {
                // Each flag takes the next argument as its value, and ++i skips past it. A flag
                // given last, with nothing after it, fails the i + 1 < args.Length test and falls
                // to the else branch, so a bare --skin is reported as an unknown argument.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--loadout" && i + 1 < args.Length)
                    {
                        // Empty pieces from doubled or trailing commas are dropped. A pair must
                        // split into exactly two parts: a=1=2 throws ArgumentException. The pair
                        // a= splits fine, but int.Parse then throws FormatException on the empty
                        // text. Both end in exit code 2.
                        foreach (string pair in args[++i].Split(',', StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] kv = pair.Split('=');
                            if (kv.Length != 2) throw new ArgumentException("--loadout takes SLOT=N pairs: " + pair);
                            loadout[kv[0].Trim()] = int.Parse(kv[1], CultureInfo.InvariantCulture);
                        }
                    }
                    else if (args[i] == "--skin" && i + 1 < args.Length) skin = int.Parse(args[++i], CultureInfo.InvariantCulture);
                    else throw new ArgumentException("unknown argument " + args[i] + "; usage: [--loadout SLOT=N,SLOT=N...] [--skin N]");
                }

                // The working directory is taken as the game folder, and the plugin is looked for
                // beside the host's own executable. Only argument and number-format errors become
                // exit code 2; any other exception from parsing, Boot or StartRun is not caught
                // here and ends the process.
                StandIn.Game.Boot(Directory.GetCurrentDirectory(), Path.Combine(AppContext.BaseDirectory, "SalvagerMod.dll"));
                StandIn.Game.StartRun(loadout, skin);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                Console.Error.WriteLine("error: " + e.Message);
                return 2;
            }

            string line;
            // Reads until end of input, so a piped file runs as a script. After trimming, blank
            // lines and lines starting with # are skipped, and an exact quit stops early; both
            // ways reach EndRun.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                // Each command is echoed ahead of its reply so a piped transcript pairs them; a
                // null or empty reply prints nothing.
                Console.WriteLine("> " + line);
                string reply = StandIn.PlayerCommands.Run(line);
                if (!string.IsNullOrEmpty(reply)) Console.WriteLine(reply);
            }
            StandIn.Game.EndRun();
            return 0;
        }
    }
}
