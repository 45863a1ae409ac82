/*
 * Turns rebar shape parameters and bar centerline geometry into the text shown on bending-detail
 * dimensions, and builds helper geometry for out-of-plane bar ends. Each length, arc-length and
 * radius lookup finds a constraint on the shape definition, a segment or a vertex, then passes its
 * parameter id to the id-based getParameterValueFormated. That overload collects one value per
 * subelement in m_subElems and hands the list to the list-based overload, which applies unit
 * formatting, the varies or min...max rule, prefix, suffix and alternate units. Those overloads
 * read the prefix, suffix and symbol fields that generateSuffixAndPrefixForDimType fills from
 * m_dimType, so that method needs to run before any formatting call for its settings to appear.
 * When no shape parameter yields a radius, the radius is measured from each subelement's
 * centerlines instead.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using ReinforcementUtilities;
using System;
using System.Collections.Generic;
using System.Linq;


namespace BendingDetails
{
    partial class TextUtils
    {
		public partial class BarData
		{
			/// <summary>
			/// Plain data holder with public fields and no behaviour in this part of the class.
			/// </summary>
			public IList<Curve> m_centerlines;
			public XYZ m_centerlinesNormal;
			public bool m_almostClosedContour;
			public ElementId m_hookAtStart;
			public ElementId m_hookAtEnd;
			public double m_barDiameter;
			public ElementId m_crankAtStart;
			public ElementId m_crankAtEnd;
		}


		/// <summary>
		/// Formats the depth parameter of a multiplanar shape, which is the length of the connector
		/// between the two planes.
		/// </summary>
		void getSegmentLengthForMultiplanarConnector(out string strContent, out string strAlternateContent)
		{
			strContent = "";
			strAlternateContent = "";
			// With no subelements there are no values to read, and with no shape there is no
			// multiplanar definition, so both outputs stay empty.
			if (m_subElems.Count == 0 || m_rebarShape == null)
			{
				return;
			}
			RebarShapeMultiplanarDefinition multplanarDefinition = m_rebarShape.GetMultiplanarDefinition();
			// A shape without a multiplanar definition has no connector, so both outputs stay
			// empty.
			if (multplanarDefinition == null)
			{
				return;
			}

			ElementId paramId = multplanarDefinition.DepthParamId;
			getParameterValueFormated(out strContent, out strAlternateContent, paramId);
		}

		/// <summary>
		/// Formats the arc-length parameter of a shape defined by an arc; the cast assumes the
		/// shape is arc-defined.
		/// </summary>
		void getArcLength(out string strContent, out string strAlternateContent)
		{
			strContent = "";
			strAlternateContent = "";
			RebarShapeDefinitionByArc shapeDefinition = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionByArc;
			IList<RebarShapeConstraint> shapeConstraints = shapeDefinition.GetConstraints();
			// There is no break, so if several arc-length constraints exist, the last one decides
			// the output.
			foreach (RebarShapeConstraint constraint in shapeConstraints)
			{
				RebarShapeConstraintArcLength arcLength = constraint as RebarShapeConstraintArcLength;
				if (arcLength != null)
				{
					ElementId paramId = arcLength.GetParamId();
					getParameterValueFormated(out strContent, out strAlternateContent, paramId);
				}
			}
		}

		//curveIdx is the one coming from bubbleData.m_segments
		void getCustomFilletLength(int segmentNumber, int curveIdx, out string strContent, out string strAlternateContent)
		{
			// segmentNumber counts segments as they appear on the drawn bar, while shape
			// definition indices do not include the crank at start.
			int segmentIdx = segmentNumber;
			if (m_crankAtStart != ElementId.InvalidElementId)
			{
				// A crank at start adds two segments before the shape's own segments, so the index
				// is shifted back; for example, segmentNumber 4 becomes shape segment 2.
				segmentIdx = segmentNumber - 2;
			}
			strContent = "";
			strAlternateContent = "";
			RebarShapeDefinitionBySegments shapeDefinition = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
			// Only segment-defined shapes have vertices; an index past the last segment has no
			// fillet, so the output stays empty.
			if (shapeDefinition == null || segmentIdx >= shapeDefinition.NumberOfSegments)
			{
				return;
			}
			if (isMultiplanarDuplicateWithConnectorAtStart())
			{
				//https://forums.autodesk.com/t5/revit-api-forum/getting-the-rebarshapesegments-id-and-locator-point/m-p/10256723/highlight/true#M50332
				//This happens because Revit internally mirrors the sketch planes, so the bars are created in a mirrored position.
				//When that mirror is applied, both the Geometry and the graph (the RebarShapeDefinition) are mirrored. That's why you see the '1' and '2' inverted and the vertex/segment inverted order.

				//https://forums.autodesk.com/t5/revit-api-forum/getting-the-rebarshapesegments-id-and-locator-point/td-p/10257557
				//That's why the code uses coherent indexing instead of raw Revit index.Following that, Coherent_Index = (dupReference.MultiplanarDuplicate.MultiplanarIndex)? (dupRebar.NumberOfSegments - dupRef.Index - 1) : dupRef.Index;

				segmentIdx = shapeDefinition.NumberOfSegments - segmentIdx - 1;
			}
			// The fillet between two segments is held by a vertex, and the vertex at this index
			// carries the fillet's arc-length constraint.
			RebarShapeVertex vertex = shapeDefinition.GetVertex(segmentIdx);
			if (vertex == null)
			{
				return;
			}
			IList<RebarShapeConstraint> shapeConstraints = vertex.GetConstraints();
			foreach (RebarShapeConstraint constraint in shapeConstraints)
			{
				RebarShapeConstraintArcLength arcLength = constraint as RebarShapeConstraintArcLength;
				if (arcLength != null)
				{
					ElementId paramId = arcLength.GetParamId();
					getParameterValueFormated(out strContent, out strAlternateContent, paramId);
					// Returns on the first arc-length constraint found, so any later ones are
					// ignored.
					return;
				}
			}
		}

		/// <summary>
		/// Returns the arc on the first arc's circle that runs from the bar's start point round to
		/// its end point, which is the overlap of a lapped circular bar; returns null when Revit
		/// rejects the arc.
		/// </summary>
		Curve getLappedCircleOverlapCurve(Arc firstArc, Arc lastArc, bool hasHookAtStart, bool hasHookAtEnd)
		{
			// Hook flags extend the first arc only at its start and the last arc only at its end,
			// so the overlap covers the full bar including hooks.
			firstArc = extendArcToTakeHooksIntoAccount(firstArc, hasHookAtStart, false);
			lastArc = extendArcToTakeHooksIntoAccount(lastArc, false, hasHookAtEnd);
			// arc defined by 2 endpoints
			XYZ startpoint = firstArc.GetEndPoint(0);
			XYZ endpoint = lastArc.GetEndPoint(1);
			XYZ center = firstArc.Center;
			// The local X axis points from the center to the start point, so on the auxiliary
			// circle the start point sits at parameter 0 and the overlap starts there.
			XYZ endXaxis = (startpoint - center).Normalize();
			XYZ endYaxis = firstArc.Normal.CrossProduct(endXaxis.Normalize());
			//here the arc that gives us the overlap length
			Arc auxArc = null;
			try
			{
				// A full circle is built only so both endpoints can be projected onto it to get
				// their angular parameters.
				auxArc = Arc.Create(firstArc.Center, firstArc.Radius, 0.0, 2.0 * Math.PI, endXaxis, endYaxis);
			}
			catch (ArgumentsInconsistentException)
			{
				return null;
			}

			double params1 = auxArc.Project(startpoint).Parameter;
			double params2 = auxArc.Project(endpoint).Parameter;
			double endParam = params2 - params1;
			if (endParam < 0)
			{
				// Wraps across angle zero; for example, params1 = 5.5 and params2 = 0.3 give 2π -
				// 5.5 + 0.3 ≈ 1.083 radians.
				endParam = 2.0 * Math.PI - params1 + params2;
			}
			// An overlap no longer than Revit's short curve tolerance could not be created as an
			// arc, so it is widened to 1.1 times the tolerance.
			if (MathUtils.isLessOrAlmostEqualThan(firstArc.Radius * endParam, m_doc.Application.ShortCurveTolerance))
			{
				double lengthOfAd = (m_doc.Application.ShortCurveTolerance) * 1.1;
				// Converts the widened arc length back to an angle; for example, a tolerance of
				// 0.0026 and a radius of 0.5 give 0.00286 / 0.5 ≈ 0.0057 radians.
				endParam = lengthOfAd / firstArc.Radius;
			}
			try
			{
				Arc overlapArcAD = Arc.Create(firstArc.Center, firstArc.Radius, 0.0, endParam, endXaxis, endYaxis);
				return overlapArcAD;
			}
			catch (ArgumentsInconsistentException)
			{
				return null;
			}
		}



		/// <summary>
		/// Reads the parameter's value on every subelement and formats it, or returns the
		/// parameter's name when m_showParametersName is set. The first flag doubles each value and
		/// the second halves it; the first wins if both are set. The last two flags request the
		/// radius or diameter symbol.
		/// </summary>
		void getParameterValueFormated(out string strContent, out string strAlternateContent, ElementId paramId,
												bool bDoubleTheValue = false, bool bHalfTheValue = false, bool bUseRaidalSym = false,
												bool bUseDiamSym = false)
		{
			strContent = "";
			strAlternateContent = "";
			if (paramId == ElementId.InvalidElementId || m_doc == null || m_dimType == null)
			{
				return;
			}

			// In name mode, the alternate output stays empty and only the main prefix and suffix
			// are added.
			if (m_showParametersName)
			{
				Element parameter = m_doc.GetElement(paramId);
				strContent = parameter != null ? m_prefix + parameter.Name + m_suffix : "";
				return;
			}

			IList<double> paramValues = new List<double>();
			// Subelements whose element is missing, or whose value is not a double, add nothing,
			// so the list can be shorter than m_subElems.
			foreach (ReinfSubelement reinfSub in m_subElems)
			{
				Element elem = m_doc.GetElement(reinfSub.ElementId);
				if (elem != null)
				{
					if (ReinforcementUtilities.ReinfUtilitiesWrapper.GetParameterValueAtIndex(elem, RebarUtils.getValidSubelementKey(reinfSub.SubelementKey, elem), paramId) is DoubleParameterValue paramValue)
					{
						double value = paramValue.Value;
						if (bDoubleTheValue)
							value *= 2.0;
						else if (bHalfTheValue)
							value /= 2;
						paramValues.Add(value);
					}
				}
			}

			// Format options come from the first subelement's element and are used as the fallback
			// for all values.
			Element element1 = m_doc.GetElement(m_subElems[0].ElementId);
			FormatOptions paramFormatOptions = element1.GetParameterFormatOptions(paramId);
			getParameterValueFormated(out strContent, out strAlternateContent, paramValues, paramFormatOptions, bUseRaidalSym, bUseDiamSym);
		}

		/// <summary>
		/// Formats a list of internal-unit values into main and alternate text. Values that format
		/// to the same text show once; differing values show m_variesText or a min...max range. An
		/// empty list leaves both outputs empty.
		/// </summary>
		void getParameterValueFormated(out string strContent, out string strAlternateContent, IList<double> paramValues, FormatOptions paramFormatOptions,
												bool bUseRaidalSym = false, bool bUseDiamSym = false)
		{
			string strAlternateSecondValue = "";
			strContent = "";
			strAlternateContent = "";
			if (paramValues.Count == 0)
			{
				return;
			}
			//default format options do exist for repbar spacing, unites should also exist
			FormatOptions formatOptions = m_dimType.GetUnitsFormatOptions();
			// The dimension type's own unit format wins unless it is missing or set to use project
			// defaults; only then are the parameter's format options used.
			if (formatOptions == null || formatOptions.UseDefault)
			{
				if (paramFormatOptions != null)
				{
					formatOptions = paramFormatOptions;
				}
			}
			FormatOptions formatOptionsAlternate = null;
			// Alternate text is produced only when the dimension type shows alternate units;
			// otherwise formatOptionsAlternate stays null and the lambda returns empty text for
			// it.
			if (m_dimType.AlternateUnits != AlternateUnits.None)
			{
				formatOptionsAlternate = m_dimType.GetAlternateUnitsFormatOptions();
				if (formatOptionsAlternate == null || formatOptionsAlternate.UseDefault)
				{
					if (paramFormatOptions != null)
					{
						formatOptionsAlternate = paramFormatOptions;
					}
				}
			}
			//getting some more params from type setting
			bool supressSpaces = m_dimType.GetParameter(ParameterTypeId.DimStyleSuppressSpaces).AsInteger() == 1;

			//anonymous function
			Func<double, FormatOptions, bool, string> getValueFormatedAsText = (dValue, formatOptionsLocal, forAlternate) =>
			{
				if (formatOptionsLocal == null)
				{
					return "";
				}
				FormatValueOptions formatValueOptions = new FormatValueOptions();
				formatValueOptions.SetFormatOptions(formatOptionsLocal);
				string strValue = UnitFormatUtils.Format(m_doc.GetUnits(), SpecTypeId.ReinforcementLength, dValue, false, formatValueOptions);
				if (!forAlternate
						& bUseRaidalSym
						&& m_symbolRadiusLocation != 0
						&& m_symbolRadius != "")
				{
					if (supressSpaces)
					{
						strValue = m_symbolRadiusLocation == 1 ? m_symbolRadius + strValue : strValue + m_symbolRadius;
					}
					else
					{
						strValue = m_symbolRadiusLocation == 1 ? m_symbolRadius + " " + strValue : strValue + " " + m_symbolRadius;
					}
				}
				if (!forAlternate
						& bUseDiamSym && m_symbolDiameterLocation != 0 && m_symbolDiameter != "")
				{
					if (supressSpaces)
					{
						strValue = m_symbolDiameterLocation == 1 ? m_symbolDiameter + strValue : strValue + m_symbolDiameter;
					}
					else
					{
						strValue = m_symbolDiameterLocation == 1 ? m_symbolDiameter + " " + strValue : strValue + " " + m_symbolDiameter;
					}
				}
				return strValue;
			};

			// The first value is the reference; each later value is compared by its formatted
			// text, so values that differ below the display precision count as equal.
			strContent = getValueFormatedAsText(paramValues[0], formatOptions, false);
			strAlternateSecondValue = getValueFormatedAsText(paramValues[0], formatOptionsAlternate, true);
			for (int i = 1; i < paramValues.Count; i++)
			{
				string strOtherValue = getValueFormatedAsText(paramValues[i], formatOptions, false);
				if (strContent != strOtherValue)
				{
					if (!m_showMinimumMaximum)
					{
						// The varies text is returned without prefix or suffix and without
						// appending any alternate units.
						strContent = m_variesText;
						if (formatOptionsAlternate != null)
						{
							strAlternateContent = m_variesText;
						}
						return;
					}

					// The range spans all values, not just the ones compared so far. Later
					// iterations see strContent as the range text, differ again, and recompute the
					// same range, so the result does not change.
					double minValue = paramValues.Min();
					double maxValue = paramValues.Max();
					string strMinValue = getValueFormatedAsText(minValue, formatOptions, false);
					string strMaxValue = getValueFormatedAsText(maxValue, formatOptions, false);
					string strIntermediate = null;
					if (supressSpaces)
					{
						strIntermediate = "...";
					}
					else
					{
						strIntermediate = " ... ";
					}
					// For example, values formatted as 300 and 450 with spaces not suppressed give
					// "300 ... 450".
					strContent = strMinValue + strIntermediate + strMaxValue;
					if (formatOptionsAlternate != null)
					{
						strAlternateSecondValue = getValueFormatedAsText(minValue, formatOptionsAlternate, true) + strIntermediate + getValueFormatedAsText(maxValue, formatOptionsAlternate, true);
					}
				}
			}
			strContent = m_prefix + strContent + m_suffix;
			// Alternate units placed to the right are appended to the main text; alternate units
			// placed below go into the separate alternate output.
			if (m_dimType.AlternateUnits == AlternateUnits.Right)
			{
				if (supressSpaces)
				{
					strContent = strContent + m_prefixAlternate + strAlternateSecondValue + m_suffixAlternate;
				}
				else
				{
					strContent = strContent + " " + m_prefixAlternate + strAlternateSecondValue + m_suffixAlternate;
				}
			}
			if (m_dimType.AlternateUnits == AlternateUnits.Below)
			{
				strAlternateContent = m_prefixAlternate + strAlternateSecondValue + m_suffixAlternate;
			}
		}

		/// <summary>
		/// Caches the dimension type's prefixes, suffixes and radius and diameter symbol settings
		/// in fields that the formatting overloads read. With no dimension type, all four affixes
		/// are empty and the symbol fields keep their old values.
		/// </summary>
		void generateSuffixAndPrefixForDimType()
		{
			m_prefix = "";
			m_suffix = "";
			m_prefixAlternate = "";
			m_suffixAlternate = "";
			if (m_dimType == null)
			{
				return;
			}
			m_prefix = m_dimType.Prefix;
			m_suffix = m_dimType.Suffix;
			bool supressSpaces = m_dimType.GetParameter(ParameterTypeId.DimStyleSuppressSpaces).AsInteger() == 1;

			// Unless spaces are suppressed, a non-empty prefix gets a trailing space and a suffix
			// a leading one; for example, prefix "L=" becomes "L= ".
			if (!supressSpaces)
			{
				if (m_prefix != "")
				{
					m_prefix += " ";
				}
				if (m_suffix != "")
				{
					m_suffix = " " + m_suffix;
				}
			}
			// Alternate affixes stay empty in name mode or when the type shows no alternate units,
			// so they never surround a parameter name.
			if (!m_showParametersName && m_dimType.AlternateUnits != AlternateUnits.None)
			{
				m_prefixAlternate = m_dimType.AlternateUnitsPrefix;
				m_suffixAlternate = m_dimType.AlternateUnitsSuffix;
				if (!supressSpaces)
				{
					if (m_prefixAlternate != "")
					{
						m_prefixAlternate += " ";
					}
					if (m_suffixAlternate != "")
					{
						m_suffixAlternate = " " + m_suffixAlternate;
					}
				}
			}
			Parameter diamSymbolLocationParam = m_dimType.GetParameter(ParameterTypeId.DiameterSymbolLocation);
			// A missing location parameter gives 0, which the formatting lambda treats as no
			// symbol.
			m_symbolDiameterLocation = diamSymbolLocationParam != null ? diamSymbolLocationParam.AsInteger() : 0;
			Parameter diamFormattingParam = m_dimType.GetParameter(ParameterTypeId.DiameterSymbolText);
			m_symbolDiameter = diamFormattingParam != null ? diamFormattingParam.AsString() : "";

			Parameter radSymbolLocationParam = m_dimType.GetParameter(ParameterTypeId.RadiusSymbolLocation);
			m_symbolRadiusLocation = radSymbolLocationParam != null ? radSymbolLocationParam.AsInteger() : 0;
			Parameter radFormattingParam = m_dimType.GetParameter(ParameterTypeId.RadiusSymbolText);
			m_symbolRadius = radFormattingParam != null ? radFormattingParam.AsString() : "";

		}

		/// <summary>
		/// Reads font, text size and color from a dimension type for creating text. If the font is
		/// empty or the size is not positive, every output falls back to Arial, black and an
		/// invalid owner id.
		/// </summary>
		internal static void getTextproperties(out ElementId ownerId, out string strFontName, out double textSize, out Color color, DimensionType inputDimType)
		{
			ownerId = inputDimType != null ? inputDimType.Id : ElementId.InvalidElementId;
			strFontName = "";
			textSize = 0.0;
			color = new Color(0, 0, 0);
			if (inputDimType != null)
			{
				ownerId = inputDimType.Id;
				Parameter fontParam = inputDimType.GetParameter(ParameterTypeId.TextFont);
				strFontName = fontParam != null ? fontParam.AsString() : "";

				Parameter textSizeParam = inputDimType.GetParameter(ParameterTypeId.TextSize);
				textSize = textSizeParam != null ? textSizeParam.AsDouble() : 0.0;

				Parameter colorParam = inputDimType.GetParameter(ParameterTypeId.LineColor);
				int intColor = colorParam != null ? colorParam.AsInteger() : 0;
				// The color integer is unpacked with red in the low byte, green in the next byte
				// and blue in the third byte; for example, 0x0000FF gives pure red.
				Byte blue = Convert.ToByte((intColor >> 16) & 0xFF);
				Byte green = Convert.ToByte((intColor >> 8) & 0xFF);
				Byte red = Convert.ToByte((intColor >> 0) & 0xFF);
				color = new Color(red, green, blue);
			}
			if (strFontName.CompareTo("") == 0 || MathUtils.isLessOrAlmostEqualThan(textSize, 0.0))
			{
				ownerId = ElementId.InvalidElementId;
				strFontName = "Arial";
				// Revit stores lengths in feet and a foot is 304.8 mm, so this is a 2.5 mm text
				// height.
				textSize = 2.5 / 304.8;
				color = new Color(0, 0, 0);
			}
		}

		/// <summary>
		/// Returns the space a line of dimension text takes in model units: 1.5 times the text
		/// height plus the text-to-line offset, each divided by m_modelToSheetScale.
		/// </summary>
		double getTextHeightPlusOffset()
		{
			if (m_dimType == null)
			{
				return 0.0;
			}
			Parameter textSizeParam = m_dimType.GetParameter(ParameterTypeId.TextSize);
			double textSize = textSizeParam != null ? textSizeParam.AsDouble() : 0.0;
			textSize *= (1.0 / m_modelToSheetScale);
			Parameter textOffset = m_dimType.GetParameter(ParameterTypeId.TextDistToLine);
			double textOffsetVlaue = textOffset != null ? textOffset.AsDouble() : 0.0;
			textOffsetVlaue *= (1.0 / m_modelToSheetScale);
			// For example, with m_modelToSheetScale 0.02, a text size of 0.01 becomes 0.5 and an
			// offset of 0.004 becomes 0.2, giving 0.5 × 1.5 + 0.2 = 0.95.
			return textSize * 1.5 + textOffsetVlaue;
		}

		/// <summary>
		/// Picks the shape lookup that matches the segment type to get a bend radius or diameter
		/// text. If that yields nothing, the value is measured from the bar centerlines instead;
		/// obtainedFromRadiusConstraint reports whether a radius-type constraint supplied the
		/// value.
		/// </summary>
		void getArcRadiusFromShapeParamFormatted(SegmentInfo segInfo, bool wantDiameterValue, out bool obtainedFromRadiusConstraint,
									 out string strContent, out string strAlternateContent)
		{
			obtainedFromRadiusConstraint = false;
			strContent = "";
			strAlternateContent = "";
			if (segInfo.type == SegmentType.customFillet || segInfo.type == SegmentType.customFilletOtherMultiplanar)
			{
				getCustomFilletRadius(segInfo.segmentNumber, wantDiameterValue, out obtainedFromRadiusConstraint, out strContent, out strAlternateContent);
			}
			else if (segInfo.type == SegmentType.arc || segInfo.type == SegmentType.lappedCircleOverlap || segInfo.type == SegmentType.arcOtherMultiplanar)
			{
				//simple rebar defined by arc
				getRadiusForArcDefinition(wantDiameterValue, out obtainedFromRadiusConstraint, out strContent, out strAlternateContent);
			}
			else if (segInfo.type == SegmentType.fakeSegment || segInfo.type == SegmentType.fakeSegmentOtherMultiplanar)
			{
				getFakeSegmentRadius(segInfo.segmentNumber, wantDiameterValue, out obtainedFromRadiusConstraint, out strContent, out strAlternateContent);
			}
			if (m_showParametersName)
			{
				//strContent is parameter name, no need to look for centerline
				return;
			}
			if (strContent == "")
			{
				//get radius from centerlines
				getArcRadiusFromCenterlinesFormatted(segInfo, wantDiameterValue, out strContent, out strAlternateContent);
			}
		}



		/// <summary>
		/// Finds the radius or diameter constraint on the vertex at segmentNumber and formats its
		/// parameter. A radius parameter is doubled when a diameter is wanted, and a diameter
		/// parameter is halved when a radius is wanted.
		/// </summary>
		void getCustomFilletRadius(int segmentNumber, bool wantDiameterValue, out bool obtainedFromRadiusConstraint,
									out string strContent, out string strAlternateContent)
		{
			strContent = "";
			strAlternateContent = "";
			obtainedFromRadiusConstraint = false;
			RebarShapeDefinitionBySegments shapeDefinition = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
			if (shapeDefinition == null || segmentNumber >= shapeDefinition.NumberOfSegments)
			{
				return;
			}
			if (isMultiplanarDuplicateWithConnectorAtStart())
			{
				//https://forums.autodesk.com/t5/revit-api-forum/getting-the-rebarshapesegments-id-and-locator-point/m-p/10256723/highlight/true#M50332
				//This happens because Revit internally mirrors the sketch planes, so the bars are created in a mirrored position.
				//When that mirror is applied, both the Geometry and the graph (the RebarShapeDefinition) are mirrored. That's why you see the '1' and '2' inverted and the vertex/segment inverted order.

				//https://forums.autodesk.com/t5/revit-api-forum/getting-the-rebarshapesegments-id-and-locator-point/td-p/10257557
				//That's why the code uses coherent indexing instead of raw Revit index.Following that, Coherent_Index = (dupReference.MultiplanarDuplicate.MultiplanarIndex)? (dupRebar.NumberOfSegments - dupRef.Index - 1) : dupRef.Index;

				segmentNumber = shapeDefinition.NumberOfSegments - segmentNumber - 1;
			}
			RebarShapeVertex vertex = shapeDefinition.GetVertex(segmentNumber);
			if (vertex == null)
			{
				return;
			}
			IList<RebarShapeConstraint> shapeConstraints = vertex.GetConstraints();
			foreach (RebarShapeConstraint constraint in shapeConstraints)
			{
				RebarShapeConstraintDiameter shapeConstraintDiameter = constraint as RebarShapeConstraintDiameter;
				RebarShapeConstraintRadius shapeConstraintRadius = constraint as RebarShapeConstraintRadius;
				if (shapeConstraintDiameter != null || shapeConstraintRadius != null)
				{
					// Set for each radius or diameter constraint checked, so after the loop it
					// reflects the last one seen, which is the one used if its parameter id was
					// valid.
					obtainedFromRadiusConstraint = shapeConstraintRadius != null;
					ElementId paramId = shapeConstraintDiameter != null ? shapeConstraintDiameter.GetParamId() : shapeConstraintRadius.GetParamId();
					if (paramId != ElementId.InvalidElementId)
					{
						bool isHalfDiamValue = wantDiameterValue && shapeConstraintRadius != null;
						bool isDoubleDiamvalue = !wantDiameterValue && shapeConstraintDiameter != null;
						bool isRadSymbolRequired = !wantDiameterValue; //for radius value
						bool isDiamSymbolRequired = wantDiameterValue;//for diameter value
																	  //paramaterValue by default retrieves the diameter value for 'c.Radius' uisng bRadius = false in ActiveReinforcementWrapper.TryUseBendDiameter
																	  //hence we need to manipulte (multiply by 2, if it is diameter value) such that we get diameter or radius as we desire
						getParameterValueFormated(out strContent, out strAlternateContent, paramId, isHalfDiamValue, isDoubleDiamvalue, isRadSymbolRequired, isDiamSymbolRequired);
						// Stops at the first constraint with a valid parameter id.
						break;
					}
				}
			}
		}

		/// <summary>
		/// Arc-defined counterpart of getCustomFilletRadius: it reads the radius or diameter
		/// constraint from the whole shape definition instead of a vertex, with the same doubling,
		/// halving and symbol rules.
		/// </summary>
		void getRadiusForArcDefinition(bool wantDiameterValue, out bool obtainedFromRadiusConstraint,
									out string strContent, out string strAlternateContent)
		{
			obtainedFromRadiusConstraint = false;
			strContent = "";
			strAlternateContent = "";
			RebarShapeDefinitionByArc shapeDefinition = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionByArc;
			IList<RebarShapeConstraint> shapeConstraints = shapeDefinition.GetConstraints();
			foreach (RebarShapeConstraint constraint in shapeConstraints)
			{
				RebarShapeConstraintDiameter shapeConstraintDiameter = constraint as RebarShapeConstraintDiameter;
				RebarShapeConstraintRadius shapeConstraintRadius = constraint as RebarShapeConstraintRadius;
				if (shapeConstraintDiameter != null || shapeConstraintRadius != null)
				{
					obtainedFromRadiusConstraint = shapeConstraintRadius != null;
					ElementId paramId = shapeConstraintDiameter != null ? shapeConstraintDiameter.GetParamId() : shapeConstraintRadius.GetParamId();
					if (paramId != ElementId.InvalidElementId)
					{
						bool isHalfDiamValue = wantDiameterValue && shapeConstraintRadius != null;
						bool isDoubleDiamvalue = !wantDiameterValue && shapeConstraintDiameter != null;
						bool isRadSymbolRequired = !wantDiameterValue; //for radius value
						bool isDiamSymbolRequired = wantDiameterValue;//for diameter value
																	  //paramaterValue by default retrieves the diameter value for 'c.Radius' uisng bRadius = false in ActiveReinforcementWrapper.TryUseBendDiameter
																	  //hence we need to manipulte (multiply by 2, if it is diameter value) such that we get diameter or radius as we desire
						getParameterValueFormated(out strContent, out strAlternateContent, paramId, isHalfDiamValue, isDoubleDiamvalue, isRadSymbolRequired, isDiamSymbolRequired);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Reads the 180-degree bend radius constraint on the segment at segmentNumber, used for
		/// the segment added for a crank or hook at start. The value is doubled when a diameter is
		/// wanted.
		/// </summary>
		void getFakeSegmentRadius(int segmentNumber, bool wantDiameterValue, out bool obtainedFromRadiusConstraint,
									out string strContent, out string strAlternateContent)
		{
			// Always reports a radius source, even when nothing is found, because this constraint
			// holds a radius.
			obtainedFromRadiusConstraint = true;
			strContent = "";
			strAlternateContent = "";
			//fake segment for crank or hook at start
			RebarShapeDefinitionBySegments shapeDefinition = m_rebarShape.GetRebarShapeDefinition() as RebarShapeDefinitionBySegments;
			if (shapeDefinition == null || segmentNumber >= shapeDefinition.NumberOfSegments)
			{
				return;
			}
			if (isMultiplanarDuplicateWithConnectorAtStart())
			{
				//https://forums.autodesk.com/t5/revit-api-forum/getting-the-rebarshapesegments-id-and-locator-point/m-p/10256723/highlight/true#M50332
				//This happens because Revit internally mirrors the sketch planes, so the bars are created in a mirrored position.
				//When that mirror is applied, both the Geometry and the graph (the RebarShapeDefinition) are mirrored. That's why you see the '1' and '2' inverted and the vertex/segment inverted order.

				//https://forums.autodesk.com/t5/revit-api-forum/getting-the-rebarshapesegments-id-and-locator-point/td-p/10257557
				//That's why the code uses coherent indexing instead of raw Revit index.Following that, Coherent_Index = (dupReference.MultiplanarDuplicate.MultiplanarIndex)? (dupRebar.NumberOfSegments - dupRef.Index - 1) : dupRef.Index;
				segmentNumber = shapeDefinition.NumberOfSegments - segmentNumber - 1;
			}
			RebarShapeSegment segment = shapeDefinition.GetSegment(segmentNumber);
			if (segment == null)
			{
				return;
			}
			IList<RebarShapeConstraint> shapeConstraints = segment.GetConstraints();
			// No break: if several bend-radius constraints have valid ids, the last one decides
			// the output.
			foreach (RebarShapeConstraint constraint in shapeConstraints)
			{
				RebarShapeConstraint180DegreeBendRadius bendRadius = constraint as RebarShapeConstraint180DegreeBendRadius;
				if (bendRadius != null)
				{
					ElementId paramId = bendRadius.GetParamId();
					if (paramId != ElementId.InvalidElementId)
					{
						bool isHalfDiamValue = wantDiameterValue;
						bool isDoubleDiamvalue = false;
						bool isRadSymbolRequired = !wantDiameterValue; //for radius value
						bool isDiamSymbolRequired = wantDiameterValue;//for diameter value
																	  //paramaterValue by default retrieves the diameter value for 'c.Radius' uisng bRadius = false in ActiveReinforcementWrapper.TryUseBendDiameter
																	  //hence we need to manipulte (multiply by 2, if it is diameter value) such that we get diameter or radius as we desire
						getParameterValueFormated(out strContent, out strAlternateContent, paramId, isHalfDiamValue, isDoubleDiamvalue, isRadSymbolRequired, isDiamSymbolRequired);
					}
				}
			}
		}

		/// <summary>
		/// Measures the bend from each subelement's unfilleted, planar-only centerlines, taking the
		/// arc at segInfo.curveIdx. If any subelement lacks a valid index or arc, it returns at
		/// once with both outputs empty.
		/// </summary>
		void getArcRadiusFromCenterlinesFormatted(SegmentInfo segInfo, bool wantDiameterValue, out string strContent, out string strAlternateContent)
		{
			strContent = "";
			strAlternateContent = "";
			IList<double> paramValues = new List<double>();
			//there are subelements available
			for (int i = 0; i < m_subElems.Count; i++)
			{
				Element elem = m_doc.GetElement(m_subElems[i].ElementId);
				int subelementKey = RebarUtils.getValidSubelementKey(m_subElems[i].SubelementKey, elem);
				RebarBendData bendData = ReinforcementUtilities.ReinfUtilitiesWrapper.GetBendDataAtIndex(elem, subelementKey);
				IList<Curve> paramIndependentCenterLines = ReinforcementUtilities.ReinfUtilitiesWrapper.GetTransformedCenterlineCurvesAtIndex
																(elem, false, false,
																 ReinforcementUtilities.RVTReinforcementFilletingOptions.DoNotFilletCenterlinesForEquivalentLength,
																  Autodesk.Revit.DB.Structure.MultiplanarOption.IncludeOnlyPlanarCurves, subelementKey);
				// An index outside this subelement's curves means no value can be measured.
				if (segInfo.curveIdx < 0 || segInfo.curveIdx >= paramIndependentCenterLines.Count)
				{
					return;
				}
				Arc arc = paramIndependentCenterLines[segInfo.curveIdx] as Arc;

				if (arc == null)
				{
					//A bar is free-form if any of the lookup planes has a hook at the end, as per
					//https://forums.autodesk.com/t5/revit-api-forum/creating-a-dimension-of-a-rebar-that-has-curvature-and-hook-throws/m-p/10445566
					//multiplnar wont have a lapped circle bar
					bool bLappedCircle = RebarUtils.isLappedCircleBar(m_rebarShape);
					bool b2D = RebarUtils.isRebarFreeForm(elem);
					if (bLappedCircle && b2D)
					{
						// For a free-form lapped circle, the drawn curves have one more entry than
						// the centerlines. At the second-to-last drawn curve, the arc is taken
						// from the previous centerline index.
						if (m_curves.Count == paramIndependentCenterLines.Count + 1)
						{
							if (segInfo.curveIdx == m_curves.Count - 2)
							{
								arc = paramIndependentCenterLines[segInfo.curveIdx - 1] as Arc;
							}
						}
					}
				}
				if (arc == null)
				{
					return;
				}

				// The centerline arc radius includes half the bar, so subtracting half the bar
				// diameter gives the inner bend radius; for example, 0.5 - 0.04 / 2 = 0.48, or
				// 0.96 as a diameter.
				double value = arc.Radius - (bendData.BarModelDiameter) / 2;
				if (wantDiameterValue)
				{
					value *= 2.0;
				}
				paramValues.Add(value);

			}
			// Null format options leave the dimension type's unit settings in charge; the symbol
			// flags add the radius or diameter symbol to match the value.
			getParameterValueFormated(out strContent, out strAlternateContent, paramValues, null, !wantDiameterValue, wantDiameterValue);
		}


		(Transform modelToView, IList<Curve> subCurves, XYZ normal)
			computeModeltoViewTransformForBarTerminationOutOfPlane(SegmentInfo currentSeg, bool isForCrank, bool atStart, bool isA3dBar)
		{
			Transform modelToView = Transform.Identity;
			bool isCrankAtStart = atStart && isForCrank;
			bool isHookAndCrankAtEnd = !atStart && isForCrank;
			IList<Curve> subCurves = new List<Curve>();
			if (atStart)
			{
				// A hook at start always begins at drawn curve 0; otherwise the segment's own
				// curve index is used.
				int segmentStartIdx = currentSeg.type == SegmentType.hookAtStart ? 0 : currentSeg.curveIdx;
				subCurves.Add(m_curves[segmentStartIdx]);
				if (m_curves.Count > segmentStartIdx + 1)
				{
					subCurves.Add(m_curves[segmentStartIdx + 1]);
				}
				// A crank at start adds two more curves after the start, so the chain holds up to
				// four curves from index 0.
				if (isCrankAtStart && segmentStartIdx == 0)
				{
					if (m_curves.Count > segmentStartIdx + 2)
					{
						subCurves.Add(m_curves[segmentStartIdx + 2]);
					}
					if (m_curves.Count > segmentStartIdx + 3)
					{
						subCurves.Add(m_curves[segmentStartIdx + 3]);
					}
				}
				else if (isCrankAtStart && segmentStartIdx == 2)
				{
					if (segmentStartIdx - 1 >= 0 && m_curves.Count > segmentStartIdx - 1)
					{
						subCurves.Insert(0, m_curves[segmentStartIdx - 1]);
					}
					if (segmentStartIdx - 2 >= 0 && m_curves.Count > segmentStartIdx - 2)
					{
						subCurves.Insert(0, m_curves[segmentStartIdx - 2]);
					}
				}

				// Normalized parameter 1.0 gives the end point and tangent of the last curve in
				// the chain; the lead-out line follows that tangent.
				Transform tp = subCurves[subCurves.Count - 1].ComputeDerivatives(1.0, true);
				// The lead-out length is 1.1 times the short curve tolerance scaled by the view
				// scale, so it stays above the tolerance Revit uses for curve creation.
				Line lineOut = Line.CreateBound(tp.Origin,
										tp.Origin + tp.BasisX.Normalize() * m_doc.Application.ShortCurveTolerance * m_view.Scale * 1.1);
				subCurves.Add(lineOut);
			}
			else
			{
				// A hook at end always uses the last drawn curve; otherwise the segment's own
				// curve index is used.
				int segmentEndIdx = currentSeg.type == SegmentType.hookAtEnd ? m_curves.Count - 1 : currentSeg.curveIdx;
				if (segmentEndIdx - 1 >= 0 && m_curves.Count > segmentEndIdx - 1)
				{
					subCurves.Add(m_curves[segmentEndIdx - 1]);
				}
				subCurves.Add(m_curves[segmentEndIdx]);
				// A crank at end that reaches the last curve prepends the two curves before the
				// previous one, giving the last four curves in order.
				if (isHookAndCrankAtEnd && segmentEndIdx == m_curves.Count - 1)
				{
					if (segmentEndIdx - 2 >= 0 && m_curves.Count > segmentEndIdx - 2)
					{
						subCurves.Insert(0, m_curves[segmentEndIdx - 2]);
					}
					if (segmentEndIdx - 3 >= 0 && m_curves.Count > segmentEndIdx - 3)
					{
						subCurves.Insert(0, m_curves[segmentEndIdx - 3]);
					}
				}
				else if (isHookAndCrankAtEnd && segmentEndIdx == m_curves.Count - 3)
				{
					if (segmentEndIdx - 2 >= 0 && m_curves.Count > segmentEndIdx - 2)
					{
						subCurves.Add(m_curves[m_curves.Count - 2]);
					}
					if (segmentEndIdx - 1 >= 0 && m_curves.Count > segmentEndIdx - 1)
					{
						subCurves.Add(m_curves[m_curves.Count - 1]);
					}
				}
				// At the end side, the lead-out is built backwards from the start point and
				// tangent of the first curve, so it runs into the chain.
				Transform tp = subCurves[0].ComputeDerivatives(0.0, true);
				Line lineOut = Line.CreateBound(tp.Origin - tp.BasisX.Normalize() * m_doc.Application.ShortCurveTolerance * m_view.Scale * 1.1, tp.Origin);
				subCurves.Insert(0, lineOut);
			}
			XYZ normal = currentSeg.upDirection;
			if (isA3dBar)
			{
				// For 3D bars, the up direction is the view's Y axis instead of the segment's own
				// up direction.
				normal = m_viewYdir;
				Transform viewBasis = Transform.Identity;
				viewBasis.BasisX = m_viewXdir;
				viewBasis.BasisY = m_viewYdir;
				viewBasis.BasisZ = m_viewNorm;
				viewBasis.Origin = new XYZ();

				// The frame's origin and tangent come from the free end: the start of the first
				// curve or the end of the last curve in the chain.
				Transform transform = subCurves[atStart ? 0 : subCurves.Count - 1].ComputeDerivatives(atStart ? 0 : 1, true);
				XYZ curveTangentAtCurrentPoint = transform.BasisX.Normalize();
				// The frame's normal comes from the second curve in the chain, which must be an
				// arc; otherwise the local frame keeps identity axes and only its origin moves.
				XYZ curveNormalAtCurrentPoint = (subCurves[1] as Arc)?.Normal?.Normalize();
				Transform miniTransform = Transform.Identity;
				if (curveNormalAtCurrentPoint != null)
				{
					miniTransform.BasisX = curveTangentAtCurrentPoint;
					//ConnectedCaseWithoutHook2_A3d_CC_GirthHookAtStart_1_OS3
					if (curveNormalAtCurrentPoint.DotProduct(m_viewNorm) < 0.0)
					{
						curveNormalAtCurrentPoint *= -1.0;//flip normal
					}
					XYZ curveVertcalAtCurrentPoint = curveTangentAtCurrentPoint.CrossProduct(curveNormalAtCurrentPoint).Normalize();
					// Flips the vertical axis to agree with the segment's up direction, so text
					// above the bar is not placed below it.
					if (curveVertcalAtCurrentPoint.DotProduct(currentSeg.upDirection) < 0.0)
					{
						//ConnectedCaseWithoutHook1_A3d_OS0
						curveVertcalAtCurrentPoint *= -1.0;//flip vertical
													   //ConnectedCaseWithoutHook2_A3d_CC_GirthHookAtStart_1_OS1
					}
					miniTransform.BasisY = curveVertcalAtCurrentPoint;
					miniTransform.BasisZ = curveNormalAtCurrentPoint;
				}

				miniTransform.Origin = transform.Origin;
				// Maps the local frame at the bar end onto the view basis, which has its origin at
				// zero.
				modelToView = MathUtils.findTransformTo(miniTransform, viewBasis);
			}
			return (modelToView, subCurves, normal);
		}

	}
}
