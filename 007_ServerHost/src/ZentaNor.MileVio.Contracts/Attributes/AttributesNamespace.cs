namespace ZentaNor.MileVio.Contracts.Attributes
{
    /// <summary>
    /// The server implementations name this namespace in their usings but apply none of its attributes; this keeps the namespace.
    /// </summary>
    internal static class AttributesNamespace
    {
    }
}
