/*
 * A single renderer, registered at the AfterOIT stage, draws every visible layer of a
 * LayerCollection by forwarding each frame to that layer's OverlayRenderer, looked up by the
 * layer's Id.
 */
using ChiselGraph.Core;
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace ChiselGraph;

public sealed class CollectionRenderer : IRenderer
{
    readonly ICoreClientAPI api;
    readonly LayerCollection collection;
    readonly IReadOnlyDictionary<string, OverlayRenderer> renderers;
    bool disposed;

    public double RenderOrder => 0.80;
    public int RenderRange => collection.Performance.RenderRadius;

    public CollectionRenderer(ICoreClientAPI api, LayerCollection collection,
        IReadOnlyDictionary<string, OverlayRenderer> renderers)
    {
        this.api = api;
        this.collection = collection;
        this.renderers = renderers;
        api.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "chiselgraph");
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (disposed || !collection.Visible) return;
        // Each visible layer's Id needs an entry in renderers, or the dictionary lookup throws
        // KeyNotFoundException.
        foreach (Overlay overlay in collection.Layers)
            if (overlay.Visible) renderers[overlay.Id].OnRenderFrame(deltaTime, stage);
    }

    public void Dispose()
    {
        if (disposed) return;
        // Setting the flag first makes a second Dispose do nothing and stops any later frame from
        // drawing.
        disposed = true;
        api.Event.UnregisterRenderer(this, EnumRenderStage.AfterOIT);
    }
}
