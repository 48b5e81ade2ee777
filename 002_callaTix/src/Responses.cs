/*
 * Holds the body shapes of the route results. SuccessResponse and ErrorResponse carry a fixed
 * success flag next to the value or the error. ApiResult and ResultResponse wrap the payload under
 * "result", and ValueResponse wraps it under "value". Under Json.NET's default settings, the
 * lower-case property names become the JSON member names.
 */
namespace callaTix
{
    /// <summary>
    /// Result bodies of the callaTix routes, written as JSON.
    /// </summary>
    public class SuccessResponse<T>
    {
        public SuccessResponse(T value) => this.value = value;
        public bool success => true;
        public T value { get; }
    }

    public class ErrorResponse<T>
    {
        public ErrorResponse(T error) => this.error = error;
        public bool success => false;
        public T error { get; }
    }

    public class ApiResult<T>
    {
        public ApiResult(T result) => this.result = result;
        public T result { get; }
    }

    public class ResultResponse<T> : ApiResult<T>
    {
        public ResultResponse(T result) : base(result) { }
    }

    public class ValueResponse<T>
    {
        public ValueResponse(T value) => this.value = value;
        public T value { get; }
    }

    /// <summary>
    /// A response whose body is the value itself written as JSON with Json.NET.
    /// </summary>
    public class JsonNetResponse<T> : Nancy.Response
    {
        public JsonNetResponse(T value)
        {
            ContentType = "application/json; charset=utf-8";
            // The value is serialized once, here, so later changes to it do not reach the body;
            // each run of Contents writes the same bytes.
            byte[] body = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(value));
            Contents = stream => stream.Write(body, 0, body.Length);
        }
    }

    public class DefaultJsonResponse<T> : JsonNetResponse<T>
    {
        public DefaultJsonResponse(T value) : base(value) { }
    }
}
