using System;

namespace solbetix.Service
{
    /// <summary>
    /// A catalogue read from a master file. ServiceLoader creates it, registers it with the
    /// ServiceLocator and calls Initialize on a background thread; DelayLoading ones are loaded
    /// after the others.
    /// </summary>
    public interface IService
    {
        void Initialize(IProgress<int> callback);

        string GetServiceId();

        string GetServiceName();

        bool Loaded { get; }

        bool Loading { get; }

        bool DelayLoading { get; }
    }
}
