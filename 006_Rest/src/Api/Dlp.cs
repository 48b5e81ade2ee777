/*
 * Asks the repository's rule-check endpoint whether a DLP rule allows a given document, after
 * turning the document identifier into a version-specific object reference. CheckDlpRule maps the
 * rule enum to a GUID, builds the request through GetObjectReferenceForDlpRequest and posts it
 * with the client from the base class.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ZentaNor.MileVio.Common;
using ZentaNor.MileVio.Contracts.Interfaces.Api;
using ZentaNor.MileVio.Rest.Contracts;
using ZentaNor.Rest.Contracts.Enums.V2;
using ZentaNor.Rest.Contracts.Helpers;
using ZentaNor.Rest.Contracts.Models.V2;
using Pathoschild.Http.Client;

namespace ZentaNor.MileVio.Rest.Api;

public class Dlp : RestApiBase, IDlp
{
    /// <summary>
    /// Group 1 captures an identifier ending in ".nev"; the two optional groups match trailing
    /// "|digits" suffixes, which the replacement drops.
    /// </summary>
    private Regex envelopeIdRegex = new Regex(@"(^:?\w+:\w:\w:\w:\w:[\w_\- '\+!@#$%\^&()=~`\[\]\{\};,.]+\.nev)(\|\d+)?(\|\d*)?$", RegexOptions.Compiled);

    public Dlp([NotNull] IAuthorizedFluentClientFactory restClientFactory, [NotNull] IHostSettingsProvider hostSettingsProvider) : base(
        restClientFactory, hostSettingsProvider)
    {
    }

    public async Task<bool> CheckDlpRule(string documentId, int? versionNumber, int docNum, string repositoryId, DlpRules ruleId)
    {
        // A rule with no GUID mapping is reported as permitted and no request is sent.
        if (!DlpRulesHelper.TryGetGuid(ruleId, out Guid dlpRuleGuid))
        {
            return true;
        }

        var url = "/v2/dp/" + repositoryId + "/rulecheck";
        var request = new DlpRuleCheckRequest()
        {
            DlpRuleId = dlpRuleGuid,
            ObjectType = ObjectType.Document,
            ObjectReference = GetObjectReferenceForDlpRequest(documentId, docNum, versionNumber),
            SchemaVersion = 1
        };
        var dlpRuleResult = await GetClient().PostAsync(url).WithBody(request).As<DlpRuleCheckResult>().ConfigureAwait(false);

        // The document is allowed only when both the rule check and the MIP check pass.
        return dlpRuleResult.RulePermitted && dlpRuleResult.MIPRulePermitted;
    }

    private string GetObjectReferenceForDlpRequest(string documentId, int documentNum, int? versionNumber)
    {
        // A null or zero version keeps the plain identifier.
        if (versionNumber == null || versionNumber == 0)
        {
            return documentId;
        }

        // For example "a:b:c:d:e:x.nev|3" with documentNum 5 and version 2 becomes
        // "a:b:c:d:e:x.nev|5|2"; an identifier that does not match the pattern is returned
        // unchanged.
        return envelopeIdRegex.Replace(documentId, match => match.Groups[1].Success ? $"{match.Groups[1].Value}|{documentNum}|{versionNumber}" : documentId);
    }
}
