/*
 * Stands in for Revit's start-up of the add-in and builds the documents the other tests work on.
 * Host.Start reads BendingDetails.addin from the test output folder and loads the assembly it
 * names. It then creates the class it names, sets the application's active add-in id and calls
 * OnStartup. Afterwards the FieldServer and AugmentationServer properties look the servers up in
 * the external service registry by fixed ids. Model starts a Host unless one is passed in. It then
 * fills a new project document with one dimension type per style, a lines subcategory, parameters
 * A and B, an L shape and a bar type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.DB.Structure;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BendingDetails.Tests
{
    /// <summary>Does Revit's part: loads the add-in from its manifest, starts it, and reaches its registered servers.</summary>
    internal class Host
    {
        public IExternalDBApplication AddIn;
        public ControlledApplication Application;
        public Guid AddInGuid;

        /// <summary>
        /// Asserts that OnStartup succeeds, so a failed start-up stops the calling test at once.
        /// </summary>
        public static Host Start()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            XElement addIn = XDocument.Load(Path.Combine(folder, "BendingDetails.addin")).Root.Element("AddIn");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly").Value));
            var host = new Host
            {
                AddIn = (IExternalDBApplication)assembly.CreateInstance(addIn.Element("FullClassName").Value),
                AddInGuid = new Guid(addIn.Element("AddInId").Value),
            };
            // The active add-in id comes from the manifest and is set before OnStartup runs.
            host.Application = new ControlledApplication { ActiveAddInId = new AddInId(host.AddInGuid) };
            Assert.Equal(ExternalDBApplicationResult.Succeeded, host.AddIn.OnStartup(host.Application));
            return host;
        }

        /// <summary>
        /// The cast throws if the server registered under serverId does not implement T.
        /// </summary>
        static T Server<T>(ExternalServiceId serviceId, Guid serverId) => (T)ExternalServiceRegistry.GetService(serviceId).GetServer(serverId);

        public static readonly Guid FieldServerId = new Guid("2E2052D7-FD50-410F-B931-DC249F698BCF");
        /// <summary>
        /// Also passed to BendingDetailInternals to read and store the per-annotation transforms
        /// kept for this server.
        /// </summary>
        public static readonly Guid AugmentationServerId = new Guid("52391E2B-B85F-4D2F-94E0-7CACA94CB6AD");

        public ICustomFieldServer FieldServer => Server<ICustomFieldServer>(ExternalServices.BuiltInExternalServices.CustomFieldService, FieldServerId);
        public IGeometryAugmentationServer AugmentationServer => Server<IGeometryAugmentationServer>(ExternalServices.BuiltInExternalServices.GeometryAugmentationService, AugmentationServerId);
    }

    /// <summary>A document with dimension types, a line style and bars of two segments (A along X, B along Y).</summary>
    internal class Model
    {
        /// <summary>
        /// Revit works in feet, and 304.8 mm make one foot, so Mm(1500) ≈ 4.921.
        /// </summary>
        public static double Mm(double mm) => mm / 304.8;

        public readonly Host Host;
        public readonly Document Doc;
        public readonly DimensionType Linear, Angular, Radial, Diameter;
        public readonly ParameterElement A, B;
        public readonly RebarShape LShape;
        public readonly RebarBarType BarType;

        public Model(Host host = null)
        {
            // Without a host passed in, each Model starts the add-in anew.
            Host = host ?? Host.Start();
            Doc = Host.Application.NewProjectDocument();
            Linear = new DimensionType(Doc, DimensionStyleType.Linear);
            Angular = new DimensionType(Doc, DimensionStyleType.Angular);
            Radial = new DimensionType(Doc, DimensionStyleType.Radial);
            Diameter = new DimensionType(Doc, DimensionStyleType.Diameter);
            Doc.AddSubcategory(BuiltInCategory.OST_Lines, "Bending Details");
            A = new ParameterElement(Doc, "A", SpecTypeId.ReinforcementLength);
            B = new ParameterElement(Doc, "B", SpecTypeId.ReinforcementLength);
            // A runs along X and B along Y, making the L.
            LShape = Shape("L", (new UV(1, 0), A), (new UV(0, 1), B));
            BarType = new RebarBarType(Doc);
        }

        public RebarShape Shape(string name, params (UV direction, ParameterElement length)[] segments)
        {
            var list = segments.Select(s =>
            {
                var segment = new RebarShapeSegment(s.direction);
                segment.Constraints.Add(new RebarShapeConstraintSegmentLength(s.length.Id));
                return segment;
            });
            return new RebarShape(Doc, new RebarShapeDefinitionBySegments(list)) { Name = name };
        }

        /// <summary>
        /// Sets both A and B on every bar, even when the given shape uses only one, as the tests'
        /// one-segment shapes do.
        /// </summary>
        public Rebar Bar(double a = 1500, double b = 600, RebarShape shape = null)
        {
            // Identity placement; tests turn, move or reshape bars afterwards.
            var bar = new Rebar(Doc, BarType, shape ?? LShape, Transform.Identity);
            bar.SetParameterValue(A.Id, Mm(a));
            bar.SetParameterValue(B.Id, Mm(b));
            return bar;
        }
    }
}
