using System.ComponentModel.DataAnnotations;
using System.Text.Json;

namespace ZentaNor.MileVio.Common;

/// <summary>
/// Repository that keeps each data entity as a JSON file in one folder.
/// The primary key of an entity is its property marked with <see cref="KeyAttribute"/>.
/// </summary>
public class MileVioStorage : IMileVioStorage
{
    private readonly string folder;
    /// <summary>
    /// One lock per instance, so two storages on the same folder do not exclude each other.
    /// </summary>
    private readonly object syncObject = new();

    /// <summary>
    /// Creates the storage
    /// </summary>
    /// <param name="folder">Folder for the data files; created on the first write</param>
    public MileVioStorage(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        this.folder = folder;
    }

    /// <inheritdoc />
    public T GetDataByPrimaryKey<T>(string primaryKey) where T : new()
    {
        var filePath = GetFilePath<T>(primaryKey);
        lock (syncObject)
        {
            // A missing file returns default(T), which is null for reference types even though T
            // has a new() constraint.
            return File.Exists(filePath) ? JsonSerializer.Deserialize<T>(File.ReadAllText(filePath)) : default;
        }
    }

    /// <inheritdoc />
    public void SaveData<T>(T data) where T : new()
    {
        ArgumentNullException.ThrowIfNull(data);

        // The key is read before locking; a missing or empty key throws before anything is
        // written.
        var filePath = GetFilePath<T>(GetPrimaryKey(data));
        lock (syncObject)
        {
            Directory.CreateDirectory(folder);
            // The data is written to a temporary file and then moved into place, so readers never
            // see a partly written file.
            var tempFilePath = filePath + ".tmp";
            File.WriteAllText(tempFilePath, JsonSerializer.Serialize(data));
            if (!OperatingSystem.IsWindows())
            {
                // Owner-only permissions are set before the move, so the final file never appears
                // with a wider mode.
                File.SetUnixFileMode(tempFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }

            File.Move(tempFilePath, filePath, true);
        }
    }

    private static string GetPrimaryKey<T>(T data)
    {
        // Takes the first property of the declared type T marked [Key], counting inherited
        // attributes; a type without one throws.
        var keyProperty = typeof(T).GetProperties().FirstOrDefault(property => property.IsDefined(typeof(KeyAttribute), true))
                          ?? throw new InvalidOperationException($"{typeof(T).Name} has no property marked with [Key].");

        // A null key value converts to an empty string, which GetFilePath rejects.
        return Convert.ToString(keyProperty.GetValue(data));
    }

    private string GetFilePath<T>(string primaryKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(primaryKey);

        // Escaping keeps path separators out of the name. For example, UserInfo with key "a/b"
        // gives "UserInfo.a%2Fb.json".
        return Path.Combine(folder, $"{typeof(T).Name}.{Uri.EscapeDataString(primaryKey)}.json");
    }
}
