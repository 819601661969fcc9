// Stand-in of the Revit API, the CAD host that loads the plug-in and is not rebuilt here. It has
// only the members that the plug-in, its tests and the example call. A model is built from plain
// constructors and settable properties; each element carries the render nodes that Revit would
// send for it, and CustomExporter walks them in Revit's order.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public class ElementId
    {
        public static ElementId InvalidElementId => new ElementId(-1);
        public ElementId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object obj) => (obj as ElementId)?.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
    }

    public class XYZ
    {
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int index] => index == 0 ? X : index == 1 ? Y : Z;
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class Transform
    {
        Transform(XYZ x, XYZ y, XYZ z, XYZ origin) { BasisX = x; BasisY = y; BasisZ = z; Origin = origin; }
        public static Transform Identity => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, XYZ.Zero);
        public static Transform CreateTranslation(XYZ vector) => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, vector);

        /// <summary>Rotation about an axis through the origin (Rodrigues' formula).</summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            double length = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z);
            XYZ k = axis * (1 / length);
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            Func<XYZ, XYZ> rotate = v => v * cos
                + new XYZ(k.Y * v.Z - k.Z * v.Y, k.Z * v.X - k.X * v.Z, k.X * v.Y - k.Y * v.X) * sin
                + k * ((k.X * v.X + k.Y * v.Y + k.Z * v.Z) * (1 - cos));
            return new Transform(rotate(XYZ.BasisX), rotate(XYZ.BasisY), rotate(XYZ.BasisZ), XYZ.Zero);
        }

        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }
        public XYZ Origin { get; }
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class Color
    {
        Color() { }
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; IsValid = true; }
        public static Color InvalidColorValue => new Color();
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsValid { get; }
    }

    public class Category
    {
        public string Name { get; set; }
        public Category Parent { get; set; }
    }

    public class Element
    {
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string Name { get; set; } = "";
        public Category Category { get; set; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public BoundingBoxXYZ Bounds { get; set; }
        /// <summary>What Revit sends for the element, in order: MaterialNode, PolymeshTopology, InstanceNode, LinkNode, LightNode, RPCNode.</summary>
        public List<object> Nodes { get; } = new List<object>();
        /// <summary>
        /// This stub returns the same box whatever view is passed. Revit's result depends on the
        /// view, and a null view asks for the model's box.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => Bounds;
    }

    public class Material : Element
    {
        public string MaterialClass { get; set; } = "";
        public Color Color { get; set; } = Color.InvalidColorValue;
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
    }

    public class AppearanceAssetElement : Element
    {
        public Asset RenderingAsset { get; set; }
        public Asset GetRenderingAsset() => RenderingAsset;
    }

    public class FamilySymbol : Element
    {
        public string FamilyName { get; set; }
        /// <summary>The light parameters of a lighting fixture type; null for other types.</summary>
        public Lighting.LightType LightType { get; set; }
    }

    public class ProjectPosition
    {
        public double Angle { get; set; }
    }

    public class ProjectLocation
    {
        public ProjectPosition Position { get; set; } = new ProjectPosition();
        public ProjectPosition GetProjectPosition(XYZ point) => Position;
    }

    public class Document
    {
        readonly List<Element> elements = new List<Element>();
        public string Title { get; set; } = "";
        public Application Application { get; set; } = new Application();
        public ProjectLocation ActiveProjectLocation { get; } = new ProjectLocation();
        public View ActiveView { get; set; }
        public IEnumerable<Element> Elements => elements;

        /// <summary>Adds an element and hands out its id, counting from 1.</summary>
        public T Add<T>(T element) where T : Element
        {
            elements.Add(element);
            element.Id = new ElementId(elements.Count);
            return element;
        }

        public Element GetElement(ElementId id) => elements.FirstOrDefault(e => e.Id.Equals(id));
    }

    public class View : Element
    {
        public string Title => Name;
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public enum BackgroundStyle { Sky }
    public class RenderingSettings { public BackgroundStyle BackgroundStyle { get; set; } }
    public class SunAndShadowSettings { }

    public class CameraInfo
    {
        public bool IsPespective { get; set; } = true;
        public double HorizontalExtent { get; set; } = 1;
        public double VerticalExtent { get; set; } = 1;
        public double RightOffset { get; set; }
        public double UpOffset { get; set; }
        public double TargetDistance { get; set; } = 1;
    }

    public class View3D : View
    {
        public ViewOrientation3D Orientation { get; set; } = new ViewOrientation3D(XYZ.Zero, XYZ.BasisZ, XYZ.BasisY);
        public CameraInfo CameraInfo { get; set; } = new CameraInfo();
        public SunAndShadowSettings SunAndShadowSettings { get; } = new SunAndShadowSettings();
        public ViewOrientation3D GetOrientation() => Orientation;
        public RenderingSettings GetRenderingSettings() => new RenderingSettings();
    }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }

    public class ElementSet { }

    public struct PolymeshFacet
    {
        public PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    public enum DistributionOfNormals { AtEachPoint, OnEachFacet, OnePerFace }

    public class PolymeshTopology
    {
        public DistributionOfNormals DistributionOfNormals { get; set; } = DistributionOfNormals.AtEachPoint;
        public List<XYZ> Points { get; } = new List<XYZ>();
        public List<PolymeshFacet> Facets { get; } = new List<PolymeshFacet>();
        public List<XYZ> Normals { get; } = new List<XYZ>();
        public List<UV> UVs { get; } = new List<UV>();
        public int NumberOfPoints => Points.Count;
        public int NumberOfFacets => Facets.Count;
        public int NumberOfNormals => Normals.Count;
        public int NumberOfUVs => UVs.Count;
        public XYZ GetPoint(int index) => Points[index];
        public PolymeshFacet GetFacet(int index) => Facets[index];
        public XYZ GetNormal(int index) => Normals[index];
        public UV GetUV(int index) => UVs[index];
    }

    public enum RenderNodeAction { Proceed, Skip }

    public class RenderNode
    {
        public string NodeName { get; set; } = "";
    }

    public class MaterialNode : RenderNode
    {
        public MaterialNode(ElementId materialId) { MaterialId = materialId; }
        public ElementId MaterialId { get; }
    }

    public class FaceNode : RenderNode { }

    public class ViewNode : RenderNode
    {
        internal ViewNode(View3D view) { ViewId = view.Id; cameraInfo = view.CameraInfo; }
        readonly CameraInfo cameraInfo;
        public ElementId ViewId { get; }
        public CameraInfo GetCameraInfo() => cameraInfo;
    }

    public class GroupNode : RenderNode
    {
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTransform() => Transform;
    }

    public class InstanceNode : GroupNode
    {
        public ElementId SymbolId { get; set; } = ElementId.InvalidElementId;
        public List<object> Nodes { get; } = new List<object>();
        public ElementId GetSymbolId() => SymbolId;
    }

    public class LinkNode : GroupNode
    {
        public Document Document { get; set; }
        public Document GetDocument() => Document;
    }

    public class LightNode : GroupNode
    {
        public Asset Asset { get; set; } = new Asset();
        public Asset GetAsset() => Asset;
    }

    public class RPCNode : GroupNode { }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
        void OnRPC(RPCNode node);
        void OnLight(LightNode node);
    }

    public interface IPhotoRenderContext : IExportContext { }

    public class CustomExporter
    {
        readonly Document document;
        readonly IExportContext context;

        public CustomExporter(Document document, IExportContext context) { this.document = document; this.context = context; }

        public void Export(View3D view)
        {
            if (context.Start())
            {
                if (context.OnViewBegin(new ViewNode(view)) == RenderNodeAction.Proceed)
                {
                    ExportElements(document);
                }
                context.OnViewEnd(view.Id);
            }
            context.Finish();
        }

        void ExportElements(Document from)
        {
            // Every element of the document is sent, views and materials included, with their
            // empty node lists. Revit sends only what is visible in the exported view.
            foreach (Element element in from.Elements)
            {
                if (context.IsCanceled())
                {
                    return;
                }
                if (context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
                {
                    ExportNodes(element.Nodes);
                }
                context.OnElementEnd(element.Id);
            }
        }

        void ExportNodes(IEnumerable<object> nodes)
        {
            foreach (object node in nodes)
            {
                switch (node)
                {
                    case MaterialNode material: context.OnMaterial(material); break;
                    case PolymeshTopology polymesh: context.OnPolymesh(polymesh); break;
                    case LightNode light: context.OnLight(light); break;
                    case RPCNode rpc: context.OnRPC(rpc); break;
                    case InstanceNode instance:
                        if (context.OnInstanceBegin(instance) == RenderNodeAction.Proceed)
                        {
                            ExportNodes(instance.Nodes);
                        }
                        context.OnInstanceEnd(instance);
                        break;
                    case LinkNode link:
                        if (context.OnLinkBegin(link) == RenderNodeAction.Proceed)
                        {
                            ExportElements(link.GetDocument());
                        }
                        context.OnLinkEnd(link);
                        break;
                }
            }
        }
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance }

    public class AssetProperty
    {
        public string Name { get; set; } = "";
    }

    public class AssetPropertyDouble : AssetProperty { public double Value { get; set; } }
    public class AssetPropertyFloat : AssetProperty { public float Value { get; set; } }
    public class AssetPropertyString : AssetProperty { public string Value { get; set; } }

    public class Asset : AssetProperty
    {
        public List<AssetProperty> Properties { get; } = new List<AssetProperty>();
        public int Size => Properties.Count;
        public AssetProperty Get(int index) => Properties[index];
        public AssetProperty FindByName(string name) => Properties.FirstOrDefault(p => p.Name == name);
    }
}

namespace Autodesk.Revit.DB.Lighting
{
    public class LightShape { }
    public class PointLightShape : LightShape { }
    public class CircleLightShape : LightShape { public double EmitDiameter { get; set; } }
    public class LineLightShape : LightShape { public double EmitLength { get; set; } }
    public class RectangleLightShape : LightShape
    {
        public double EmitLength { get; set; }
        public double EmitWidth { get; set; }
    }

    public class LightDistribution { }
    public class PhotometricWebLightDistribution : LightDistribution { public string PhotometricWebFile { get; set; } }
    public class InitialIntensity { public double InitialIntensityValue { get; set; } }
    public class InitialColor { public double TemperatureValue { get; set; } = 6500; }

    public class LightType
    {
        public LightShape Shape { get; set; } = new PointLightShape();
        public InitialIntensity Intensity { get; set; } = new InitialIntensity();
        public LightDistribution Distribution { get; set; } = new LightDistribution();
        public InitialColor Color { get; set; } = new InitialColor();
        public LightShape GetLightShape() => Shape;
        public InitialIntensity GetInitialIntensity() => Intensity;
        public LightDistribution GetLightDistribution() => Distribution;
        public InitialColor GetInitialColor() => Color;

        /// <summary>The light parameters of the instance's type; throws when the type is not a light.</summary>
        public static LightType GetLightTypeFromInstance(Document document, ElementId instanceId)
        {
            FamilySymbol type = document.GetElement(document.GetElement(instanceId).TypeId) as FamilySymbol;
            if (type?.LightType == null)
            {
                throw new ArgumentException("The element is not a light.");
            }
            return type.LightType;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>The application's appearance asset library.</summary>
        public List<Asset> Library { get; } = new List<Asset>();
        public IList<Asset> GetAssets(AssetType assetType) => Library;
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }
}
