using System;
using System.Collections.Generic;

namespace ZentaNor.IoC.SimpleInjector
{
    /// <summary>
    /// Tells registrations apart by implementation type, so that a class serving several services is one registration (one singleton).
    /// </summary>
    public class RegistrationsComparer : IEqualityComparer<Type>
    {
        public bool Equals(Type x, Type y) => x == y;

        public int GetHashCode(Type obj) => obj.GetHashCode();
    }
}
