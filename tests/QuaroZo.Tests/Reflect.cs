using System.Reflection;

namespace QuaroZo.Tests;

internal static class Reflect
{
    /// <summary>
    /// Calls one of MainWindow's private static methods. Out values come back in args.
    /// </summary>
    public static object? Call(string method, params object?[] args)
        => typeof(MainWindow).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);
}
