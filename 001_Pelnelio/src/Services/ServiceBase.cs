using System;

namespace Pelnelio.Services
{
    /// <summary>
    /// One shared instance per service, created on first use.
    /// </summary>
    public abstract class ServiceBase<TService> where TService : ServiceBase<TService>, new()
    {
        private static readonly Lazy<TService> _instance = new Lazy<TService>(() => new TService());

        public static TService Instance => _instance.Value;
    }
}
