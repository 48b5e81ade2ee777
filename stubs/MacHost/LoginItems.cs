// Stand-in for macOS login items: instead of adding the program to the user's login items, writes a marker file into {Root}/LoginItems.
using System.IO;

namespace MacHost
{
    public static class LoginItems
    {
        public static void Add(string programPath)
        {
            File.WriteAllText(Path.Combine(StandInFolder.Get("LoginItems"), Path.GetFileNameWithoutExtension(programPath) + ".loginitem"), programPath);
        }
    }
}
