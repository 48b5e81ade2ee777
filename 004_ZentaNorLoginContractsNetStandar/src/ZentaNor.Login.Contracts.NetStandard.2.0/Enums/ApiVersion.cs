namespace ZentaNor.Login.Contracts.Enums
{
    public enum ApiVersion
    {
        V1,
        V2,
        ndThreadV2
    }
}
