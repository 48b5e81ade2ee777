/*
 * Runs one prepared HTTP call on a client wrapped in an OperationResult and turns the response or
 * failure into an OperationResult<T>. Each Execute overload first checks the URL length, then
 * builds a new HttpRequestMessage and sends it. CallService blocks on the send, passes the
 * response through EnsureSuccessStatusCode, and chains the overload's content handler after that
 * mapping. The handler either deserializes JSON, transforms it, or copies the body to a stream.
 * Connection faults, cancellations and unexpected status codes become statuses or NdException
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using ZentaNor.Login.Contracts.Enums;
using ZentaNor.Login.Contracts.Exceptions;
using ZentaNor.Login.Contracts.Interfaces;
using ZentaNor.Login.Contracts.Interfaces.Request;
using ZentaNor.Login.Contracts.Models;
using ZentaNor.Login.Contracts.Models.Rest;
using ZentaNor.Login.Properties;
using Newtonsoft.Json;

namespace ZentaNor.Login.Infrastructure.Request
{
    public class Request<T> : IRequest<T>
    {
        /// <summary>
        /// Only the relative URL is measured: a GET whose path and query exceed 1900 characters,
        /// such as a 2000-character search URL, yields ClientError with the search-length message
        /// instead of being sent.
        /// </summary>
        private const int MAX_URL_LENGTH = 1900;
        private const string ERROR_MESSAGE = "{0}\r\n{1}";

        private readonly string relativeUrl;
        private readonly HttpMethod method;
        private readonly HttpContent requestContent;
        private readonly IEnumerable<Action<HttpRequestHeaders>> requestHeadersSetupActions;
        private readonly HttpCompletionOption completionOption;

        /// <summary>
        /// Supplies the response handlers that see every response before its status code is mapped.
        /// </summary>
        private readonly IClientData clientData;

        public Request(string relativeUrl, HttpMethod method, HttpContent requestContent, IEnumerable<Action<HttpRequestHeaders>> requestHeadersSetupActions,
                       HttpCompletionOption completionOption, IClientData clientData, bool? contentServerSupported)
        {
            this.relativeUrl = relativeUrl;
            this.method = method;
            this.requestContent = requestContent;
            this.requestHeadersSetupActions = requestHeadersSetupActions;
            this.completionOption = completionOption;
            this.clientData = clientData;
        }

        /// <summary>
        /// Deserializes the response body as JSON into T. The request message is disposed only
        /// after CallService returns, and by then CallService has blocked until the body was read.
        /// </summary>
        public OperationResult<T> Execute(OperationResult<HttpClient> client, CancellationToken token = default)
        {
            // The length check runs before any message is built; the second step receives the
            // client itself as c.
            return client.ContinueWith(c => CheckUriLengthResult(c)).ContinueWith(c =>
            {
                using (var requestMessage = CreateRequestMessage())
                {
                    return CallService(c.SendAsync(requestMessage, completionOption, token), (content) => JsonConvert.DeserializeObject<T>(content.ReadAsStringAsync().Result));
                }
            });
        }

        /// <summary>
        /// Deserializes the body as TSource and passes it with the token to resultTransformation,
        /// whose return value becomes the operation's result.
        /// </summary>
        public OperationResult<T> Execute<TSource>(OperationResult<HttpClient> client, Func<TSource, CancellationToken, T> resultTransformation, CancellationToken token = default)
        {
            return client.ContinueWith(c => CheckUriLengthResult(c)).ContinueWith(c =>
            {
                using (var requestMessage = CreateRequestMessage())
                {
                    return CallService(c.SendAsync(requestMessage, completionOption, token),
                                       (content) => resultTransformation.Invoke(JsonConvert.DeserializeObject<TSource>(content.ReadAsStringAsync().Result), token));
                }
            });
        }

        /// <summary>
        /// Copies the body into the caller's stream instead of deserializing it, so the result
        /// value is always default(T) and the data must be read from outputStream. Only the
        /// response stream is disposed here; outputStream stays open for the caller.
        /// </summary>
        public OperationResult<T> Execute(OperationResult<HttpClient> client, System.IO.Stream outputStream, CancellationToken token = default)
        {
            return client.ContinueWith(c => CheckUriLengthResult(c)).ContinueWith(c =>
            {
                using (var requestMessage = CreateRequestMessage())
                {
                    return CallService(c.SendAsync(requestMessage, completionOption, token), (content) =>
                    {
                        using (var stream = content.ReadAsStreamAsync().Result)
                        {
                            stream.CopyTo(outputStream);
                            outputStream.Flush();
                            // Seekable outputs are rewound so the caller can read the download
                            // from the start; non-seekable ones stay at their end.
                            if (outputStream.CanSeek)
                                outputStream.Position = 0;
                        }

                        return default(T);
                    });
                }
            });
        }

        /// <summary>
        /// Only GET requests are limited. When the limit is exceeded, the incoming value is still
        /// carried in Result next to the ClientError status.
        /// </summary>
        private OperationResult<TResult> CheckUriLengthResult<TResult>(TResult result)
        {
            return method == HttpMethod.Get && relativeUrl.Length > MAX_URL_LENGTH
                       ? new OperationResult<TResult>
                       {
                           Status = OperationStatus.ClientError,
                           StatusMessage = Resources.SearchRequestLengthError,
                           Result = result
                       }
                       : result.ToOperationResult();
        }

        /// <summary>
        /// Header actions run in registration order on each new message, so a later action sees
        /// headers set by earlier ones. The URL stays relative, so the HttpClient needs a
        /// BaseAddress.
        /// </summary>
        private HttpRequestMessage CreateRequestMessage()
        {
            var requestMessage = new HttpRequestMessage(method, relativeUrl);

            if (requestHeadersSetupActions != null)
                foreach (var setupRequestHeaders in requestHeadersSetupActions)
                    setupRequestHeaders.Invoke(requestMessage.Headers);

            if (requestContent != null)
                requestMessage.Content = requestContent;

            return requestMessage;
        }

        /// <summary>
        /// Blocks on the send, with the continuation marked LongRunning so that its blocking
        /// .Result reads hint at a dedicated thread. Any failure in sending, in status mapping or
        /// in the content handler surfaces here as an AggregateException.
        /// </summary>
        private OperationResult<TResult> CallService<TResult>(System.Threading.Tasks.Task<HttpResponseMessage> responseTask, Func<HttpContent, TResult> contentHandler)
        {
            try
            {
                return responseTask.ContinueWith(message => EnsureSuccessStatusCode(message.Result).ContinueWith(() => contentHandler.Invoke(message.Result.Content)),
                                                 System.Threading.Tasks.TaskContinuationOptions.LongRunning).Result;
            }
            catch (AggregateException be)
            {
                var messages = new List<string>();
                // Besides reporting a socket or HttpRequestException, this fills messages with
                // every message visited; Any stops at the first connection fault, so later
                // siblings are not collected.
                var hasConnectionIssue = EnsureConnectionIssue(be, messages);
                var message = string.Join(Environment.NewLine, messages);

                if (hasConnectionIssue)
                    return new OperationResult<TResult> { Status = OperationStatus.ServerNotResponding, StatusMessage = message, Result = default(TResult) };

                // If the send was canceled, the single inner exception is the AggregateException
                // thrown by message.Result, and its InnerException is the TaskCanceledException.
                // Any other single fault, such as the NdException from EnsureSuccessStatusCode's
                // default branch, is rethrown as NdException with the URI and status code when the
                // send task did not fault.
                if (be.InnerExceptions.Count == 1)
                    if (be.InnerExceptions[0].InnerException is System.Threading.Tasks.TaskCanceledException)
                        return new OperationResult<TResult> { Status = OperationStatus.Canceled, Result = default(TResult) };
                    else
                        throw new NdException(message, be.InnerExceptions[0], responseTask.IsFaulted ? null : responseTask.Result.RequestMessage.RequestUri.OriginalString, responseTask.IsFaulted ? default : responseTask.Result.StatusCode);

                // More than one inner fault is reported as a plain Exception carrying all joined
                // messages.
                throw new Exception(message, be);
            }
        }

        /// <summary>
        /// Recurses through nested AggregateExceptions and InnerException chains, recording each
        /// non-aggregate message. For example, an HttpRequestException wrapping a SocketException
        /// records only its own message and returns true at once.
        /// </summary>
        private bool EnsureConnectionIssue(Exception e, List<string> messages)
        {
            if (e is AggregateException ae)
                return ae.InnerExceptions.Any(exception => EnsureConnectionIssue(exception, messages));

            messages.Add(e.Message);
            return e is System.Net.Sockets.SocketException ||
                   e is HttpRequestException ||
                   (e.InnerException != null && EnsureConnectionIssue(e.InnerException, messages));
        }

        /// <summary>
        /// Maps a response to an OperationResult. Exceptions from client response handlers are
        /// swallowed so that one failing handler neither skips the rest nor stops the mapping.
        /// </summary>
        private OperationResult EnsureSuccessStatusCode(HttpResponseMessage response)
        {
            if (clientData.WebResponseHandlers?.Any() ?? false)
                foreach (var responseHandler in clientData.WebResponseHandlers)
                    try
                    {
                        responseHandler.Handle(response);
                    }
                    catch (Exception) { }

            if (response.IsSuccessStatusCode)
                return new OperationResult { Status = OperationStatus.Success, HttpStatusCode = (int)response.StatusCode };

            // A 401, or any response carrying WWW-Authenticate challenges, becomes
            // AuthenticationError. Its message is the challenges joined by "; ", or the reason
            // phrase for a bare 401.
            if (response.StatusCode ==System.Net.HttpStatusCode.Unauthorized
                || (response.Headers.WwwAuthenticate != null && response.Headers.WwwAuthenticate.Count > 0))
                return new OperationResult(response.Headers.WwwAuthenticate.Count == 0 ? response.ReasonPhrase : string.Join("; ", response.Headers.WwwAuthenticate),
                                           OperationStatus.AuthenticationError,
                                           (int)response.StatusCode);

            // The body is tried first as one NdError, then as an NdValidationError array, and
            // finally used as raw text. An array body makes the NdError parse throw and so reaches
            // the validation branch, which returns ClientError with one line per error. A
            // plain-text body fails both parses. If reading fails, error is left null.
            NdBaseError error = null;
            try
            {
                var content = response.Content.ReadAsStringAsync().Result;
                if (TryParseServerError<NdError>(content, out var singleError))
                    error = singleError;
                else if (TryParseMultipleServerErrors<NdValidationError>(content, out var validationErrors))
                    return new OperationResult(string.Join(Environment.NewLine, validationErrors.Select(x => x.Error)),
                                               OperationStatus.ClientError,
                                               (int)response.StatusCode);
                else
                    error = new NdBaseError {Error = content};
            }
            catch (Exception)
            {
                // ignored
            }

            // Without a parsed error, the message falls back to the status name, for example
            // "NotFound".
            var result = new OperationResult
                {
                    HttpStatusCode = (int)response.StatusCode,
                    StatusMessage = error == null ? response.StatusCode.ToString() : error.Error
                };
            // Status codes not listed here are thrown as NdException; CallService catches it and
            // rethrows it wrapped.
            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.Redirect: // server either requested the client to redirect to another address or is under maintenance
                case System.Net.HttpStatusCode.TooManyRequests: // server requests the client to pause sending new requests for some time
                case System.Net.HttpStatusCode.BadGateway: // happens when the content server can't access the net right now
                case System.Net.HttpStatusCode.ServiceUnavailable: // server is down
                case System.Net.HttpStatusCode.GatewayTimeout: // content server is probably down
                    result.Status = OperationStatus.ServerNotResponding;
                    // The request URI is put in front of the message, giving "URI\r\nmessage".
                    result.StatusMessage = $"{response.RequestMessage.RequestUri.OriginalString}\r\n{result.StatusMessage}";
                    result.HttpStatusCode = (int)response.StatusCode;
                    break;
                case System.Net.HttpStatusCode.BadRequest:
                case System.Net.HttpStatusCode.Forbidden:
                case System.Net.HttpStatusCode.Conflict:
                case System.Net.HttpStatusCode.PreconditionFailed:
                    // A 412 maps to MasterPreconditionFailed and the other three codes to
                    // ClientError. An NdError carrying a Conflict value replaces this with the
                    // matching conflict status.
                    var baseStatus = response.StatusCode == System.Net.HttpStatusCode.PreconditionFailed ? OperationStatus.MasterPreconditionFailed : OperationStatus.ClientError;
                    if (error == null)
                        result.Status = baseStatus;
                    else if (error is NdError typedError && typedError.Conflict.HasValue)
                        result.Status = TranslateConflictStatus(typedError.Conflict);
                    else
                    {
                        result.Status = baseStatus;
                        result.StatusMessage = error.Error;
                    }
                    break;
                // The message chosen above is kept.
                case System.Net.HttpStatusCode.NotFound:
                    result.Status = OperationStatus.NotFound;
                    break;
                default:
                    throw new NdException(result.StatusMessage, response.RequestMessage.RequestUri.OriginalString, response.StatusCode);
            }

            return result;
        }

        /// <summary>
        /// Returns false only when deserialization throws. A JSON object with no matching NdError
        /// properties still returns true, with its fields left at their defaults.
        /// </summary>
        private static bool TryParseServerError<TResult>(string content, out TResult result) where TResult : class
        {
            try
            {
                result = JsonConvert.DeserializeObject<TResult>(content);
                return true;
            }
            catch
            {
                result = default(TResult);
                return false;
            }
        }

        /// <summary>
        /// Same rule for arrays: a single JSON object fails here, but an array of objects with
        /// unknown fields succeeds.
        /// </summary>
        private static bool TryParseMultipleServerErrors<TResult>(string content, out TResult[] result) where TResult : class
        {
            try
            {
                result = JsonConvert.DeserializeObject<TResult[]>(content);
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Each listed conflict maps to the OperationStatus of the same name; unlisted or missing
        /// conflicts fall back to ClientError.
        /// </summary>
        private OperationStatus TranslateConflictStatus(NdConflictType? conflict)
        {
            if (conflict.HasValue)
                switch (conflict)
                {
                    case NdConflictType.RenameManually:
                        return OperationStatus.RenameManually;
                    case NdConflictType.RecycledFolder:
                        return OperationStatus.RecycledFolder;
                    case NdConflictType.IncomingFolder:
                        return OperationStatus.IncomingFolder;
                    case NdConflictType.PrivateFolder:
                        return OperationStatus.PrivateFolder;
                    case NdConflictType.FilterExcludes:
                        return OperationStatus.FilterExcludes;
                    case NdConflictType.UserTemplatesFolder:
                        return OperationStatus.UserTemplatesFolder;
                    case NdConflictType.UnsupportedFileType:
                        return OperationStatus.UnsupportedFileType;
                    case NdConflictType.OtherErrorReadFile:
                        return OperationStatus.OtherErrorReadFile;
                    case NdConflictType.IllegalPolicyDocumentType:
                        return OperationStatus.IllegalPolicyDocumentType;
                    case NdConflictType.UnrelatedAddedFileToDocument:
                        return OperationStatus.UnrelatedAddedFileToDocument;
                }

            return OperationStatus.ClientError;
        }
    }
}
