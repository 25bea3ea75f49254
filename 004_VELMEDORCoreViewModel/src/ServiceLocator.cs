namespace VELMEDOR.Core;

/// <summary>
/// Registry of the program's services: one instance each, or a factory for services of which every
/// caller may want its own instance, and catalogues that are valid from a given date on.
/// </summary>
public static class ServiceLocator
{
    private static readonly Dictionary<Type, object> instances = new();
    private static readonly Dictionary<Type, Func<object>> factories = new();
    private static readonly Dictionary<Type, SortedList<DateTime, object>> timedServices = new();
    private static readonly object sync = new();

    public static void RegisterService<T>(T instance)
    {
        lock (sync)
            instances[typeof(T)] = instance;
    }

    public static void RegisterService<T>(Func<T> factory)
    {
        lock (sync)
        {
            factories[typeof(T)] = () => factory();
            instances.Remove(typeof(T));
        }
    }

    /// <summary>
    /// Returns the registered instance, or null when there is none. With <paramref name="createNew"/>,
    /// or when only a factory is registered, the factory makes the instance; without createNew it is
    /// kept for later calls.
    /// </summary>
    public static T Get<T>(bool createNew = false)
    {
        lock (sync)
        {
            if (!createNew && instances.TryGetValue(typeof(T), out var instance))
                return (T)instance;
            if (!factories.TryGetValue(typeof(T), out var factory))
                return default;
            var created = (T)factory();
            if (!createNew)
                instances[typeof(T)] = created;
            return created;
        }
    }

    public static bool HasService<T>()
    {
        lock (sync)
            return instances.ContainsKey(typeof(T)) || factories.ContainsKey(typeof(T));
    }

    /// <summary>Registers a catalogue that is valid from <paramref name="gültigAb"/> until the next one's start.</summary>
    public static void RegisterTimedService<T>(DateTime gültigAb, T service)
    {
        lock (sync)
        {
            if (!timedServices.TryGetValue(typeof(T), out var list))
                timedServices[typeof(T)] = list = new SortedList<DateTime, object>();
            list[gültigAb.Date] = service;
        }
    }

    /// <summary>The catalogue valid on <paramref name="date"/>: the latest one starting on or before it; null if none.</summary>
    public static T GetTimedService<T>(DateTime date)
    {
        lock (sync)
        {
            if (!timedServices.TryGetValue(typeof(T), out var list))
                return default;
            T result = default;
            foreach (var entry in list)
            {
                if (entry.Key > date)
                    break;
                result = (T)entry.Value;
            }
            return result;
        }
    }
}
