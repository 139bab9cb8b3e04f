// Stand-in for the updater program that RunasCmd (ConsoleApp1) starts; the real updater is not
// part of this project. It only records that it was started: a line on standard output and the same
// line in CalronexUpdater.started.txt beside itself.
using System;
using System.IO;
using System.Reflection;

static class CalronexUpdater
{
    static int Main(string[] args)
    {
        string line = "CalronexUpdater started " + DateTime.Now.ToString("o");
        Console.WriteLine(line);
        string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        File.AppendAllText(Path.Combine(folder, "CalronexUpdater.started.txt"), line + Environment.NewLine);
        return 0;
    }
}
