/*
 * The start: `dotnet run --project host [-- --data DIR]`. Builds the village, then reads one command
 * a line from standard input and prints what each one shows; the end of input quits the game.
 */
using System;
using System.IO;
using System.Text;

namespace MMO.Host
{
    static class Program
    {
        static int Main(string[] args)
        {
            Console.OutputEncoding = Console.InputEncoding = Encoding.UTF8;
            string data = Path.Combine(Directory.GetCurrentDirectory(), "savedata");
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
            Game.Start(data);
            string line;
            while (!Game.Quitted && (line = Console.ReadLine()) != null)
                Console.Write(Game.Run(line));
            if (!Game.Quitted) Console.Write(Game.Run("quit"));
            return 0;
        }
    }
}
