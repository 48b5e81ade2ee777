using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Nancy;
using Serilog.Events;
using Serilog;
using Serilog.Debugging;
using System.Net.Http;
using callaTix.Models;
using VallaRel;
using System.Collections.Specialized;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using VallaRel.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Version = VallaRel.Models.Version;

namespace callaTix
{
    public sealed partial class DocumentModule : NancyModule
    {
        // Upload a document to ZentaNor
        private async Task<object> UploadDocument(string docID, dynamic args)
        {
            Log.Debug("Document Upload call was received");

            // Parse the required doc argument
            string doc = ((string)Request.Form.doc).Trim();

            // Parse the optional docnum argument
            int num;
            // A missing or non-numeric num falls back to 1.
            if (!int.TryParse(Request.Form.num,out num))
            {
                // If the docnum was not provided, default to 1
                num = 1;
            }

            // Parse the optional ver argument
            bool newver;
            int ver;
            // A ver of -1 marks "not given". It is still used as-is for the lookup and the list
            // keys below.
            if (!int.TryParse(Request.Form.ver, out ver))
            {
                // If the version was not provided or could not be parsed into an integer, set it to -1 as an indicator
                ver = -1;
            }

            // Parse the optional newver argument
            if (!bool.TryParse(Request.Form.newver, out newver))
            {
                // If the newver parameter was not provided, assume false
                newver = false;
            }

            // Parse the optional location parameter as the path to the source file
            string location = Request.Form.location;

            // Parse the optional description parameter as the Compare Description/Change Note
            string description = Request.Form.description;

            // Parse the optional verName parameter as the Version Name
            string verName = Request.Form.verName;

            // Parse the optional official parameter as the Official Flag
            string official = Request.Form.official;

            // Parse the optional allocatesubversion parameter as the Force Unique Minor Versions Flag
            bool allocatesubversion;
            if (!bool.TryParse(Request.Form.allocatesubversion, out allocatesubversion))
            {
                // If the allocatesubversion parameter was not provided, assume false
                allocatesubversion = false;
            }

            // Try to find the document in the existing tracked documents
            LocalDocument localDoc = LocalDocList.GetDocument(doc, num, ver);

            // If the document is already tracked and has no changes, there is nothing to upload
            if (!newver && localDoc != null && !DocumentFunctions.NeedsUpload(localDoc))
            {
                Log.Debug("No changes to upload for file: {file}", localDoc.Location);
                return new { success = true, version = ver, newver = newver };
            }

            // Check if this file type is restricted (the tracked copy, or else the file to associate)
            string uploadLocation = localDoc?.Location ?? location;
            if (uploadLocation != null && HelperFunctions.EndsInProhibitedExtension(uploadLocation))
            {
                Log.Error("Attempted to upload bad file type.  File {location}", uploadLocation);
                return new { success = false };
            }

            // If a path was provided and the document is not being tracked, create a new document association before uploading
            if (location != null && localDoc == null)
            {
                // A new association is made only for an untracked document with a location.
                // Untracked without a location fails below.
                localDoc = await NewDocumentAssociation(localDoc, location, doc, num, ver);
            }
            else if (localDoc == null)
            {
                return new { success = false };
            }

            // Set the DocNum and EnvId attributes
            localDoc.DocNum = num;
            // The stored EnvId uses colons, so "c/12" is saved as "c:12".
            localDoc.EnvId = doc.Replace('/', ':');

            // Set the Version attribute, if required
            if (!newver)
            {
                // With newver the server assigns the version number, so the tracked Version is
                // left unchanged here.
                localDoc.Version = ver;
            }

            bool unexpectedNew = false;

            // Create a filestream from the located document on the file system
            Dictionary<string, object> resp;
            using (FileStream stream = new FileStream(localDoc.Location, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    // Determine if the document is editable with Content Server
                    bool ContentServerSupported = localDoc.Info.Status?.ContentServerSupported ?? false;

                    // Declare the UploadId, using the envelopeId if it exists, otherwise use the cabinet/doc|num pair
                    string uploadId = localDoc.EnvId;
                    // An EnvId without "|" gets the number appended, so "c:12" with num 1 becomes
                    // "c:12|1".
                    if (!uploadId.Contains("|"))
                    {
                        uploadId = uploadId + "|" + localDoc.DocNum;
                    }

                    // For tracked documents writing to an existing version, the server's modified
                    // time is compared with the local one. A mismatch, including one side missing,
                    // means the version changed elsewhere, so the upload becomes a new version
                    // instead of overwriting it.
                    if (!newver && string.IsNullOrWhiteSpace(location))
                    {
                        var findDoc = await Api.document.GetDocumentInfo($"{doc}|{num}", OptionNames.ToNames(OptionalAttributes.StatusAttributes | OptionalAttributes.Versions),
                                                                            null);
                        ContentServerSupported = findDoc.Status.ContentServerSupported;

                        var remVer = findDoc.Versions.Versions.SingleOrDefault(verNum => verNum.Number == ver);
                        var locVer = localDoc.Info.Versions.Versions.SingleOrDefault(verNum => verNum.Number == ver);

                        if (remVer?.Modified != locVer?.Modified)
                        {
                            newver = true;
                            unexpectedNew = true;
                        }
                    }

                    NameValueCollection nv = new NameValueCollection();
                    if (!string.IsNullOrWhiteSpace(description))
                    {
                        nv.Add("version_description", description);
                    }
                    if (!string.IsNullOrWhiteSpace(official))
                    {
                        // Only the exact lowercase "true" and "false" map to Y and N. Any other
                        // value sends no official flag.
                        if (official.Equals("true"))
                        {
                            nv.Add("official", "Y");
                        }
                        else if (official.Equals("false"))
                        {
                            nv.Add("official", "N");
                        }
                    }
                    // Only uploads of already tracked files, made without a location, ask to be
                    // added to the recent list.
                    if (string.IsNullOrWhiteSpace(location))
                    {
                        nv.Add("addToRecent", "true");
                    }
                    if (!string.IsNullOrWhiteSpace(verName))
                    {
                        nv.Add("verName", verName);
                    }
                    nv.Add("allocatesubversion", allocatesubversion.ToString());

                    // Call the API to upload the document
                    resp = await Api.document.PutDocument(stream, uploadId, ver, newver, nv, ContentServerSupported);

                    object mod = "";
                    // TryGetValue sets mod to null when "modified" is absent, and
                    // Convert.ToDateTime(null) gives DateTime.MinValue. If no local version has
                    // number ver, nothing is set.
                    resp.TryGetValue("modified", out mod);
                    localDoc.Info.Versions.Versions.SingleOrDefault(verNum => verNum.Number == ver)?.Modified = Convert.ToDateTime(mod);

                    var attrNames = new List<string>();
                    attrNames = attrNames.Concat(OptionNames.ToNames(
                                                    OptionalAttributes.StandardAttributes |
                                                    OptionalAttributes.StatusAttributes |
                                                    OptionalAttributes.Versions |
                                                    OptionalAttributes.Locations)).ToList();
                    if (localDoc.IsAttachment)
                    {
                        attrNames = attrNames.Concat(OptionNames.ToNames(
                                                        OptionalAttributes.AllowAttachmentCount |
                                                        OptionalAttributes.DocAttachments)).ToList();
                    }
                    // Echo attributes are requested only for tracked files, matching the
                    // addToRecent rule.
                    if (HelperFunctions.echo && string.IsNullOrWhiteSpace(location))
                    {
                        attrNames = attrNames.Concat(OptionNames.ToNames(
                                        OptionalAttributes.EchoAllowed)).ToList();
                    }

                    // The info is fetched again after the upload so that the stored Info reflects
                    // the server state.
                    var info = await Api.document.GetDocumentInfo($"{doc}|{num}", attrNames);

                    // Only for newly associated files: their created and modified data is set from
                    // the file's write time and the server's creator.
                    if (!string.IsNullOrWhiteSpace(location))
                    {
                        try
                        {
                            // The file's own write time: a blank file made here was moved out of location into the list's folder.
                            DateTime wtTime = File.GetLastWriteTime(localDoc.Location);

                            NdDocumentInformation modAttrs = new NdDocumentInformation();
                            modAttrs.DocInfo = new NdDocumentStat();
                            modAttrs.DocInfo.ModifiedDate = wtTime.ToUniversalTime();
                            modAttrs.DocInfo.ModifiedBy = info.Attributes.CreatedBy;
                            modAttrs.DocInfo.CreatedBy = info.Attributes.CreatedBy;
                            modAttrs.DocInfo.CreatedDate = info.Attributes.Created;
                            modAttrs.DocInfo.ModifiedByGuid = info.Attributes.CreatedByGuid;
                            modAttrs.DocInfo.CreatedByGuid = info.Attributes.CreatedByGuid;
                            await Api.document.PutCreModInfo(uploadId, modAttrs);
                        }
                        catch (Exception ex)
                        {
                            // A failure here is logged but does not fail the upload.
                            Log.Error(ex, "PutCreModInfo call failed.");
                        }
                    }

                    // Info is replaced only after PutDocument has succeeded.
                    localDoc.Info = info;
                    LocalDocumentList.Save();
                    Log.Debug("Upload complete, List saved");
                }
                catch (Exception ex)
                {
                    // Remove the failed association from the tracking list, if it was newly added
                    if (!string.IsNullOrWhiteSpace(location))
                    {
                        LocalDocList.Documents.TryRemove(LocalDocumentList.CreateDocumentKey(doc, num, ver), out _);
                    }
                    // Saved even when nothing was removed, so the list on disk matches memory
                    // before rethrowing.
                    LocalDocumentList.Save();
                    Log.Error(ex, "PutDocument call failed for " + localDoc.Location + ".");
                    throw;
                }
            }

            object x = "";
            //Update the TrackedDocument object with the newVersion if specified 
            if (resp.TryGetValue("newVer", out x))
            {
                if (int.TryParse(x.ToString(), out int newId))
                {

                    // The current path is taken before Version changes, because the destination is
                    // computed from the updated entry.
                    string original = Path.GetFullPath(LocalDocList.GetFileLocation(localDoc));

                    localDoc.Version = newId;
                    LocalDocList.Documents.TryRemove(LocalDocumentList.CreateDocumentKey(doc, num, ver), out _);
                    LocalDocList.Documents.TryAdd(LocalDocumentList.CreateDocumentKey(doc, num, newId), localDoc);
                    localDoc.Location = null;
                    File.Move(original, LocalDocList.GetFileLocation(localDoc));
                    localDoc.Location = LocalDocList.GetFileLocation(localDoc);

                    // Download the document again after an unexpected new version: the copy is now the new version's
                    // (the version it was taken from holds the other change), so it is the new version that is fetched,
                    // and its times are set as a download sets them (written when created: no changes to upload).
                    if (unexpectedNew)
                    {
                        await Api.document.Download(localDoc.Location, doc, num, newId, null, true);
                        File.SetLastWriteTimeUtc(localDoc.Location, Delegates.GetCreatedTime(localDoc.Location));
                    }

                    LocalDocumentList.Save();
                    Log.Debug("Document Upload call succeeded for {document} to version {version}", localDoc.Info.Attributes.Name, newId);
                    return new { success = true, version = newId, newver = newver };
                }
            }
            //If the document exists
            else if (resp.TryGetValue("versions", out x))
            {
                Log.Debug("Document Upload call succeeded for {document} to version {version}", localDoc.Info.Attributes.Name, ver);
                return new { success = true, version = ver, newver = newver };
            }

            // Reached when newVer is not an integer or neither key is present. The info saved
            // above is kept.
            Log.Error("Document Upload call returned false");
            return new { success = false };
        }
    }
}
