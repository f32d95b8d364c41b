/*
 * Gives the factor that converts lengths in the document's model units to meters. It accepts only
 * six common metric and imperial units and throws InvalidOperationException for any other unit.
 */
using System;
using System.Collections.Generic;
using Rhino;

namespace ZenriLio.Core.Mesh
{
    public static class ScaleHelper
    {
        private static readonly HashSet<UnitSystem> SupportedUnits = new()
        {
            UnitSystem.Millimeters,
            UnitSystem.Centimeters,
            UnitSystem.Decimeters,
            UnitSystem.Meters,
            UnitSystem.Inches,
            UnitSystem.Feet
        };

        public static double GetScaleFactor(RhinoDoc doc)
        {
            var modelUnit = doc.ModelUnitSystem;

            if (!SupportedUnits.Contains(modelUnit))
            {
                throw new InvalidOperationException(
                    $"Unsupported unit system: {modelUnit}. " +
                    "Supported units: Millimeters, Centimeters, Decimeters, Meters, Inches, Feet.");
            }

            // For example, Millimeters gives 0.001 and Feet gives 0.3048, so multiplying a model
            // length by this factor gives meters.
            return RhinoMath.UnitScale(modelUnit, UnitSystem.Meters);
        }
    }
}
