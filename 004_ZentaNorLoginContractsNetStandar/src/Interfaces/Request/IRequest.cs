/*
 * Describes a built request that runs on an HTTP client wrapped in an OperationResult and returns
 * its outcome wrapped the same way.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using ZentaNor.Login.Contracts.Models;

namespace ZentaNor.Login.Contracts.Interfaces.Request
{
    public interface IRequest<TTarget>
    {
        OperationResult<TTarget> Execute(OperationResult<HttpClient> client, CancellationToken token = default);

        /// <summary>
        /// The caller's function receives a TSource value together with the token and must produce
        /// the TTarget result.
        /// </summary>
        OperationResult<TTarget> Execute<TSource>(OperationResult<HttpClient> client,
            Func<TSource, CancellationToken, TTarget> resultTransformation,
            CancellationToken token = default);

        OperationResult<TTarget> Execute(OperationResult<HttpClient> client, Stream outputStream,
            CancellationToken token = default);
    }
}
