/*
 * Two kinds of shade, tooth and stump, numbered 0 and 1.
 */
namespace LanlaZa.ShadeMeasurement
{
    public enum ShadeType
    {
        ToothShade,
        StumpShade
    }

}
