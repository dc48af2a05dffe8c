using System;

namespace A
{
   [Flags]
    public enum MasterLetterFlags
   {
       /// <summary>
       /// R is 3, the same as L and M combined, so testing R as a single flag also matches L or M.
       /// </summary>
       L=1,
       M=2,
       R=3
   }
}
