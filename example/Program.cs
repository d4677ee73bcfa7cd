/*
 * Boots the host, then echoes each console line with "> " and runs it until input ends and
 * ReadLine returns null.
 */
using System;

namespace Example
{
    using Console = System.Console;

    public static class Program
    {
        public static void Main()
        {
            Console.WriteLine("Game stand-in started; type help for the commands.");
            Host.Boot();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                Host.Run(line);
            }
        }
    }
}
