namespace VallaRel
{
    /// <summary>
    /// URI scheme used to reach the ZentaNor REST API host.
    /// Both spellings are provided because callers use both; they are equal values.
    /// </summary>
    public enum Schema
    {
        Http = 0,
        Https = 1,
        /// <summary>
        /// Aliases share values, so ToString or Enum.GetName may return either spelling.
        /// </summary>
        HTTP = Http,
        HTTPS = Https
    }
}
