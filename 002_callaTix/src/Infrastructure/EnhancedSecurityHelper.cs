using System.Collections.Concurrent;
using VallaRel;
using VallaRel.Models;

namespace callaTix.Infrastructure
{
    /// <summary>
    /// Keeps the eId that each web user checked in with (GET /running) and checks later requests against it.
    /// </summary>
    public static class EnhancedSecurityHelper
    {
        private static readonly ConcurrentDictionary<string, string> UserNameEIds = new ConcurrentDictionary<string, string>();

        public static void SetOrUpdateUserNameEIdDictionary(string userName, string eId) => UserNameEIds[userName ?? string.Empty] = eId ?? string.Empty;

        public static bool IsValidEIdByUserName(string userName, string eId)
        {
            return UserNameEIds.TryGetValue(userName ?? string.Empty, out string knownEId)
                ? knownEId == (eId ?? string.Empty)
                : string.IsNullOrEmpty(eId);
        }

        public static NdSessionValueInfo GetSessionValueByEid(API api, string eId) => api.cabinet.GetMileVioSessionValue(eId).Result;
    }
}
