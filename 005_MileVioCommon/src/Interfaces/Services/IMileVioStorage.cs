namespace ZentaNor.MileVio.Common;

/// <summary>
/// Repository for data
/// </summary>
public interface IMileVioStorage
{
    /// <summary>
    /// Gets data entity
    /// </summary>
    T GetDataByPrimaryKey<T>(string primaryKey) where T : new();

    /// <summary>
    /// Writes or updates the data in storage
    /// </summary>
    void SaveData<T>(T data) where T : new();
}
