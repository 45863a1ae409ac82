/*
 * These tests drive the add-in's updaters by committing element changes to a model and then
 * checking bending detail tags. A realistic detail is deleted, with a posted failure, when its
 * free-form bar is made straight. Stored augmented geometry offsets are reset when the bar's
 * segment count changes, when the detail's type changes alone, or when a link instance the tag
 * goes through changes. They are kept when only a segment length changes. Each test augments or
 * stores a transform first and then calls Commit, so the updaters see the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ReinforcementUtilities;
using Xunit;

namespace BendingDetails.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// A fixed geometry id used as the key under which a dragged transform is stored and read
        /// back.
        /// </summary>
        static readonly ExternalGeometryId Dragged = new ExternalGeometryId("857");

        /// <summary>
        /// Each call creates a new bending detail type, so two calls give two different type ids.
        /// </summary>
        static IndependentTag Detail(Model m, View view, Element bar, BendingDetailDisplayMode mode) =>
            new IndependentTag(m.Doc, view, new[] { new Reference(bar, 0) }, new XYZ(10, 0, 0))
            {
                TypeId = new RebarBendingDetailType(m.Doc) { DisplayMode = mode, SegmentLengthDimensionTypeId = m.Linear.Id, SegmentLengthDimensionsEnabled = true }.Id,
            };

        /// <summary>
        /// A bent free-form bar whose three-point path makes one bend.
        /// </summary>
        static Rebar FreeFormBar(Model m) => new Rebar(m.Doc, m.BarType, m.LShape, Transform.Identity)
        {
            FreeForm = true,
            FreeFormPath = new[] { XYZ.Zero, new XYZ(5, 0, 0), new XYZ(5, 2, 0) },
            WorkshopInstructions = RebarWorkInstructions.Bent,
        };

        /// <summary>
        /// Commits a single element change so the updaters registered for it run.
        /// </summary>
        static void Commit(Document doc, ElementId id, ChangeType change) =>
            doc.CommitChanges(new[] { new KeyValuePair<ElementId, ChangeType>(id, change) });

        [Fact]
        public void AFreeFormBarMadeStraightLosesItsRealisticBendingDetails()
        {
            var m = new Model();
            var view = new ViewPlan(m.Doc) { Scale = 50 };
            Rebar straightened = FreeFormBar(m), bent = FreeFormBar(m);
            IndependentTag realistic = Detail(m, view, straightened, BendingDetailDisplayMode.Realistic);
            IndependentTag schematic = Detail(m, view, straightened, BendingDetailDisplayMode.schematic);
            IndependentTag onBent = Detail(m, view, bent, BendingDetailDisplayMode.Realistic);

            // Only the straightened bar changes. The bent bar and its realistic detail are
            // controls.
            straightened.WorkshopInstructions = RebarWorkInstructions.Straight;
            Commit(m.Doc, straightened.Id, Element.GetChangeTypeGeometry());

            // Only the realistic detail on the straightened bar is removed; the schematic one
            // survives.
            Assert.Null(m.Doc.GetElement(realistic.Id));
            Assert.NotNull(m.Doc.GetElement(schematic.Id));
            Assert.NotNull(m.Doc.GetElement(onBent.Id));
            // Exactly one failure is posted, and it names only the removed detail.
            FailureMessage failure = Assert.Single(m.Doc.GetPostedFailures());
            Assert.Equal(BuiltInFailures.RebarBendingDetailFailures.RemoveBendingDetailWithInvalidRebarElement, failure.GetFailureDefinitionId());
            Assert.Equal(new[] { realistic.Id }, failure.GetFailingElements());
        }

        [Fact]
        public void ADetailKeepsItsStoredOffsetsUntilItsBarsSegmentCountChanges()
        {
            var m = new Model();
            var view = new ViewPlan(m.Doc) { Scale = 50 };
            Rebar bar = m.Bar();
            bar.HookTypeIds[1] = new RebarHookType(m.Doc, Math.PI / 2, 12).Id; // counts are taken without hooks
            IndependentTag detail = Detail(m, view, bar, BendingDetailDisplayMode.Realistic);
            // Geometry is augmented before a transform is stored under the detail.
            m.Host.AugmentationServer.AugmentGeometry(m.Doc, view.Id, detail.Id);
            var drag = Transform.CreateTranslation(new XYZ(0, 0.3, 0));
            BendingDetailInternals.SetAugmentedGeometryTransform(detail, Host.AugmentationServerId, Dragged, drag);

            // Changing B to 900 keeps the number of segments, so the stored drag survives.
            bar.SetParameterValue(m.B.Id, Model.Mm(900));
            Commit(m.Doc, bar.Id, Element.GetChangeTypeGeometry());
            Assert.True(BendingDetailInternals.GetAugmentedGeometryTransform(detail, Host.AugmentationServerId, Dragged).Origin.IsAlmostEqualTo(drag.Origin));

            // the shape is edited so that B runs along A: the bar loses its bend
            ((RebarShapeDefinitionBySegments)m.LShape.GetRebarShapeDefinition()).GetSegment(1).FixedDirection = new UV(1, 0);
            Commit(m.Doc, m.LShape.Id, Element.GetChangeTypeAny());
            Assert.True(BendingDetailInternals.GetAugmentedGeometryTransform(detail, Host.AugmentationServerId, Dragged).IsIdentity);
        }

        [Fact]
        public void ADetailsTypeChangeCommittedAloneResetsItsStoredOffsets()
        {
            var m = new Model();
            var view = new ViewPlan(m.Doc) { Scale = 50 };
            IndependentTag detail = Detail(m, view, m.Bar(), BendingDetailDisplayMode.Realistic);
            m.Host.AugmentationServer.AugmentGeometry(m.Doc, view.Id, detail.Id);
            BendingDetailInternals.SetAugmentedGeometryTransform(detail, Host.AugmentationServerId, Dragged, Transform.CreateTranslation(new XYZ(0, 0.3, 0)));

            // Swaps in a fresh type id and commits only an element type change.
            detail.TypeId = Detail(m, view, m.Bar(), BendingDetailDisplayMode.Realistic).TypeId;
            Commit(m.Doc, detail.Id, Element.GetChangeTypeElementType());

            Assert.True(BendingDetailInternals.GetAugmentedGeometryTransform(detail, Host.AugmentationServerId, Dragged).IsIdentity);
        }

        [Fact]
        public void ALabelMovedOnABarLyingAt30DegreesStaysWhenOnlyASegmentLengthChangesWithIt()
        {
            var m = new Model();
            var view = new ViewPlan(m.Doc) { Scale = 50 };
            Rebar bar = m.Bar();
            // The bar is rotated π/6 (30°) about Z.
            bar.Placement = Transform.CreateRotation(XYZ.BasisZ, Math.PI / 6);
            IndependentTag detail = Detail(m, view, bar, BendingDetailDisplayMode.Realistic);
            m.Host.AugmentationServer.AugmentGeometry(m.Doc, view.Id, detail.Id);
            detail.SetTagHeadRelativeOffset(XYZ.BasisX);

            bar.SetParameterValue(m.B.Id, Model.Mm(700));
            // Bar geometry and the detail change in one commit. The label offset must stay at
            // BasisX, and the angle must stay zero to 9 decimal places.
            m.Doc.CommitChanges(new[] { new KeyValuePair<ElementId, ChangeType>(bar.Id, Element.GetChangeTypeGeometry()), new KeyValuePair<ElementId, ChangeType>(detail.Id, Element.GetChangeTypeAny()) });

            Assert.True(detail.GetTagHeadRelativeOffset().IsAlmostEqualTo(XYZ.BasisX), $"{detail.GetTagHeadRelativeOffset()}");
            Assert.Equal(0, detail.GetTagHeadRelativeAngle(), 9);
        }

        [Fact]
        public void AModifiedLinkInstanceResetsTheStoredOffsetsOfTheDetailsThatTagThroughIt()
        {
            var m = new Model();
            var view = new ViewPlan(m.Doc) { Scale = 50 };
            // A second model on the same host supplies the linked document.
            var linked = new Model(m.Host);
            var link = new RevitLinkInstance(m.Doc, linked.Doc);
            var type = new RebarBendingDetailType(m.Doc) { DisplayMode = BendingDetailDisplayMode.Realistic };
            // This tag references the linked bar through the link instance, and it shares one
            // realistic type.
            var throughLink = new IndependentTag(m.Doc, view, new[] { new Reference(link, linked.Bar()) }, XYZ.Zero) { TypeId = type.Id };
            IndependentTag local = Detail(m, view, m.Bar(), BendingDetailDisplayMode.Realistic);
            var drag = Transform.CreateTranslation(new XYZ(0, 0.3, 0));
            // Both tags get the same dragged transform so the link change can be told apart from a
            // general reset.
            foreach (var tag in new[] { throughLink, local })
                BendingDetailInternals.SetAugmentedGeometryTransform(tag, Host.AugmentationServerId, Dragged, drag);

            // Only the link instance changes: the tag through it resets, and the local tag keeps
            // its drag.
            Commit(m.Doc, link.Id, Element.GetChangeTypeGeometry());

            Assert.True(BendingDetailInternals.GetAugmentedGeometryTransform(throughLink, Host.AugmentationServerId, Dragged).IsIdentity);
            Assert.False(BendingDetailInternals.GetAugmentedGeometryTransform(local, Host.AugmentationServerId, Dragged).IsIdentity);
        }
    }
}
