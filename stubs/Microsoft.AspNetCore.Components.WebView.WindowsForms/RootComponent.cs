/*
 * Replaces RootComponent, RootComponentsCollection and RootComponentCollectionExtensions from the
 * package Microsoft.AspNetCore.Components.WebView.WindowsForms, which is not served: the
 * components a BlazorWebView renders, each at a CSS selector of the host page.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.AspNetCore.Components.WebView.WindowsForms;

/// <summary>A component type, the selector it is rendered at, and its parameters.</summary>
public class RootComponent
{
    public RootComponent(string selector, Type componentType, IDictionary<string, object?>? parameters)
    {
        Selector = selector;
        ComponentType = componentType;
        Parameters = parameters;
    }

    public string Selector { get; }

    public Type ComponentType { get; }

    public IDictionary<string, object?>? Parameters { get; }
}

/// <summary>The root components of one BlazorWebView; one added after start is rendered at once.</summary>
public class RootComponentsCollection : Collection<RootComponent>
{
    internal Action<RootComponent>? Added { get; set; }

    protected override void InsertItem(int index, RootComponent item)
    {
        base.InsertItem(index, item);
        Added?.Invoke(item);
    }
}

public static class RootComponentCollectionExtensions
{
    /// <summary>Adds the component <typeparamref name="TComponent"/> at the selector.</summary>
    public static void Add<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.All)] TComponent>(
        this RootComponentsCollection components, string selector, IDictionary<string, object?>? parameters = null)
        where TComponent : IComponent
        => components.Add(new RootComponent(selector, typeof(TComponent), parameters));
}
