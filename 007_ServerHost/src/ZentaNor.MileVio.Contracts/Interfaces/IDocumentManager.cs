using callaTix.Models;

namespace ZentaNor.MileVio.Contracts.Interfaces
{
    /// <summary>
    /// The local document lists (callaTix.Models.LocalDocumentList) of the server host.
    /// </summary>
    public interface IDocumentManager
    {
        /// <summary>
        /// The list of the current host and the signed-in user.
        /// </summary>
        LocalDocumentList GetCurrentDocumentList();
        void UpdateLocalDocumentList(string host, string user, LocalDocumentList localDocumentList);
        void Save();
        string CreateDocumentKey(string envId, int docNum, int version);
    }
}
