using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Lighting;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Xunit;

namespace KeyShot9Exporter.Tests
{
    /// <summary>
    /// Each test builds a small model in the Revit stand-in, exports it through the command or the
    /// context, and reads the lines that the scene API stand-in wrote.
    /// </summary>
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// Each test gets its own folder, because xUnit makes a new instance for every test.
        /// Dispose deletes the folder with everything written into it.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly Document doc = new Document { Title = "Model" };
        readonly View3D view;
        readonly Category walls = new Category { Name = "Walls" };

        public ExportTests()
        {
            // Added first, so the view takes id 1 and the first material takes id 2.
            view = doc.Add(new View3D { Name = "3D" });
            doc.ActiveView = view;
        }

        public void Dispose() => Directory.Delete(dir, true);

        string ScenePath => Path.Combine(dir, "scene.bip");

        /// <summary>
        /// Goes straight to the export context with both options off, skipping the command's
        /// dialogs.
        /// </summary>
        string[] Export()
        {
            new CustomExporter(doc, new KeyShotExportContext(doc, ScenePath, false, false)).Export(view);
            return File.ReadAllLines(ScenePath);
        }

        /// <summary>Runs the command with the dialogs' answers on standard input; returns what the console showed.</summary>
        string Run(string answers, Result expected = Result.Succeeded)
        {
            // The console streams are process-wide. They are restored in finally so that a failed
            // assertion leaves no scripted input behind for later tests.
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            var shown = new StringWriter();
            Console.SetIn(new StringReader(answers));
            Console.SetOut(shown);
            try
            {
                string message = "";
                var data = new ExternalCommandData { Application = new UIApplication { ActiveUIDocument = new UIDocument(doc) } };
                Assert.Equal(expected, new KeyShotExportCommand().Execute(data, ref message, new ElementSet()));
            }
            finally
            {
                Console.SetIn(input);
                Console.SetOut(output);
            }
            return shown.ToString();
        }

        /// <summary>Saves a scene file through the command with the two check boxes answered.</summary>
        string[] Save(string rpc, string north)
        {
            // The answers are read in this order: "2" picks the second command link, then one y or
            // n per check box, then the path for the save dialog.
            Run("2\n" + rpc + "\n" + north + "\n" + ScenePath + "\n");
            return File.ReadAllLines(ScenePath);
        }

        /// <summary>
        /// A z offset keeps merged meshes apart in the output.
        /// </summary>
        static PolymeshTopology Triangle(double z = 0) => new PolymeshTopology
        {
            Points = { new XYZ(0, 0, z), new XYZ(1, 0, z), new XYZ(0, 1, z) },
            Facets = { new PolymeshFacet(0, 1, 2) },
        };

        /// <summary>
        /// InvalidColorValue is not null, so ?? keeps an invalid colour that is passed in. Only an
        /// omitted colour becomes red.
        /// </summary>
        ElementId Mat(string name, string materialClass, Color color = null) =>
            doc.Add(new Material { Name = name, MaterialClass = materialClass, Color = color ?? new Color(255, 0, 0) }).Id;

        void Light(string name, LightType type, Asset asset = null)
        {
            var symbol = doc.Add(new FamilySymbol { Name = name + " type", LightType = type });
            // The light type lives on a separate symbol that is reached through TypeId, as the
            // light type lookup requires.
            doc.Add(new Element { Name = name, TypeId = symbol.Id, Nodes = { new LightNode { Asset = asset ?? new Asset() } } });
        }

        static double[] Numbers(string line) =>
            line.Split(' ').Skip(1).Select(n => Math.Round(double.Parse(n, CultureInfo.InvariantCulture), 6)).ToArray();

        const string Identity = "transform 1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1";

        [Fact]
        public void SendsTheViewLiveToTheRunningRenderer()
        {
            doc.Add(new Element { Name = "Wall", Category = walls, Nodes = { new MaterialNode(Mat("Steel", "Metal")), Triangle() } });
            string live = Path.Combine(dir, "live.txt");
            // The connection succeeds only with SCENEAPI_LIVE set, as the next test shows. It is
            // cleared in finally because every test shares the environment.
            Environment.SetEnvironmentVariable("SCENEAPI_LIVE", live);
            try
            {
                // "1" picks the first command link. No path is read, since nothing is saved.
                Run("1\nn\nn\n");
            }
            finally
            {
                Environment.SetEnvironmentVariable("SCENEAPI_LIVE", null);
            }
            string[] lines = File.ReadAllLines(live);
            Assert.Equal("connect Model 9 10", lines[0]);
            Assert.Contains("beginTriangleObject Wall", lines);
            Assert.Equal("disconnect", lines.Last());
        }

