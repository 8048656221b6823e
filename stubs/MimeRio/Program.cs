// Stand-in for the MimeRio application that ZallaDor installs and starts: it shows that it started
// and in which folder, on its console and in started.txt beside it.
using System;
using System.IO;

namespace MimeRio
{
    static class Program
    {
        static void Main()
        {
            string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            string line = "MimeRio started in " + folder;
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(folder, "started.txt"), line + Environment.NewLine);
        }
    }
}
