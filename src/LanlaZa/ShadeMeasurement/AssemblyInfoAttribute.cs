/*
 * Defines an attribute whose constructor takes one string and stores nothing from it.
 */
using System;

namespace LanlaZa.ShadeMeasurement
{
    internal class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(string str)
        {
        }
    }
}
