/*
 * Holds what ExifReader found in one TIFF/Exif block: ASCII tag texts as read (null when absent or
 * empty) and flags for GPS tags, a thumbnail and a serial number, whose values are not kept.
 */
namespace ReceiptCapture.Core.HiddenContent;

/// <summary>What an Exif block reveals about where, when, how and by whom a picture was taken.</summary>
internal sealed class ExifInfo
{
    public bool HasGps { get; set; }
    public bool HasThumbnail { get; set; }
    public string? Make { get; set; }
    public string? Model { get; set; }
    public string? Software { get; set; }
    public string? DateTaken { get; set; }
    public string? Artist { get; set; }
    public string? Copyright { get; set; }
    public string? Description { get; set; }
    public string? OwnerName { get; set; }
    public string? UserComment { get; set; }
    public bool HasSerialNumber { get; set; }
}