        [Fact]
        public void AFailedConnectionShowsTheErrorAndExportsNothing()
        {
            Environment.SetEnvironmentVariable("SCENEAPI_LIVE", null);
            string shown = Run("1\nn\nn\n");
            Assert.Contains("KeyShot Export: An error occured during connection to KeyShot: \nno renderer is running", shown);
            Assert.False(SceneApiWrapper.connected);
        }

        [Fact]
        public void SavesTheViewAsASceneFile()
        {
            string[] lines = Save("n", "n");
            Assert.Equal("openFile " + ScenePath + " Model", lines[0]);
            Assert.StartsWith("setCamera ", lines[1]);
            Assert.Equal("closeFile", lines.Last());
        }

        [Fact]
        public void AFileThatCannotBeOpenedStopsTheExport()
        {
            string path = Path.Combine(dir, "missing", "scene.bip");
            new CustomExporter(doc, new KeyShotExportContext(doc, path, false, false)).Export(view);
            Assert.False(SceneApiWrapper.connected);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void TheCommandCancelsWithoutAnAnswerOrA3DView()
        {
            // No input cancels at the task dialog. "2" with answers but no path cancels at the
            // save dialog. A plan view is not a View3D.
            Run("", Result.Cancelled);
            Run("2\nn\nn\n", Result.Cancelled);
            Assert.False(File.Exists(ScenePath));
            doc.ActiveView = doc.Add(new View { Name = "Plan" });
            Assert.Contains("not a 3D view", Run("1\nn\nn\n", Result.Cancelled));
        }

        [Fact]
        public void GroupsElementMeshesByCategoryAndMergesInstanceMeshesPerMaterial()
        {
            ElementId steel = Mat("Steel", "Metal"), oak = Mat("Oak", "Wood");
            doc.Add(new Element { Name = "Wall", Category = walls, Nodes = { new MaterialNode(steel), Triangle() } });
            var chair = doc.Add(new FamilySymbol { Name = "Chair type", FamilyName = "Chair" });
            var instance = new InstanceNode { SymbolId = chair.Id, Transform = Transform.CreateTranslation(new XYZ(5, 0, 0)) };
            // Steel, oak, steel: both steel triangles merge into one object, so the second one's
            // indices become 3 4 5. The oak triangle gets an object of its own.
            instance.Nodes.AddRange(new object[] { new MaterialNode(steel), Triangle(), new MaterialNode(oak), Triangle(), new MaterialNode(steel), Triangle(1) });
            // The parent category, the category and the family name nest as three groups:
            // Furniture, Seats, Chair.
            doc.Add(new Element { Name = "Chair 1", Category = new Category { Name = "Seats", Parent = new Category { Name = "Furniture" } }, Nodes = { instance } });

            string scene = string.Join("\n", Export());
            Assert.Contains(string.Join("\n", "beginGroup Walls", Identity, "beginTriangleObject Wall", "addTriangle 0 1 2",
                "addVertex 0 0 0", "addVertex 1 0 0", "addVertex 0 1 0", "setMaterial " + steel.IntegerValue, "endTriangleObject", "endGroup"), scene);
            Assert.Contains(string.Join("\n", "beginGroup Furniture", Identity, "beginGroup Seats", "beginGroup Chair",
                "transform 1 0 0 0 0 1 0 0 0 0 1 0 5 0 0 1", "setDiffuse " + oak.IntegerValue + " Oak 1 0 0",
                "beginTriangleObject Chair 1", "addTriangle 0 1 2", "addTriangle 3 4 5", "addVertex 0 0 0", "addVertex 1 0 0", "addVertex 0 1 0",
                "addVertex 0 0 1", "addVertex 1 0 1", "addVertex 0 1 1", "setMaterial " + steel.IntegerValue, "endTriangleObject",
                "beginTriangleObject Chair 1", "addTriangle 0 1 2", "addVertex 0 0 0", "addVertex 1 0 0", "addVertex 0 1 0",
                "setMaterial " + oak.IntegerValue, "endTriangleObject", "endGroup", "endGroup", "endGroup"), scene);
        }

        [Fact]
        public void AnEmptyAppearanceAssetIsResolvedByNameAndMakesTheMaterialEmissive()
        {
            // The element's asset holds only a name. The property that makes the material emissive
            // is found on the library asset with the same name.
            doc.Application.Library.Add(new Asset { Name = "Glow", Properties = { new AssetPropertyDouble { Name = "generic_self_illum_luminance", Value = 100 } } });
            var asset = doc.Add(new AppearanceAssetElement { RenderingAsset = new Asset { Name = "Glow" } });
            var bulb = doc.Add(new Material { Name = "Bulb glass", MaterialClass = "Glass", AppearanceAssetId = asset.Id });
            doc.Add(new Element { Name = "Bulb", Nodes = { new MaterialNode(bulb.Id), Triangle() } });
            Assert.Contains("setEmissive " + bulb.Id.IntegerValue + " Bulb glass", Export());
        }

        [Fact]
        public void MaterialsAreDefinedOnceByClassAndGreyWithoutAColour()
        {
            ElementId[] ids = { Mat("Steel", "Metal"), Mat("Vinyl", "Plastic", Color.InvalidColorValue), Mat("Pane", "Glass"), Mat("Hide", "Leather"), Mat("Oak", "Wood") };
            var element = doc.Add(new Element { Name = "Box" });
            // Every material is met twice but must be defined only once.
            foreach (ElementId id in ids.Concat(ids))
            {
                element.Nodes.Add(new MaterialNode(id));
                element.Nodes.Add(Triangle());
            }
            string[] definitions = Export().Where(l => l.StartsWith("setMetal") || l.StartsWith("setPlastic") || l.StartsWith("setGlass") || l.StartsWith("setDiffuse")).ToArray();
            // An invalid colour becomes grey, 180/255 = 0.705882, and red 255 gives 1. Leather is
            // sent as plastic and wood as diffuse.
            Assert.Equal(new[] {
                "setMetal " + ids[0].IntegerValue + " Steel 1 0 0",
                "setPlastic " + ids[1].IntegerValue + " Vinyl 0.705882 0.705882 0.705882",
                "setGlass " + ids[2].IntegerValue + " Pane 1 1 1",
                "setPlastic " + ids[3].IntegerValue + " Hide 1 0 0",
                "setDiffuse " + ids[4].IntegerValue + " Oak 1 0 0" }, definitions);
        }

        [Fact]
        public void SendsTheCameraWithItsHalfAnglesInDegrees()
        {
            view.Orientation = new ViewOrientation3D(new XYZ(1, 2, 3), XYZ.BasisZ, XYZ.BasisY);
            view.CameraInfo = new CameraInfo { HorizontalExtent = 2, VerticalExtent = 1, RightOffset = 0.5, UpOffset = 0.5, TargetDistance = 1 };
            // The values are eye, forward, up, the orthographic flag, then four angles: 26.565,
            // 63.435 and 56.31 are atan(0.5), atan(2) and atan(1.5) in degrees.
            Assert.Equal(new[] { 1, 2, 3, 0, 1, 0, 0, 0, 1, 0, 26.565, 63.435, 56.31, 0 }, Numbers(Export()[1]).Select(n => Math.Round(n, 3)));
            view.CameraInfo.IsPespective = false;
            // Index 9 is the orthographic flag.
            Assert.Equal(1, Numbers(Export()[1])[9]);
        }

        [Fact]
        public void SendsPointLineAndRectangleLights()
        {
            Light("Lamp", new LightType { Intensity = new InitialIntensity { InitialIntensityValue = 100 }, Color = new InitialColor { TemperatureValue = 3000 } });
            Light("Tube", new LightType { Shape = new LineLightShape { EmitLength = 2 }, Intensity = new InitialIntensity { InitialIntensityValue = 10 } });
            Light("Panel", new LightType { Shape = new RectangleLightShape { EmitLength = 2, EmitWidth = 1 }, Intensity = new InitialIntensity { InitialIntensityValue = 10 } });
            string[] lines = Export();

            double[] lamp = Numbers(lines.Single(l => l.StartsWith("addPointLight Lamp ")).Replace("Lamp ", ""));
            // 3000 K is a warm white: red above green above blue.
            Assert.Equal(100, lamp[0]);
            Assert.True(lamp[1] > lamp[2] && lamp[2] > lamp[3] && lamp[3] > 0, string.Join(" ", lamp));
            // The line light's intensity of 10 is sent as 40 and its width as 1e-05. The rectangle
            // keeps 10 and its width of 1.
            Assert.Contains("addLineLight Tube 40 2 1e-05", lines);
            Assert.Contains("addLineLight Panel 10 2 1", lines);
        }

        [Fact]
        public void APhotometricWebWritesItsProfileAndOneLeavingTheTexturesFolderFallsBack()
        {
            // Mono keeps its registry under MONO_REGISTRY_PATH, so the key written below stays
            // inside the test folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(dir, "registry"));
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Telbelix\KeyShot 9").SetValue("ResourceFolder", dir);
            // The profile is written into textures under the resource folder.
            Directory.CreateDirectory(Path.Combine(dir, "textures"));
            var profile = new Asset { Properties = { new AssetPropertyString { Name = "lightProfileCacheData", Value = "IESNA:LM-63-2002" } } };
            Light("Spot", new LightType { Distribution = new PhotometricWebLightDistribution { PhotometricWebFile = "spot.ies" } }, profile);
            // "../escape.ies" would land outside textures, so this light falls back to a point
            // light and no file is written.
            Light("Escape", new LightType { Distribution = new PhotometricWebLightDistribution { PhotometricWebFile = "../escape.ies" } }, profile);
            string[] lines = Export();

            string iesPath = dir + "/textures/spot.ies";
            Assert.Contains("addIesLight Spot " + iesPath, lines);
            Assert.Equal(Encoding.ASCII.GetBytes("IESNA:LM-63-2002"), File.ReadAllBytes(iesPath));
            Assert.Contains(lines, l => l.StartsWith("addPointLight Escape "));
            Assert.False(File.Exists(Path.Combine(dir, "escape.ies")));
        }

        [Fact]
        public void ExportsRpcPlaceholdersOnlyWhenTheOptionIsOn()
        {
            doc.Add(new Element { Name = "Tree", Bounds = new BoundingBoxXYZ { Min = new XYZ(-1, -2, 0), Max = new XYZ(1, 2, 5) }, Nodes = { new RPCNode { NodeName = "Oak tree" } } });
            // Two crossed quads span the bounds. One lies in the x-z plane at y = 0 from x -1 to
            // 1, the other in the y-z plane at x = 0 from y -2 to 2, both from z 0 to 5.
            Assert.Contains(string.Join("\n", "beginTriangleObject Oak tree", "addTriangle 0 1 2", "addTriangle 2 1 3",
                "addVertex -1 0 0", "addVertex 1 0 0", "addVertex -1 0 5", "addVertex 1 0 5", "addTriangle 4 5 6", "addTriangle 6 5 7",
                "addVertex 0 -2 0", "addVertex 0 2 0", "addVertex 0 -2 5", "addVertex 0 2 5", "endTriangleObject"), string.Join("\n", Save("y", "n")));
            // With the option off, the RPC element yields no group.
            Assert.DoesNotContain("beginGroup Tree", Save("n", "n"));
        }

        [Fact]
        public void ExportsALinkedModelInsideAGroupNamedAfterTheLink()
        {
            var site = new Document { Title = "Site" };
            // Each document's view is added first, so the stone and the brick both get id 2, and
            // the kerb and the link both get id 3.
            site.Add(new View3D { Name = "Site 3D" });
            var stone = site.Add(new Material { Name = "Stone", MaterialClass = "Stone", Color = new Color(255, 255, 255) });
            var kerb = site.Add(new Element { Name = "Kerb", Category = new Category { Name = "Site" }, Nodes = { new MaterialNode(stone.Id), Triangle() } });
            // The host's brick has the linked stone's id, and the link instance has the kerb's id,
            // so a lookup in the wrong document would name the group after the kerb.
            ElementId brick = Mat("Brick", "Stone");
            var link = doc.Add(new Element { Name = "Site link", Nodes = { new LinkNode { Document = site, Transform = Transform.CreateTranslation(new XYZ(10, 0, 0)) } } });
            doc.Add(new Element { Name = "Wall", Category = walls, Nodes = { new MaterialNode(brick), Triangle() } });
            Assert.Equal(stone.Id, brick);
            Assert.Equal(kerb.Id, link.Id);

            string scene = string.Join("\n", Export());
            Assert.Contains(string.Join("\n", "beginGroup Site link", Identity, "transform 1 0 0 0 0 1 0 0 0 0 1 0 10 0 0 1",
                "setDiffuse " + stone.Id.IntegerValue + " Stone 1 1 1", "beginGroup Site", "beginTriangleObject Kerb"), scene);
            // The brick, met second, takes a free scene id so it does not stand for the stone.
            Assert.Contains(string.Join("\n", "setMaterial " + stone.Id.IntegerValue, "endTriangleObject", "endGroup", "endGroup",
                "setDiffuse -3 Brick 1 0 0", "beginGroup Walls", Identity, "beginTriangleObject Wall"), scene);
            Assert.EndsWith("setMaterial -3\nendTriangleObject\nendGroup\ncloseFile", scene);
        }

        [Fact]
        public void TurnsTheRootGroupsAndTheCameraToProjectNorth()
        {
            doc.ActiveProjectLocation.Position.Angle = Math.PI / 2;
            view.Orientation = new ViewOrientation3D(new XYZ(1, 2, 3), XYZ.BasisZ, new XYZ(1, 1, 0));
            doc.Add(new Element { Name = "Wall", Category = walls, Nodes = { Triangle() } });
            string[] lines = Save("n", "y");
            // The project angle plus a quarter turn is a half turn about Z.
            Assert.Equal(new double[] { -1, -2, 3, -1, -1, 0, 0, 0, 1 }, Numbers(lines[1]).Take(9));
            // The root group's transform carries the half turn instead of the identity.
            Assert.Equal("beginGroup Walls", lines[2]);
            Assert.Equal(new double[] { -1, 0, 0, 0, 0, -1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, Numbers(lines[3]));
        }
    }
}
