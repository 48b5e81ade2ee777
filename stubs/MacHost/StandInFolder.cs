// Stand-in for the macOS host: the folder where the stand-ins leave what the real programs would have shown or done.
using System;
using System.IO;

namespace MacHost
{
    public static class StandInFolder
    {
        /// <summary>
        /// {application data}/mileVio/MacHost; each stand-in writes into a sub folder of its own.
        /// </summary>
        public static string Root { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "mileVio", "MacHost");

        internal static string Get(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
    }
}
