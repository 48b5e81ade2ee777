using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Nancy;
using Nancy.IO;
using Nancy.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Serilog;
using callaTix.Models;
using callaTix.Infrastructure;


namespace callaTix
{
    /// <summary>
    /// This module handles serving of files from the local cache as well as requesting files be uploaded.
    /// </summary>
    public sealed partial class DocumentModule : NancyModule
    {
        /// <summary>
        /// The ForgetPaths function removes one or more paths from the Local Document List.
        /// The request body holds a JSON object with an array of the paths to forget.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private dynamic ForgetPaths(dynamic args)
        {
            Log.Debug("ForgetPaths call was received");

            //Use web post method to send an array of path {"files":[path1,path2,path3]}

            var files = JsonConvert.DeserializeObject<dynamic>(Request.Body.AsString());
            dynamic paths = JArray.FromObject(files.files);

            if (paths != null)
            {
                foreach (var f in paths)
                {
                    string filePath = (string)f;
                    try
                    {
                        LocalDocument removedDoc;
                        // Each path is keyed by the path alone, through the one-argument
                        // CreateDocumentKey. A path that is not in the list is a no-op.
                        LocalDocList.Documents.TryRemove(LocalDocumentList.CreateDocumentKey(filePath), out removedDoc);
                        // The list is saved after every removal, so a failure on a later path does
                        // not undo the earlier removals.
                        LocalDocumentList.Save();
                        Log.Debug("{filepath} was removed from the Local Document List", filePath);
                    }
                    catch (Exception e)
                    {
                        // A failing path is logged and the loop goes on, so the result is always
                        // true.
                        Log.Error(e, "Failure to remove " + filePath + " from list.");
                    }
                }
            }
            return new ApiResult<bool>(true);
        }

        /// <summary>
        /// This function receives an uploadVersion request, this function drills down to uploading when necessary.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private async Task<dynamic> Upload(dynamic args)
        {
            //incoming document includes
            string docID = ((string)Request.Form.doc).Trim();
            
            // The lock is keyed on the trimmed doc id, so upload calls for the same document share
            // one lock entry.
            return await ObjectLocker.getInstance().ExecuteLocked<Task<dynamic>>(docID, () => { return UploadDocument(docID, args); });
        }
    }
}
