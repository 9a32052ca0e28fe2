using System.Reflection;

namespace PririVel.Tests.Billing;

/// <summary>
/// An interface stand-in for the billing tests: each named method runs its handler, any other call
/// fails the test.
/// </summary>
public class Stub<T> : DispatchProxy where T : class
{
    private Dictionary<string, Func<object?[], object?>> _handlers = new();

    public static T Of(params (string Method, Func<object?[], object?> Handler)[] handlers)
    {
        var proxy = Create<T, Stub<T>>();
        ((Stub<T>)(object)proxy)._handlers = handlers.ToDictionary(h => h.Method, h => h.Handler);
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        _handlers.TryGetValue(method!.Name, out var handler)
            ? handler(args ?? [])
            : throw new NotSupportedException($"{typeof(T).Name}.{method.Name} was not expected.");
}
