/*
 * Creates a new, empty SimpleInjector container on each call.
 */
using SimpleInjector;

namespace ZentaNor.IoC.SimpleInjector
{
    public static class ContainerFactory
    {
        public static Container CreateContainer() => new Container();
    }
}
