/*
 * Five shade tab systems numbered from 1 upward, so 0 names none of them.
 */
namespace LanlaZa.ShadeMeasurement
{
    public enum ShadeTabSystem
    {
        IvoclarVivadentAtoD = 1,
        VitaClassical,
        VitaLinearguide3DMASTER,
        IvoclarVivadentIPS,
        IvoclarVivadentChromascop
    }
}
