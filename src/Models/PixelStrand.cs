/*
 * Describes one pixel strand on the canvas. It works out how many consecutive universes its pixels
 * fill from the pixel count and the pixel type.
 */
using System.Text.Json.Serialization;

namespace CueDirector.Models;

public sealed class PixelStrand
{
    /// <summary>
    /// Unique identifier for this strand.
    /// A new GUID is assigned by default so each PixelStrand created in
    /// code is unique without any extra bookkeeping.
    /// </summary>
    [JsonPropertyName("id")]               public Guid    Id          { get; set; } = Guid.NewGuid();
    [JsonPropertyName("name")]           public string Name           { get; set; } = "";
    [JsonPropertyName("pixelType")]      public PixelType PixelType    { get; set; }
    [JsonPropertyName("pixelCount")]     public int PixelCount         { get; set; }
    [JsonPropertyName("pixelOrder")]     public PixelOrder PixelOrder  { get; set; }
    [JsonPropertyName("startUniverse")]  public int StartUniverse      { get; set; } = 3;
    [JsonPropertyName("networkAdapterIp")] public string NetworkAdapterIp { get; set; } = "";
    [JsonPropertyName("canvasX")]        public double CanvasX         { get; set; }
    [JsonPropertyName("canvasY")]        public double CanvasY         { get; set; }

    /// <summary>
    /// RGBW pixels take 4 channels and every other type takes 3. A 512-channel universe therefore
    /// fits 128 RGBW or 170 RGB pixels, and integer division leaves 2 RGB channels unused.
    /// </summary>
    public static int ChannelsPerPixel(PixelType type) => type == PixelType.Rgbw ? 4 : 3;
    public static int MaxPixelsPerUniverse(PixelType type) => 512 / ChannelsPerPixel(type);

    public static int UniversesNeeded(int pixelCount, PixelType type)
    {
        // Zero or negative counts still reserve one universe. Otherwise 300 RGB pixels give 300 /
        // 170 = 1.76, rounded up to 2.
        if (pixelCount <= 0) return 1;
        int maxPer = MaxPixelsPerUniverse(type);
        return Math.Max(1, (int)Math.Ceiling((double)pixelCount / maxPer));
    }

    [JsonIgnore]
    public int UniversesUsed => UniversesNeeded(PixelCount, PixelType);

    /// <summary>
    /// Universe numbers are consecutive from StartUniverse. A strand starting at 3 that needs 2
    /// universes uses 3 and 4, and SummaryText shows "U3-4 · RGB · 300 px".
    /// </summary>
    [JsonIgnore]
    public IEnumerable<int> Universes => Enumerable.Range(StartUniverse, UniversesUsed);

    [JsonIgnore]
    public string SummaryText
    {
        get
        {
            string range = UniversesUsed > 1
                ? $"U{StartUniverse}-{StartUniverse + UniversesUsed - 1}"
                : $"U{StartUniverse}";
            string type = PixelType == PixelType.Rgbw ? "RGBW" : "RGB";
            return $"{range} · {type} · {PixelCount} px";
        }
    }
}
