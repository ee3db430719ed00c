// Stand-in for the launcher program that the loader installs and starts: it only records where it ran.
using System;
using System.IO;

static class Program
{
    static void Main()
    {
        string dir = Environment.CurrentDirectory;
        File.WriteAllText(Path.Combine(dir, "launched.txt"), dir + Environment.NewLine);
    }
}
