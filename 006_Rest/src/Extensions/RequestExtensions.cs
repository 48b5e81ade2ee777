/*
 * Fluent helpers for the HTTP client's request builder that add query arguments only when they
 * carry a value, and attach per-request transport settings. The settings go into one
 * RequestProperties object kept in the request message's options, created on first use by
 * GetOrCreateRequestProperties. Several With...Parameter calls on the same request therefore
 * update that one instance, which later handling can read. Each helper returns the request, so
 * calls can be chained.
 */
using ZentaNor.MileVio.Rest.Infrastructure;
using Pathoschild.Http.Client;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;

namespace ZentaNor.MileVio.Rest.Extensions;

internal static class RequestExtensions
{
    public static IRequest WithArgumentIfNotNull(this IRequest request, string name, object value)
    {
        if (value != null)
        {
            return request.WithArgument(name, value);
        }

        return request;
    }

    public static IRequest WithArgumentsIfAny<T, K>(this IRequest request, IEnumerable<KeyValuePair<T, K>> arguments)
    {
        if (arguments != null && arguments.Any())
        {
            request.WithArguments(arguments);
        }

        return request;
    }

    public static IRequest WithArgumentsIfAny(this IRequest request, NameValueCollection arguments)
    {
        // HasKeys is false for an empty collection and for one whose only keys are null, so such
        // collections add nothing.
        if (arguments != null && arguments.HasKeys())
        {
            request.WithArguments(arguments);
        }

        return request;
    }

    public static IRequest WithArgumentIfNotNullOrWhiteSpace(this IRequest request, string name, string value)
    {
        // Null, empty and whitespace-only strings are skipped.
        if (!string.IsNullOrWhiteSpace(value))
        {
            request.WithArgument(name, value);
        }

        return request;
    }

    public static IRequest WithBoolArgument(this IRequest request, string name, bool value, bool shouldAddArgument = true)
    {
        if (shouldAddArgument)
        {
            // Lowercasing sends true as "true" rather than "True".
            request.WithArgument(name, value.ToString().ToLower());
        }

        return request;
    }

    public static IRequest WithBoolArgument(this IRequest request, string name, bool? value, bool shouldAddArgument = true)
    {
        // A null value adds nothing even when shouldAddArgument is true.
        if (value.HasValue && shouldAddArgument)
        {
            request.WithArgument(name, value.ToString().ToLower());
        }

        return request;
    }

    public static IRequest WithTransferEncodingChunkedParameter(this IRequest request, bool transferEncodingChunked)
    {
        GetOrCreateRequestProperties(request).TransferEncodingChunked = transferEncodingChunked;

        return request;
    }

    public static IRequest WithHttpCompletionOptionParameter([NotNull] this IRequest request, HttpCompletionOption httpCompletionOption)
    {
        GetOrCreateRequestProperties(request).HttpCompletionOption = httpCompletionOption;

        return request;
    }

    public static IRequest WithContentServerParameter(this IRequest request,
        bool isContentServerEnabled,
        bool contentServerSupported,
        Func<bool> canBeUploadedUsingContentServer,
        out bool uploadedToContentServer)
    {
        // The out value stays false whenever the content server is disabled, and in that case no
        // request properties are created.
        uploadedToContentServer = false;

        if (!isContentServerEnabled)
        {
            return request;
        }

        // The delegate runs only when the server is enabled and supported, because &&
        // short-circuits; its result sets both the out value and the stored flag.
        uploadedToContentServer = contentServerSupported && canBeUploadedUsingContentServer.Invoke();

        GetOrCreateRequestProperties(request).ContentServerSupported = uploadedToContentServer;

        return request;
    }

    private static RequestProperties GetOrCreateRequestProperties(IRequest request)
    {
        // The key name must match the one used by TryAdd below, so the stored object is found
        // again on later calls.
        bool found = request.Message.Options.TryGetValue(
            new HttpRequestOptionsKey<RequestProperties>(nameof(RequestProperties)),
            out RequestProperties requestProperties);
        if (found)
        {
            return requestProperties;
        }

        requestProperties = new RequestProperties();
        request.Message.Options.TryAdd(nameof(RequestProperties), requestProperties);
        return requestProperties;
    }
}
