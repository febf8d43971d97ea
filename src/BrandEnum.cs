/*
 * Four brand values; Default is zero, so it is the enum's default value.
 */
namespace GPSTracking
{
    public enum BrandEnum
    {
        Default,
        TrackServer,
        Trackit,
        NORRELIX
    }
}
