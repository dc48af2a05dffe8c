/*
 * L, M and R as bit flags 1, 2 and 4, so combinations fit one value, e.g. L|R = 5.
 */
using System;

namespace LanlaZa.ShadeMeasurement
{
   [Flags]
    public enum MasterLetterFlags
   {
       L=1,
       M=2,
       R=4
   }
}
