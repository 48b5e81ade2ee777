/*
 * Describes a named request parameter as text with an encoded flag, while the covariant generic
 * form also exposes the typed value.
 */
using System;

namespace ZentaNor.Login.Contracts.Interfaces.RequestParameters
{
    public interface IRequestParameter
    {
        string Name { get; }

        Type ValueType { get; }

        string StringValue { get; }

        bool IsEncoded { get; }
    }

    public interface IRequestParameter<out T> : IRequestParameter
    {
        T Value { get; }
    }
}
