using ZentaNor.IoC.Interfaces;

namespace ZentaNor.MileVio.Contracts.Infrastructure.IoC
{
    /// <summary>
    /// The container of the running server host.
    /// </summary>
    public static class InjectionContainer
    {
        public static IInjectionContainer Current { get; set; }
    }
}
