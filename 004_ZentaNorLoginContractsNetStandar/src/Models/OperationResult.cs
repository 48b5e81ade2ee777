/*
 * Outcome of an operation: a status, an optional message and an HTTP status code, serialized as a
 * data contract. IsSuccessful checks only Status, so message and code never affect success. Static
 * factories build successful results, and the generic subclass adds a typed Result.
 */
using System.Net;
using System.Runtime.Serialization;
using System.Security.Authentication;
using ZentaNor.Login.Contracts.Enums;
using ZentaNor.Login.Contracts.Exceptions;

namespace ZentaNor.Login.Contracts.Models
{
    [DataContract]
    public class OperationResult
    {
        /// <summary>
        /// Status keeps its default, Successful, so a result built this way reports success until
        /// Status is changed.
        /// </summary>
        public OperationResult()
        {
        }

        public OperationResult(string statusMessage, OperationStatus status)
        {
            this.Status = status;
            this.StatusMessage = statusMessage;
        }

        public OperationResult(string statusMessage, OperationStatus status, int httpStatusCode)
        {
            this.Status = status;
            this.StatusMessage = statusMessage;
            this.HttpStatusCode = httpStatusCode;
        }

        /// <summary>
        /// Copies status, message and code but no Result; the generic constructors and extension
        /// methods use it to carry a failure forward.
        /// </summary>
        public OperationResult(OperationResult source)
        {
            this.Status = source.Status;
            this.StatusMessage = source.StatusMessage;
            this.HttpStatusCode = source.HttpStatusCode;
        }

        /// <summary>
        /// Result is default(T), null for reference types, so HasResult is false; HttpStatusCode
        /// stays 0 and StatusMessage null.
        /// </summary>
        public static OperationResult<T> Successful<T>()
        {
            return new OperationResult<T>()
                   {
                       Status = OperationStatus.Successful,
                       Result = default(T)
                   };
        }

        public static OperationResult<T> Successful<T>(T value)
        {
            return new OperationResult<T>()
                   {
                       Status = OperationStatus.Successful,
                       Result = value
                   };
        }

        public static OperationResult Successful()
        {
            return new OperationResult { Status = OperationStatus.Successful };
        }

        [DataMember]
        public OperationStatus Status { get; set; }

        [DataMember]
        public string StatusMessage { get; set; }

        [DataMember]
        public int HttpStatusCode { get; set; }

        [IgnoreDataMember]
        public bool IsSuccessful => this.Status == OperationStatus.Successful;

        public override string ToString()
        {
            // For example, ConflictLocked with code 409 and no message prints
            // Status:ConflictLocked[409 Conflict] Message:'<null>'.
            return
                $"Status:{this.Status}[{this.HttpStatusCode} {(HttpStatusCode) this.HttpStatusCode}] Message:'{this.StatusMessage ?? "<null>"}'";
        }
    }
}
