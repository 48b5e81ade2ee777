// Stand-in for macOS extended file attributes (xattr): the attributes of {folder}/{name} go to the sidecar JSON file {folder}/.{name}.xattr.json.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MacHost
{
    public static class ExtendedAttributes
    {
        public static void Write(string filePath, IDictionary<string, string> attributes)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The file to set attributes on was not found.", filePath);
            }

            // Kept by file name, so renaming or deleting the file leaves them behind; real xattrs
            // stay with the file.
            string sidecar = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filePath)), "." + Path.GetFileName(filePath) + ".xattr.json");
            var stored = File.Exists(sidecar) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(sidecar)) : new Dictionary<string, string>();
            foreach (var attribute in attributes)
            {
                stored[attribute.Key] = attribute.Value;
            }

            File.WriteAllText(sidecar, JsonSerializer.Serialize(stored));
        }
    }
}
