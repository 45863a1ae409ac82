/*
 * Captures what decides whether two rebar items match: hook angles and end treatments at both
 * ends, termination rotations, and whether the shape is a single line. The constructor reads these
 * from the element at a given index, and EqualsTo compares two captured sets. Free-form special
 * bars skip the capture and keep the field defaults.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;

namespace BendingDetails
{
    internal class ItemCompareData
    {
        private const double TwoPi = MathUtils.DOUBLE_PI;

        private ElementId _hookAtStart = ElementId.InvalidElementId;
        private ElementId _hookAtEnd = ElementId.InvalidElementId;
        private ElementId _ETAtStart = ElementId.InvalidElementId;
        private ElementId _ETAtEnd = ElementId.InvalidElementId;
        private double _terminationRotationAtStart;
        private double _terminationRotationAtEnd;
        private bool _isSingleLine;
        private Document _doc;

        public ItemCompareData(Element elem, int index)
        {
            _doc = elem.Document;
            var rebar = elem as Rebar;
            // Scope assumtion: we do not currently need well defined comparison data for Special Bars.
            if (rebar != null && rebar.IsRebarFreeForm() && rebar.GetFreeFormAccessor().WorkshopInstructions == RebarWorkInstructions.SpecialBar)
                return;
            // If the shape id does not resolve to a RebarShape, _isSingleLine stays false and both
            // hooked ends are compared by absolute rotation.
            ElementId rebarShapeid = elem.GetRebarShapeIdAtIndex(index);
            var rebarshape = elem.Document.GetElement(rebarShapeid) as RebarShape;
            if (rebarshape != null)
            {
                _isSingleLine = rebarshape.SimpleLine;
            }
            
            _hookAtStart = elem.GetHookAtIndexAtEnd(index, 0);
            _hookAtEnd = elem.GetHookAtIndexAtEnd(index, 1);

            _terminationRotationAtStart = elem.GetTerminationRotationAngleAtIndexAtEnd(index, 0);
            _terminationRotationAtEnd = elem.GetTerminationRotationAngleAtIndexAtEnd(index, 1);

            _ETAtStart = elem.GetEndTreatmentAtIndexAtEnd(index, 0);
            _ETAtEnd = elem.GetEndTreatmentAtIndexAtEnd(index, 1);
        }

        public bool EqualsTo(ItemCompareData other)
        {
            if (!equalsHooksStartEnd(_hookAtStart, _hookAtEnd, other._hookAtStart, other._hookAtEnd))
                return false;

            // End treatments are compared by id, and only when the document's reinforcement
            // settings let the rebar shape define them.
            var reinfSettings = ReinforcementSettings.GetReinforcementSettings(_doc);
            if (reinfSettings.RebarShapeDefinesEndTreatments && !equalsBarStartEnd(_ETAtStart, _ETAtEnd, other._ETAtStart, other._ETAtEnd))
                return false;


            // For a single-line bar hooked at both ends, only the rotation of the end relative to
            // the start counts. For example, start 0.5 and end 1.0 matches start 1.0 and end 1.5,
            // since both differences are 0.5. A single-line bar with at most one hook skips the
            // rotation check.
            if (_isSingleLine && _hookAtStart != ElementId.InvalidElementId && _hookAtEnd != ElementId.InvalidElementId)
            {
                double thisRotation = getAngleBetween0And2PI(_terminationRotationAtEnd - _terminationRotationAtStart);
                double otherRotation = getAngleBetween0And2PI(other._terminationRotationAtEnd - other._terminationRotationAtStart);
                if (!MathUtils.AlmostEqual(thisRotation, otherRotation))
                    return false;
            }
            else if (!_isSingleLine)
            {
                // For other shapes, each end that has a hook on this item is compared by absolute
                // rotation.
                if (_hookAtStart != ElementId.InvalidElementId && !MathUtils.AlmostEqual(_terminationRotationAtStart, other._terminationRotationAtStart))
                    return false;
                if (_hookAtEnd != ElementId.InvalidElementId && !MathUtils.AlmostEqual(_terminationRotationAtEnd, other._terminationRotationAtEnd))
                    return false;
            }
            return true;
        }


        private bool equalsHooksStartEnd(ElementId thisStart, ElementId thisEnd, ElementId otherStart, ElementId otherEnd)
        {
            var thisHookStart = _doc.GetElement(thisStart) as RebarHookType;
            var thisHookEnd = _doc.GetElement(thisEnd) as RebarHookType;
            var otherHookStart = _doc.GetElement(otherStart) as RebarHookType;
            var otherHookEnd = _doc.GetElement(otherEnd) as RebarHookType;

            // Hooks are compared by angle, not by type id, so different hook types with equal
            // angles match. A missing or non-hook element gets 4π in place of an angle.
            double thisStartHookAngle = thisHookStart == null ? Math.PI * 4 : thisHookStart.HookAngle;
            double thisEndHookAngle = thisHookEnd == null ? Math.PI * 4 : thisHookEnd.HookAngle;
            double otherStartHookAngle = otherHookStart == null ? Math.PI * 4 : otherHookStart.HookAngle;
            double otherEndHookAngle = otherHookEnd == null ? Math.PI * 4 : otherHookEnd.HookAngle;

            return thisStartHookAngle.AlmostEqual(otherStartHookAngle) && thisEndHookAngle.AlmostEqual(otherEndHookAngle);
        }

        private bool equalsBarStartEnd(ElementId thisStart, ElementId thisEnd, ElementId otherStart, ElementId otherEnd)
        {

            return thisStart == otherStart && thisEnd == otherEnd;
        }

        private double getAngleBetween0And2PI(double dfAngle)
        {
            double curAngle = dfAngle;
            if (MathUtils.AlmostEqual(curAngle, 0) || MathUtils.AlmostEqual(curAngle, TwoPi))
                return 0;

            // Reduces the angle into [0, 2π). For example, -π/2 has zero full turns and gets 2π
            // added, giving 3π/2. 5π has two full turns and loses 4π, giving π.
            int turns = (int)Math.Floor(Math.Abs(dfAngle) / TwoPi);
            if (curAngle < 0)
            {
                curAngle += TwoPi * (turns + 1);
            }
            else
            {
                curAngle -= TwoPi * turns;
            }


            // Results almost equal to 2π become 0, so -2π (turns 1, +4π = 2π) gives 0.
            if (MathUtils.AlmostEqual(curAngle, TwoPi))
                return 0;
            return curAngle;
        }
    }
}
