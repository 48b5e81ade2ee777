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

    public class DefaultJsonResponse<T> : ValueResponse<T>
    {
        public DefaultJsonResponse(T value) : base(value) { }
    }

    public class JsonNetResponse<T> : ValueResponse<T>
    {
        public JsonNetResponse(T value) : base(value) { }
    }
}
