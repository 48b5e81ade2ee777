using System.Collections.Generic;

namespace callaTix.Models
{
    /// <summary>
    /// The answer of GET /: the settings the web pages read.
    /// </summary>
    public class Status
    {
        public bool ndOffice { get; set; }
        public IEnumerable<string> ndOfficeExtensions { get; set; }
        public bool echo { get; set; }
        public int echoRetention { get; set; }
        public string echoLocation { get; set; }
        public bool useMapi { get; set; }
    }

    /// <summary>
    /// The answer of GET /mileVioInfo.
    /// </summary>
    public class MileVioInfo
    {
        public string mileVioVersion { get; set; }
    }
}
