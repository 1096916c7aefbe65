/*
 * Decodes theme package images into scaled, frozen WPF bitmaps and into PNG or GIF data URLs,
 * caching each result by theme id, image path, clamped size and animation flag. Both public async
 * paths build keys with Key, and the data-URL path calls DecodeAsync for its still frames, so
 * those decodes share the image cache. GIFs are composited frame by frame onto a full canvas
 * following their disposal methods, while other formats decode as one frame. ValidateForInstall
 * runs the same decoder synchronously at maximum size, and InvalidateTheme drops every cached
 * entry for a theme id.
 */
using TalveLia.Core;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalveLia.Desktop;

internal static class ThemeImageData
{
    /// <summary>
    /// Each value is a Lazy task with ExecutionAndPublication, so concurrent callers for one key
    /// all get the stored entry and share a single decode; a faulted task stays cached until
    /// InvalidateTheme removes it.
    /// </summary>
    private static readonly ConcurrentDictionary<CacheKey,Lazy<Task<DecodedThemeImage>>> ImageCache = new();
    private static readonly ConcurrentDictionary<CacheKey,Lazy<Task<string>>> DataUrlCache = new();

    public static Task<DecodedThemeImage> DecodeAsync(
        TelmedexThemePackage package,
        TelmedexThemeImage image,
        int width,
        int height,
        bool animate)
    {
        var key=Key(package,image,width,height,animate);
        // The static lambda takes package and image through the state tuple and reads size and
        // animate from the key, so the decode always sees the clamped values.
        return ImageCache.GetOrAdd(key,static(cacheKey,state)=>new(
            ()=>Task.Run(()=>DecodeCore(state.package,state.image,cacheKey.Width,cacheKey.Height,cacheKey.Animate)),
            LazyThreadSafetyMode.ExecutionAndPublication
        ),(package,image)).Value;
    }

