using System;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Lighting;
using Autodesk.Revit.UI;

namespace Example
{
    /// <summary>
    /// Does Revit's part: reads the plug-in's manifest, loads the command that it names, builds a
    /// small model in the Revit stand-in and runs the command. The dialogs read standard input.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Exits with 0 only when the command returns Succeeded; a cancelled command gives 1.
        /// </summary>
        static int Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // The manifest and the assembly it names are looked up beside the executable, not in
            // the working directory. Only the first AddIn element is read.
            XElement addIn = XDocument.Load(Path.Combine(folder, "KeyShot9Exporter.addin")).Root.Element("AddIn");
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, addIn.Element("Assembly").Value));
            // GetType gives null for an unknown class name, which makes CreateInstance throw. A
            // class that is not an IExternalCommand fails the cast.
            var command = (IExternalCommand)Activator.CreateInstance(assembly.GetType(addIn.Element("FullClassName").Value));

            var document = new Document { Title = "Example" };
            // The view is added first, so it takes id 1. The arguments are eye, up and forward:
            // from (10,-10,5) the camera looks level along (-1,1,0).
            var view = document.Add(new View3D { Name = "{3D}", Orientation = new ViewOrientation3D(new XYZ(10, -10, 5), XYZ.BasisZ, new XYZ(-1, 1, 0)) });
            document.ActiveView = view;
            var concrete = document.Add(new Material { Name = "Concrete", MaterialClass = "Concrete", Color = new Color(200, 200, 190) });
            // A 4 by 4 square of two facets, shared by the floor and the table instance.
            var floor = new PolymeshTopology
            {
                Points = { new XYZ(0, 0, 0), new XYZ(4, 0, 0), new XYZ(0, 4, 0), new XYZ(4, 4, 0) },
                Facets = { new PolymeshFacet(0, 1, 2), new PolymeshFacet(2, 1, 3) },
            };
            // Nodes are sent in list order, so the material node goes before the mesh it colours.
            document.Add(new Element { Name = "Floor", Category = new Category { Name = "Floors" }, Nodes = { new MaterialNode(concrete.Id), floor } });
            var table = document.Add(new FamilySymbol { Name = "Table 1200", FamilyName = "Table" });
            var instance = new InstanceNode { SymbolId = table.Id, Transform = Transform.CreateTranslation(new XYZ(1, 1, 0)) };
            instance.Nodes.Add(new MaterialNode(concrete.Id));
            instance.Nodes.Add(floor);
            document.Add(new Element { Name = "Table", Category = new Category { Name = "Furniture" }, Nodes = { instance } });
            var lamp = document.Add(new FamilySymbol { Name = "Bulb", FamilyName = "Bulb", LightType = new LightType { Intensity = new InitialIntensity { InitialIntensityValue = 800 } } });
            // The TypeId ties the lamp to the bulb type; without it, looking up its light type
            // throws.
            document.Add(new Element { Name = "Lamp", TypeId = lamp.Id, Nodes = { new LightNode { Transform = Transform.CreateTranslation(new XYZ(2, 2, 3)) } } });
            var box = new BoundingBoxXYZ { Min = new XYZ(-1, -1, 0), Max = new XYZ(1, 1, 6) };
            // The bounds give the tree its size when RPC placeholders are exported.
            document.Add(new Element { Name = "Tree", Bounds = box, Nodes = { new RPCNode { NodeName = "Maple", Transform = Transform.CreateTranslation(new XYZ(6, 0, 0)) } } });

            string message = "";
            var commandData = new ExternalCommandData { Application = new UIApplication { ActiveUIDocument = new UIDocument(document) } };
            Result result = command.Execute(commandData, ref message, new ElementSet());
            Console.WriteLine(result);
            return result == Result.Succeeded ? 0 : 1;
        }
    }
}
