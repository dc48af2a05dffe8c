/*
 * Creates one shade tab description object per ShadeTabSystem value, in ascending enum order, so a
 * new set holds five entries that ColorToShadeMapsTable then fills from XML.
 */
using System;
using System.Collections.Generic;

namespace LanlaZa.ShadeMeasurement
{
    public class ShadeTabSystemSet
    {
        List<ShadeTabDescription> _shadeTabSystems;

        public ShadeTabSystemSet()
        {
            ShadeTabSystems = new List<ShadeTabDescription>();

            // Enum.GetValues yields values sorted by number, so the list order follows the enum's
            // numbering.
            foreach (ShadeTabSystem shadeTabSystem in Enum.GetValues(typeof(ShadeTabSystem)))
            {
                switch (shadeTabSystem)
                {
                    case ShadeTabSystem.IvoclarVivadentAtoD:
                        ShadeTabSystems.Add(new IvoclarVivadentShadeTabDescription());
                        break;
                    case ShadeTabSystem.VitaClassical:
                        ShadeTabSystems.Add(new VitaClassicalShadeTabDescription());
                        break;
                    case ShadeTabSystem.VitaLinearguide3DMASTER:
                        ShadeTabSystems.Add(new MasterShadeTabSystem());
                        break;
                    case ShadeTabSystem.IvoclarVivadentIPS:
                        ShadeTabSystems.Add(new VivaDentShadeTabSystem());
                        break;
                    case ShadeTabSystem.IvoclarVivadentChromascop:
                        ShadeTabSystems.Add(new ChromascopeShadeTabSystem());
                        break;
                    // A value added to ShadeTabSystem without a case here makes every construction
                    // of a set throw.
                    default:
                        throw new NotImplementedException(shadeTabSystem + " not implemented");
                }

            }
        }

        public List<ShadeTabDescription> ShadeTabSystems
        {
            get { return _shadeTabSystems; }
            set { _shadeTabSystems = value; }
        }
    }
}
