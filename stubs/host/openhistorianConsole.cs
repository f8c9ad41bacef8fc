// Stand-in for the host application's console program: it reads commands on standard input, answers
// "Initialize N" as the host does once the adapter with runtime ID N is initialized, and ends on
// "Exit" or at the end of input. There is no host service behind it.
using System;

internal static class Program
{
    private static void Main()
    {
        string command;

        Console.WriteLine("Connected to the host service stand-in.");

        while ((command = Console.ReadLine()) != null)
        {
            string[] words = command.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (words.Length == 0)
                continue;

            if (string.Equals(words[0], "Exit", StringComparison.OrdinalIgnoreCase))
                break;

            if (string.Equals(words[0], "Initialize", StringComparison.OrdinalIgnoreCase) && words.Length == 2)
                Console.WriteLine($"[{words[1]}] Initialize command processed - adapter initialized.");
            else
                Console.WriteLine($"Command \"{command.Trim()}\" is not supported by this stand-in.");
        }
    }
}
