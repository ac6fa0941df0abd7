/*
 * Downsamples a packed ARGB source image onto the cells of a pixelization grid, and keeps at most
 * one such render running in the background. Render maps each grid cell through the key's rotation
 * and mirror into source pixel coordinates, then averages the covered pixels by overlap area and
 * alpha. PixelizationCache holds the current source and is polled through Get. A key change
 * cancels the running task, waits until that task has stopped, and then starts a fresh render on
 * the captured source reference and dimensions.
 */
using System.Threading;

namespace ChiselGraph.Core;

public sealed record PixelRaster(int Width, int Height, int[] Pixels);

/// <summary>Pure and cancellable superposition of the active source over a grid cell.</summary>
public static class Pixelizer
{
    public static PixelRaster Render(int[] source, int width, int height, RasterKey key, CancellationToken cancellation = default)
    {
        // The dimension checks run first, so when the product is computed both sides are already
        // at most 4096.
        if (width < 1 || height < 1 || width > 4096 || height > 4096 || source.Length != checked(width * height))
            throw new ArgumentException("Dimensions de la source invalides.");
        var grid = key.Grid;
        if (!double.IsFinite(grid.Width) || !double.IsFinite(grid.Height) || grid.Width < .125 || grid.Height < .125 || grid.Width > 1024 || grid.Height > 1024 ||
            !double.IsFinite(grid.PhaseU) || !double.IsFinite(grid.PhaseV) || grid.PhaseU < 0 || grid.PhaseU >= 1 || grid.PhaseV < 0 || grid.PhaseV >= 1 ||
            key.Rotation is < 0 or > 3)
            throw new ArgumentException("Grille de pixellisation invalide.");

        var result = new int[grid.Columns * grid.Rows];
        // Rounds a channel value to the nearest integer and clamps it into 0..255 before it is
        // shifted into place.
        uint Byte(double value) => (uint)Math.Clamp((int)Math.Round(value), 0, 255);
        for (var row = 0; row < grid.Rows; row++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var column = 0; column < grid.Columns; column++)
            {
                var cell = grid.Cell(column, row);
                var (u0, v0) = Geometry.ImageUv(cell.U0, cell.V0, key.Rotation, key.Mirror);
                var (u1, v1) = Geometry.ImageUv(cell.U1, cell.V1, key.Rotation, key.Mirror);
                var left = Math.Min(u0, u1) * width; var right = Math.Max(u0, u1) * width;
                var top = Math.Min(v0, v1) * height; var bottom = Math.Max(v0, v1) * height;
                // Colour channels are weighted by alpha times coverage, so transparent pixels add
                // area but no tint. Example: a cell spanning one opaque red pixel and one fully
                // transparent pixel gives alpha 255/2 = 127.5, which rounds to 128, and red
                // 255·255/255 = 255, so the result is 0x80FF0000.
                double r = 0, g = 0, bl = 0, alpha = 0; var area = (right - left) * (bottom - top);
                for (var y = (int)Math.Floor(top); y < Math.Min(height, (int)Math.Ceiling(bottom)); y++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var overlapY = Math.Min(bottom, y + 1) - Math.Max(top, y);
                    for (var x = (int)Math.Floor(left); x < Math.Min(width, (int)Math.Ceiling(right)); x++)
                    {
                        var coverage = overlapY * (Math.Min(right, x + 1) - Math.Max(left, x));
                        var pixel = unchecked((uint)source[y * width + x]); var weight = (pixel >> 24) * coverage;
                        alpha += weight; r += ((pixel >> 16) & 255) * weight; g += ((pixel >> 8) & 255) * weight; bl += (pixel & 255) * weight;
                    }
                }
                // Cells with no covered opacity, or a box of zero area, stay 0, which is fully
                // transparent black.
                if (alpha > 0 && area > 0)
                    result[row * grid.Columns + column] = unchecked((int)((Byte(alpha / area) << 24) | (Byte(r / alpha) << 16) | (Byte(g / alpha) << 8) | Byte(bl / alpha)));
            }
        }
        return new(grid.Columns, grid.Rows, result);
    }
}

/// <summary>Single active pixelization, cancelled at every selection change and disposed on shutdown.</summary>
public sealed class PixelizationCache : IDisposable
{
    private int[]? source; private int width; private int height;
    private RasterKey? requested; private Task<PixelRaster>? work; private CancellationTokenSource? cancellation;
    public void SetSource(int[] pixels, int sourceWidth, int sourceHeight) { Cancel(); source = pixels; width = sourceWidth; height = sourceHeight; }
    public PixelRaster? Get(RasterKey key)
    {
        if (source is null) return null;
        // A new render is needed when the key differs or the previous render was cancelled.
        // Because requested keeps the old key until a new task starts, later calls keep retrying.
        if (requested != key || cancellation?.IsCancellationRequested == true || work?.IsCanceled == true)
        {
            // While the old task is still running, nothing new starts and null is returned. The
            // caller polls again after the task stops, so at most one render runs at a time.
            cancellation?.Cancel(); if (work is { IsCompleted: false }) return null;
            Cancel(); requested = key; cancellation = new(); var pixels = source; var w = width; var h = height; var token = cancellation.Token;
            work = Task.Run(() => Pixelizer.Render(pixels, w, h, key, token), token);
        }
        // A faulted render rethrows its exception to the caller here, and a task that is still
        // running yields null.
        return work is { IsCompletedSuccessfully: true } ? work.Result : work is { IsFaulted: true } ? work.GetAwaiter().GetResult() : null;
    }
    public void Cancel()
    {
        cancellation?.Cancel(); cancellation?.Dispose(); cancellation = null;
        // The continuation runs only if the abandoned task faults, and it reads the task's
        // Exception so the failure counts as observed.
        if (work is not null)
            _ = work.ContinueWith(t => _ = t.Exception, CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        requested = null; work = null;
    }
    public void Dispose() { Cancel(); source = null; }
}
