// Stand-in for the macOS printer: instead of printing, writes a print-job record (JSON) into {Root}/Printer.
using System;
using System.IO;
using System.Text.Json;

namespace MacHost
{
    public static class Printer
    {
        public static void Print(string filePath, int copies)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The file to print was not found.", filePath);
            }

            var job = new { file = filePath, copies, printed = DateTime.UtcNow };
            File.WriteAllText(Path.Combine(StandInFolder.Get("Printer"), $"job-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json"), JsonSerializer.Serialize(job));
        }
    }
}