    public static Task<string> ToDataUrlAsync(
        TelmedexThemePackage package,
        TelmedexThemeImage image,
        int width,
        int height,
        bool animate)
    {
        var key=Key(package,image,width,height,animate);
        return DataUrlCache.GetOrAdd(key,static(cacheKey,state)=>new(
            ()=>Task.Run(async()=>
            {
                // For an animated GIF the original file bytes are returned so the consumer plays
                // the animation itself; the extension check is case-sensitive, so ".GIF" takes the
                // PNG path.
                if(Path.GetExtension(state.image.Image)==".gif" && cacheKey.Animate)
                    return "data:image/gif;base64,"+Convert.ToBase64String(state.package.TryGetFile(state.image.Image)??throw new InvalidDataException("Theme image is missing."));
                // Passing animate as false makes DecodeGif stop after the first composited frame,
                // and only that frame is encoded.
                var frame=(await DecodeAsync(state.package,state.image,cacheKey.Width,cacheKey.Height,false).ConfigureAwait(false)).Frames[0];
                using var stream=new MemoryStream();
                var encoder=new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(frame));
                encoder.Save(stream);
                return "data:image/png;base64,"+Convert.ToBase64String(stream.ToArray());
            }),
            LazyThreadSafetyMode.ExecutionAndPublication
        ),(package,image)).Value;
    }

    public static void ValidateForInstall(TelmedexThemePackage package)
    {
        // DistinctBy on the path means an image used by several decorations is decoded once.
        foreach(var image in ReferencedImages(package).DistinctBy(item=>item.Image,StringComparer.Ordinal))
        {
            try
            {
                DecodeCore(package,image,TelmedexThemePackageReader.MaxImageSide,TelmedexThemePackageReader.MaxImageSide,false);
            }
            catch(TelmedexThemeException)
            {
                throw;
            }
            catch(Exception ex)
            {
                // Theme exceptions pass through unchanged, and any other decoding failure is
                // reported under the "bad_image_format" code.
                throw new TelmedexThemeException("bad_image_format",ex);
            }
        }
    }

    /// <summary>
    /// Removing entries does not stop tasks already running, and callers holding a task still
    /// receive its result.
    /// </summary>
    public static void InvalidateTheme(string id)
    {
        foreach(var key in ImageCache.Keys.Where(key=>key.ThemeId==id))
            ImageCache.TryRemove(key,out _);
        foreach(var key in DataUrlCache.Keys.Where(key=>key.ThemeId==id))
            DataUrlCache.TryRemove(key,out _);
    }

    /// <summary>
    /// Sizes are clamped into 1..MaxImageSide, so a width of 0 becomes 1 and oversized requests
    /// share one entry.
    /// </summary>
    private static CacheKey Key(TelmedexThemePackage package,TelmedexThemeImage image,int width,int height,bool animate)=>
        new(package.Definition.Id,image.Image,Math.Clamp(width,1,TelmedexThemePackageReader.MaxImageSide),Math.Clamp(height,1,TelmedexThemePackageReader.MaxImageSide),animate);

    private static IEnumerable<TelmedexThemeImage> ReferencedImages(TelmedexThemePackage package)
    {
        var decorations=package.Definition.Decorations;
        if(decorations.Header is { } header)
            yield return header;
        if(decorations.Sidebar is { } sidebar)
            yield return sidebar;
        if(decorations.TerminalBackground is { } terminal)
            yield return terminal;
    }

    private static DecodedThemeImage DecodeCore(
        TelmedexThemePackage package,
        TelmedexThemeImage image,
        int width,
        int height,
        bool animate)
    {
        var bytes=package.TryGetFile(image.Image)??throw new InvalidDataException("Theme image is missing.");
        if(Path.GetExtension(image.Image)==".gif")
            return DecodeGif(bytes,width,height,animate);
        using var stream=new MemoryStream(bytes,false);
        var frame=Scale(BitmapFrame.Create(stream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad),width,height);
        return new([frame],[TimeSpan.Zero]);
    }

    private static DecodedThemeImage DecodeGif(byte[] bytes,int width,int height,bool animate)
    {
        // The 6-byte signature and the 7-byte logical screen descriptor must be present, because
        // the canvas size is read from little-endian words at offsets 6 and 8.
        if(bytes.Length<13)
            throw new InvalidDataException("GIF header is missing.");
        var canvasWidth=BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(6,2));
        var canvasHeight=BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(8,2));
        if(canvasWidth==0 || canvasHeight==0)
            throw new InvalidDataException("GIF canvas is empty.");
        using var stream=new MemoryStream(bytes,false);
        var decoder=new GifBitmapDecoder(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            animate?BitmapCacheOption.OnLoad:BitmapCacheOption.Default
        );
        if(decoder.Frames.Count==0)
            throw new InvalidDataException("GIF has no frames.");
        // The Pbgra32 canvas starts fully transparent and persists across iterations, so each
        // frame is drawn over what the earlier frames left.
        var canvas=new byte[canvasWidth*canvasHeight*4];
        var frames=new List<BitmapSource>();
        var delays=new List<TimeSpan>();
        for(var index=0;index<decoder.Frames.Count;index++)
        {
            var frame=decoder.Frames[index];
            var left=MetadataInt(frame,"/imgdesc/Left");
            var top=MetadataInt(frame,"/imgdesc/Top");
            var frameWidth=MetadataInt(frame,"/imgdesc/Width",frame.PixelWidth);
            var frameHeight=MetadataInt(frame,"/imgdesc/Height",frame.PixelHeight);
            // Rejecting frames that fall outside the canvas keeps every offset computed below
            // inside both buffers.
            if(left<0 || top<0 || frameWidth<=0 || frameHeight<=0 || left+frameWidth>canvasWidth || top+frameHeight>canvasHeight)
                throw new InvalidDataException("GIF frame is outside its canvas.");
            // Disposal 3 restores the canvas to its state before this frame, so the snapshot has
            // to be taken before drawing.
            byte[]? restoreCanvas=MetadataInt(frame,"/grctlext/Disposal")==3?(byte[])canvas.Clone():null;
            var source=ToBgra(frame);
            for(var y=0;y<frameHeight;y++)
            {
                // The source row stride uses the decoded frame's pixel width, which can differ
                // from the width in the metadata.
                var sourceOffset=y*frame.PixelWidth*4;
                var targetOffset=((top+y)*canvasWidth+left)*4;
                for(var x=0;x<frameWidth;x++)
                {
                    var sourcePixel=sourceOffset+x*4;
                    // Fully transparent pixels are skipped so earlier content shows through, and
                    // any other pixel overwrites the canvas without blending.
                    if(source[sourcePixel+3]==0)
                        continue;
                    var targetPixel=targetOffset+x*4;
                    canvas[targetPixel]=source[sourcePixel];
                    canvas[targetPixel+1]=source[sourcePixel+1];
                    canvas[targetPixel+2]=source[sourcePixel+2];
                    canvas[targetPixel+3]=source[sourcePixel+3];
                }
            }
            var rendered=BitmapSource.Create(
                canvasWidth,
                canvasHeight,
                96,
                96,
                PixelFormats.Pbgra32,
                null,
                canvas,
                canvasWidth*4
            );
            // Freezing lets the bitmap be used outside the Task.Run thread that created it.
            rendered.Freeze();
            frames.Add(Scale(rendered,width,height));
            // GIF delays are in hundredths of a second: the default 10 gives 100 ms, and 0 or 1 is
            // raised to 20 ms.
            delays.Add(TimeSpan.FromMilliseconds(Math.Max(20,MetadataInt(frame,"/grctlext/Delay",10)*10)));
            // A still image stops here, so disposal handling only matters between animated frames.
            if(!animate)
                break;
            var disposal=MetadataInt(frame,"/grctlext/Disposal");
            // Disposal 2 clears just this frame's rectangle to transparent before the next frame
            // is drawn.
            if(disposal==2)
            {
                for(var y=0;y<frameHeight;y++)
                    Array.Clear(canvas,((top+y)*canvasWidth+left)*4,frameWidth*4);
            }
            else if(disposal==3 && restoreCanvas is not null)
            {
                Buffer.BlockCopy(restoreCanvas,0,canvas,0,canvas.Length);
            }
        }
        return new(frames,delays);
    }

    private static byte[] ToBgra(BitmapSource source)
    {
        // Converting to premultiplied BGRA puts alpha at byte 3 of each pixel, which the
        // transparency test above depends on.
        var converted=new FormatConvertedBitmap(source,PixelFormats.Pbgra32,null,0);
        converted.Freeze();
        var pixels=new byte[converted.PixelWidth*converted.PixelHeight*4];
        converted.CopyPixels(pixels,converted.PixelWidth*4,0);
        return pixels;
    }

    private static BitmapSource Scale(BitmapSource source,int width,int height)
    {
        // The image is fitted inside the bounds with its aspect ratio kept and is never enlarged:
        // 800x400 into 200x200 gives min(0.25, 0.5) = 0.25, so 200x100.
        var scale=Math.Min(1.0,Math.Min(width/(double)Math.Max(1,source.PixelWidth),height/(double)Math.Max(1,source.PixelHeight)));
        if(scale>=0.999)
            return source;
        var transformed=new TransformedBitmap(source,new ScaleTransform(scale,scale));
        transformed.Freeze();
        return transformed;
    }

    /// <summary>
    /// Missing metadata, a failed query or a value that cannot be converted all return the fallback
    /// instead of throwing.
    /// </summary>
    private static int MetadataInt(BitmapFrame frame,string query,int fallback=0)
    {
        try
        {
            return frame.Metadata is BitmapMetadata metadata && metadata.GetQuery(query) is { } value
                ? Convert.ToInt32(value,CultureInfo.InvariantCulture)
                : fallback;
        }
        catch(Exception)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Width, height and animate are part of the key, so each requested size and mode gets its own
    /// cache entry.
    /// </summary>
    private readonly record struct CacheKey(string ThemeId,string Image,int Width,int Height,bool Animate);
}
