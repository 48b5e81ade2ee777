/*
 * Connects IDocumentManager to the static LocalDocumentList store. The current list is chosen by
 * the active host's API host name and the signed-in user's id, taken from the host settings
 * provider and the authorization storage. Saving and key creation pass straight to
 * LocalDocumentList.
 */
using System;
using callaTix.Models;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Contracts.Interfaces;

namespace ZentaNor.MileVio.ServerHost.ServerImplementations
{
    /// <inheritdoc cref="IDocumentManager" />
    public class DocumentManager : IDocumentManager
    {
        private readonly IHostSettingsProvider hostSettingsProvider;

        private readonly IAuthorizationDataStorage authorizationDataStorage;

        public DocumentManager(IHostSettingsProvider hostSettingsProvider, IAuthorizationDataStorage authorizationDataStorage)
        {
            this.hostSettingsProvider = hostSettingsProvider;
            this.authorizationDataStorage = authorizationDataStorage;
        }

        /// <summary>
        /// The list of the current host's API host name and the signed-in user's id, as the server keys it.
        /// </summary>
        public LocalDocumentList GetCurrentDocumentList()
        {
            // Only the host part of the API URL is kept; scheme, port and path are dropped.
            // GetCurrentSettings throws if the active host is not listed.
            string host = new Uri(hostSettingsProvider.GetCurrentSettings().GetApiUrl()).Host;
            // With no stored user info, string.Empty is used as the user key rather than null.
            return LocalDocumentList.GetLocalDocumentList(host, authorizationDataStorage.GetUserInfo()?.Id ?? string.Empty);
        }

        public void UpdateLocalDocumentList(string host, string user, LocalDocumentList localDocumentList)
        {
            LocalDocumentList.SetLocalDocumentList(localDocumentList);
        }

        public void Save()
        {
            LocalDocumentList.Save();
        }

        public string CreateDocumentKey(string envId, int docNum, int version)
        {
            return LocalDocumentList.CreateDocumentKey(envId, docNum, version);
        }
    }
}
