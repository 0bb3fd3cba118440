using System;

namespace FireRender.Types.Patterns
{
    /// <summary>
    /// One shared instance of T per process, created on first use through T's parameterless
    /// constructor (which may be private). Creation is thread-safe.
    /// </summary>
    public static class Singleton<T> where T : class
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance => _instance.Value;
    }
}
