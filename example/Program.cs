using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        /// <summary>Reads commands, one a line, until the input ends. The config, ban and jail files go to ./BepInEx/config.</summary>
        public static void Main()
        {
            var host = new ExampleHost(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"));
            Console.WriteLine("Type a command, or 'help'.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                try { host.Execute(line); }
                catch (Exception e) { Console.WriteLine("Can't do that: " + e.Message); }
            }
        }
    }
}
