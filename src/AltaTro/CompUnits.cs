/*
 * Wraps Revit's UnitUtils so callers can convert lengths and areas between feet-based internal
 * values and metres. It also reads an element id's raw long value and turns a ParamType into the
 * spec used to create a new shared-parameter definition, which keeps the caller's GUID.
 */
using Autodesk.Revit.DB;
using System;

namespace AltaTro
{
    /// <summary>
    /// Conversions between Revit's internal units (feet, square feet) and metres, and helpers
    /// that differ between Revit versions.
    /// </summary>
    static class CompUnits
    {
        /// <summary>
        /// Internal lengths are feet, so 10 becomes 3.048 m.
        /// </summary>
        public static double ConvertFromInternalToMeters(double value) => UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.Meters);
        public static double ConvertToInternalFromMeters(double value) => UnitUtils.ConvertToInternalUnits(value, UnitTypeId.Meters);
        public static double ConvertFromInternalToMetersSquare(double value) => UnitUtils.ConvertFromInternalUnits(value, UnitTypeId.SquareMeters);
        public static double ConvertToInternalFromMetersSquare(double value) => UnitUtils.ConvertToInternalUnits(value, UnitTypeId.SquareMeters);

        public static long GetIdValue(ElementId id) => id.Value;

        public static ExternalDefinitionCreationOptions GetExtDef(Guid id, string name, ParamType type)
        {
            ForgeTypeId spec;
            switch (type)
            {
                case ParamType.Area: spec = SpecTypeId.Area; break;
                case ParamType.Length: spec = SpecTypeId.Length; break;
                case ParamType.Bool: spec = SpecTypeId.Boolean.YesNo; break;
                case ParamType.Angle: spec = SpecTypeId.Angle; break;
                // Any other ParamType value becomes a text parameter.
                default: spec = SpecTypeId.String.Text; break;
            }
            // Setting GUID gives the definition the caller's fixed id instead of a newly generated
            // one.
            return new ExternalDefinitionCreationOptions(name, spec) { GUID = id };
        }
    }
}
