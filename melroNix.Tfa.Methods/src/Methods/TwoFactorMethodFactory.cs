/*
 * Indexes the injected methods by MethodType once at construction and hands out the matching
 * instance on request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using melroNix.Tfa.Methods.Contracts.Enums;
using melroNix.Tfa.Methods.Contracts.Interfaces;

namespace melroNix.Tfa.Methods.Methods
{
    public sealed class TwoFactorMethodFactory : ITwoFactorMethodFactory
    {
        private readonly IReadOnlyDictionary<TfaMethodType, ITwoFactorMethod> _methods;

        public TwoFactorMethodFactory(IEnumerable<ITwoFactorMethod> methods)
        {
            // ToDictionary throws ArgumentException when two methods share a MethodType, so
            // duplicates fail at construction.
            _methods = methods.ToDictionary(m => m.MethodType);
        }

        public ITwoFactorMethod GetMethod(TfaMethodType methodType)
        {
            if (_methods.TryGetValue(methodType, out var method))
            {
                return method;
            }

            // An unregistered type throws instead of returning null.
            throw new ArgumentOutOfRangeException(nameof(methodType), methodType, "Unsupported TFA method type.");
        }
    }
}
