using System.Reflection;
using RalmeDor.App.Features.BeatMusic;

namespace RalmeDor.Tests.HeroFx;

/// <summary>Reaches the HeroFX graph's internal types by name.</summary>
internal static class HeroFxApp
{
    /// <summary>
    /// Keep the trailing dot, since callers pass bare type names.
    /// </summary>
    private const string Namespace = "RalmeDor.App.Effects.Gpu.VideoStory.SceneDirector.";
    /// <summary>
    /// Any type of the app assembly serves to locate it.
    /// </summary>
    private static readonly Assembly App = typeof(BeatMusicBeatAnalyzer).Assembly;

    public static Type Type(string name) => App.GetType(Namespace + name, throwOnError: true)!;

    public static object? Call(string typeName, string method, params object?[] args)
        => CallStatic(Type(typeName), method, args);

    /// <summary>Calls a static method of the given type, unwrapping the exception it throws.</summary>
    public static object? CallStatic(Type type, string method, params object?[] args)
    {
        // Methods match by name and parameter count only. Single throws when none or several
        // overloads share that count.
        var candidates = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .Where(m => m.Name == method && m.GetParameters().Length == args.Length)
            .ToList();
        try
        {
            return candidates.Single().Invoke(null, args);
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Rethrows the method's own exception so tests can assert on its type.
            throw ex.InnerException;
        }
    }

    /// <summary>
    /// Non-public constructors are included, so internal types can be built.
    /// </summary>
    public static object New(string typeName, params object?[] args)
        => Activator.CreateInstance(Type(typeName), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, args, null)!;

    public static T Get<T>(object target, string property)
        => (T)target.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;
}
