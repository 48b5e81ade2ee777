/*
 * Typed OperationResult that adds a serialized Result; its copy constructors take status, message
 * and code from the source.
 */
using System.Runtime.Serialization;
using System.Security.Authentication;
using ZentaNor.Login.Contracts.Enums;


namespace ZentaNor.Login.Contracts.Models
{
    [DataContract]
    public class OperationResult<TResult> : OperationResult
    {
        public OperationResult()
        {
        }

        public OperationResult(OperationResult<TResult> source)
            : base(source)
        {
            this.Result = source.Result;
        }

        public OperationResult(OperationResult source, TResult result)
            : base(source)
        {
            this.Result = result;
        }

        [DataMember]
        public TResult Result { get; set; }

        /// <summary>
        /// For a non-nullable value type, Result is never null, so HasResult equals IsSuccessful; a
        /// successful int? holding null gives false.
        /// </summary>
        [IgnoreDataMember]
        public bool HasResult => this.IsSuccessful && this.Result != null;

        public override string ToString()
        {
            // Appends the result, for example Status:Successful[0 0] Message:'<null>' Result:'42'.
            return $"{base.ToString()} Result:'{this.Result}'";
        }
    }

}
