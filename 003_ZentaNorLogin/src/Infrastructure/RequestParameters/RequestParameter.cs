/*
 * Holds a named request value of type T and a flag saying whether it is already encoded;
 * StringValue is the value's ToString text, null for a null value, and subclasses may override it.
 */
using System;
using ZentaNor.Login.Contracts.Interfaces.RequestParameters;

namespace ZentaNor.Login.Infrastructure.RequestParameters
{
    public class RequestParameter<T> : IRequestParameter<T>
    {
        public RequestParameter(string name, T value, bool isEncoded = false)
        {
            Name = name;
            Value = value;
            IsEncoded = isEncoded;
        }

        public string Name { get; }

        public Type ValueType => typeof(T);

        public virtual string StringValue => Value?.ToString();

        public bool IsEncoded { get; }

        public T Value { get; protected set; }
    }
}
