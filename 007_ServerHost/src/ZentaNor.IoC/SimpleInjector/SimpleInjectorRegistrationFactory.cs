using SimpleInjector;

namespace ZentaNor.IoC.SimpleInjector
{
    /// <summary>
    /// Creates the registrations of implementation types.
    /// </summary>
    public class SimpleInjectorRegistrationFactory
    {
        public Registration CreateSingleton<TImplementation>(Container container) where TImplementation : class
            => Lifestyle.Singleton.CreateRegistration<TImplementation>(container);
    }
}
