/*
 * Classes that mirror the now-playing JSON: a response holds the play state and one item, and the
 * item holds its artists and an album with sized images. NowPlayingJsonContext is a
 * source-generated System.Text.Json context with lower snake_case naming, so ProgressMs maps to
 * progress_ms and DurationMs to duration_ms.
 */
using System.Text.Json.Serialization;

namespace Picofetch.Api.Endpoints;

/// <summary>What the now-playing proxy answers, in the music service's snake_case shape.</summary>
public class NowPlayingResponse
{
    public bool IsPlaying { get; set; }
    public long ProgressMs { get; set; }
    /// <summary>
    /// Starts as an empty item, so JSON that leaves out item still gives blank values here rather
    /// than null.
    /// </summary>
    public NowPlayingItem Item { get; set; } = new();
}

public class NowPlayingItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long DurationMs { get; set; }
    public List<NowPlayingArtist> Artists { get; set; } = new();
    public NowPlayingAlbum Album { get; set; } = new();
}

public class NowPlayingArtist
{
    public string Name { get; set; } = "";
}

public class NowPlayingAlbum
{
    public string Name { get; set; } = "";
    public List<NowPlayingImage> Images { get; set; } = new();
}

public class NowPlayingImage
{
    public string Url { get; set; } = "";
    public int Height { get; set; }
    public int Width { get; set; }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(NowPlayingResponse))]
public partial class NowPlayingJsonContext : JsonSerializerContext;
