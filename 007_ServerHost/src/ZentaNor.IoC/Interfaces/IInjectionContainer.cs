namespace ZentaNor.IoC.Interfaces
{
    /// <summary>
    /// Resolves the registered services.
    /// </summary>
    public interface IInjectionContainer
    {
        T Resolve<T>() where T : class;
    }
}
