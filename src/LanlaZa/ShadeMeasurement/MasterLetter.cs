/*
 * Three enum values, L, M and R, numbered 0, 1 and 2.
 */
namespace LanlaZa.ShadeMeasurement
{
    public enum MasterLetter
    {
        L,
        M,
        R
    }
}
