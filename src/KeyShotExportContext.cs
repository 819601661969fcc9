/*
 * Translates a Revit 3D view into a rendering scene through SceneApiWrapper, either over a live
 * connection or into a file chosen by the path. Revit drives the export: Start opens the target,
 * then view, element, instance, link, material, polymesh, RPC and light callbacks arrive in nested
 * order, and Finish closes the target. Stacks of documents, elements and group counts follow that
 * nesting so that scene groups are ended in the order they were begun. Inside instances,
 * polymeshes are merged per material and normal layout and flushed when an instance begins or
 * ends; outside instances each polymesh is written at once. Each material is defined on first
 * sight and later referenced by a scene id, and an optional north rotation is applied to the
 * outermost group and to the camera.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Visual;
using System.Reflection;
using System.Windows;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB.Lighting;

namespace KeyShot9Exporter
{
    /// <summary>
    /// Export callbacks that Revit calls in a fixed nesting order; all scene state lives in the
    /// fields below and is kept balanced by paired begin and end callbacks.
    /// </summary>
    class KeyShotExportContext : IPhotoRenderContext
    {
        /// <summary>
        /// Starts with the exported document; OnLinkBegin pushes a linked document and OnLinkEnd
        /// pops it, so element and material lookups resolve in the document being walked.
        /// </summary>
        private Stack<Document> documentStack = new Stack<Document>(); //documentStack.Peek equals currentDocument

        //map to group objects defined by instances
        private Dictionary<int, int> instanceids = new Dictionary<int, int>();

        /// <summary>
        /// Geometry gathered inside an instance, keyed by scene material id and normal layout so
        /// that merged meshes never mix per-face normals with other layouts.
        /// </summary>
        private Dictionary<KeyValuePair<int, DistributionOfNormals>, PolyMesh> materialMeshMap = new Dictionary<KeyValuePair<int, DistributionOfNormals>, PolyMesh>();
        /// <summary>
        /// Maps a document and material integer id to the scene id that material was defined under,
        /// so each material is defined only once per export.
        /// </summary>
        private Dictionary<KeyValuePair<Document, int>, int> usedMaterials = new Dictionary<KeyValuePair<Document, int>, int>();

        /// <summary>
        /// Determines whether the export is inside an instance
        /// </summary>
        private bool inInstance;
        private bool isCancelled;
        private bool exportRpc;

        /// <summary>
        /// One entry per open instance: the number of category groups it opened, which
        /// OnInstanceEnd needs in order to close them plus the family group.
        /// </summary>
        private Stack<int> groupStack = new Stack<int>();
        /// <summary>
        /// Current group nesting depth; when it is zero the next group is the outermost one and
        /// receives the north transform.
        /// </summary>
        private int groupSize = 0;
        /// <summary>
        /// Empty selects a live connection, anything else a file written at that path; Start and
        /// Finish both branch on it.
        /// </summary>
        private string path = "";

        public uint CurrentPolymeshIndex { get; set; }
        private Stack<ElementId> elementStack = new Stack<ElementId>();
        /// <summary>
        /// Revit id of the material set by the latest OnMaterial; the scene itself uses
        /// currentSceneMaterialId.
        /// </summary>
        private ElementId currentMaterialId = ElementId.InvalidElementId;
        /// <summary>
        /// Scene id that following polymeshes are assigned to; starts at the invalid id value until
        /// OnMaterial runs.
        /// </summary>
        private int currentSceneMaterialId = ElementId.InvalidElementId.IntegerValue;
        private Dictionary<uint, ElementId> polymeshToMaterialId = new Dictionary<uint, ElementId>();
        /// <summary>
        /// When true, Start computes a rotation from the project position that is then applied to
        /// the outermost group and to the camera.
        /// </summary>
        private bool transformCompass = true;
        /// <summary>
        /// Identity unless the compass option is on, so with the option off addGroup and
        /// OnViewBegin leave coordinates unchanged.
        /// </summary>
        private Transform northTransform = Transform.Identity;

        /// <summary>
        /// Element whose callbacks are being handled; the invalid id when no element is open, which
        /// makes CurrentElement null and names empty.
        /// </summary>
        private ElementId CurrentElementId
        {
            get
            {
                return elementStack.Count <= 0 ? ElementId.InvalidElementId : elementStack.Peek();
            }
        }

        /// <summary>
        /// Never empty during an export, because the constructor pushes the host document and link
        /// callbacks push and pop in pairs.
        /// </summary>
        private Document currentDocument
        {
            get
            {
                return documentStack.Peek();
            }
        }

        /// <summary>
        /// Looked up in the current document, so inside a link it resolves against the linked
        /// model.
        /// </summary>
        private Autodesk.Revit.DB.Element CurrentElement
        {
            get
            {
                return currentDocument.GetElement(CurrentElementId);
            }
        }

        /// <summary>
        /// The host document is pushed here so currentDocument is usable in Start before any link
        /// is entered.
        /// </summary>
        public KeyShotExportContext(Document document, string path, bool exportRpc, bool transformCompass)
        {
            this.path = path;
            documentStack.Push(document);
            this.exportRpc = exportRpc;
            this.transformCompass = transformCompass;
        }

        /// <summary>
        /// Opens a scene group; only the outermost group gets the north transform, so nested groups
        /// inherit it instead of rotating again.
        /// </summary>
        void addGroup(string name)
        {
            SceneApiWrapper.beginGroup(name);
            if (groupSize == 0)
            {
                insertTransform(northTransform);
            }
            groupSize++;
        }
        /// <summary>
        /// Must pair with addGroup so that groupSize returns to zero and the next top-level group
        /// gets the north transform again.
        /// </summary>
        void endGroup()
        {
            SceneApiWrapper.endGroup();
            groupSize--;
        }


        /// <summary>
        /// Returning false stops the export before any geometry callbacks run.
        /// </summary>
        public bool Start()
        {
            // Cleared first so that a failed connection or file open leaves connected false, which
            // makes the callbacks that check it skip their work.
            SceneApiWrapper.connected = false;

            if (path == "")
            {
                StringBuilder errorString = new StringBuilder(200);
                int versionNumber = 9;
                // Asks for a connection accepting versions 9 to 10; the builder's capacity of 200
                // is passed as the size of the buffer that receives an error text.
                if (!SceneApiWrapper.connect(currentDocument.Title, versionNumber, (versionNumber + 1), errorString, errorString.Capacity))
                {
                    TaskDialog.Show("KeyShot Export", string.Concat("An error occured during connection to KeyShot: \n", errorString.ToString()));
                    return false;
                }
            }
            else
            {
                if (!SceneApiWrapper.openFile(path, currentDocument.Title))
                {
                    return false;
                }
            }
            // Resets per-export counters so a reused context starts from a clean polymesh index.
            CurrentPolymeshIndex = 0U;
            polymeshToMaterialId.Clear();
            SceneApiWrapper.connected = true;
            // Revit reports the project angle relative to true north; adding a quarter turn about
            // Z gives the rotation used for the whole scene.
            if (transformCompass)
            {
                ProjectPosition project = currentDocument.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
                northTransform = Transform.CreateRotation(XYZ.BasisZ, project.Angle + Math.PI / 2);
            }
            return true;
        }

        /// <summary>
        /// Closes whichever target Start opened, chosen by the same path test; nothing is closed
        /// when the connection never succeeded.
        /// </summary>
        public void Finish()
        {
            if (!SceneApiWrapper.connected)
            {
                return;
            }
            if (path == "")
            {
                SceneApiWrapper.disconnect();
            }
            else
            {
                SceneApiWrapper.closeFile();
            }
        }

        /// <summary>
        /// Inside an instance the mesh is buffered for insertMeshes; otherwise it is written right
        /// away as one triangle object.
        /// </summary>
        public void OnPolymesh(PolymeshTopology polymesh)
        {
            if (!SceneApiWrapper.connected)
            {
                return;
            }
            // Buffered meshes share one combined object per key, so indices from this polymesh are
            // shifted past vertices already stored under the same key.
            if (currentMaterialId != null && inInstance)
            {
                var key = new KeyValuePair<int, DistributionOfNormals>(currentSceneMaterialId, polymesh.DistributionOfNormals);
                if (!materialMeshMap.ContainsKey(key))
                {
                    materialMeshMap.Add(key, new PolyMesh());
                }
                PolyMesh mesh = materialMeshMap[key];
                // Example: if the buffer already holds 4 vertices, facet (0, 1, 2) of this
                // polymesh is stored as (4, 5, 6).
                var idOffset = mesh.vertices.Count;
                for (int i = 0; i < polymesh.NumberOfFacets; i++)
                {
                    PolymeshFacet facet = polymesh.GetFacet(i);
                    mesh.triangles.Add(facet.V1 + idOffset);
                    mesh.triangles.Add(facet.V2 + idOffset);
                    mesh.triangles.Add(facet.V3 + idOffset);
                }

                for (int i = 0; i < polymesh.NumberOfPoints; i++)
                {
                    XYZ point = polymesh.GetPoint(i);
                    mesh.vertices.Add(point);
                }
                // Normals are copied only for per-face normals; other layouts leave the normal
                // list untouched.
                if (polymesh.DistributionOfNormals == DistributionOfNormals.OnePerFace)
                {
                    for (int i = 0; i < polymesh.NumberOfNormals; i++)
                    {
                        XYZ normal = polymesh.GetNormal(i);
                        mesh.normals.Add(normal);
                    }
                }
                for (int i = 0; i < polymesh.NumberOfUVs; i++)
                {
                    UV uv = polymesh.GetUV(i);
                    mesh.uvs.Add(uv);
                }
                return;
            }
            // Loose geometry with a category is wrapped in a group named after the category,
            // opened before the object and closed after it.
            if (!inInstance && CurrentElement.Category != null)
            {
                addGroup(CurrentElement.Category.Name);
            }
            // Triangles are sent before the vertices they index; the wrapper receives the whole
            // object between begin and end.
            SceneApiWrapper.beginTriangleObject(GetCurrentElementName());
            for (int i = 0; i < polymesh.NumberOfFacets; i++)
            {
                PolymeshFacet polymeshFacet = polymesh.GetFacet(i);
                SceneApiWrapper.addTriangle(polymeshFacet.V1, polymeshFacet.V2, polymeshFacet.V3);
            }
            for (int i = 0; i < polymesh.NumberOfPoints; i++)
            {
                XYZ point = polymesh.GetPoint(i);
                SceneApiWrapper.addVertex((float)point.X, (float)point.Y, (float)point.Z);
            }
            if (polymesh.DistributionOfNormals == DistributionOfNormals.OnePerFace)
            {
                for (int i = 0; i < polymesh.NumberOfNormals; i++)
                {
                    XYZ normal = polymesh.GetNormal(i);
                    SceneApiWrapper.addNormal((float)normal.X, (float)normal.Y, (float)normal.Z);
                }
            }
            for (int i = 0; i < polymesh.NumberOfUVs; i++)
            {
                UV uv = polymesh.GetUV(i);
                SceneApiWrapper.addUV((float)uv.U, (float)uv.V);
            }
            // The material is referenced by its scene id, which must match the id passed to the
            // set* call in addMaterial.
            SceneApiWrapper.setMaterial(currentSceneMaterialId);
            SceneApiWrapper.endTriangleObject();
            // Same test as above, so the group is closed only when it was opened.
            if (!inInstance && CurrentElement.Category != null)
            {
                endGroup();
            }
        }

        /// <summary>
        /// Empty when no element is open or the id is not found in the current document.
        /// </summary>
        private string GetCurrentElementName()
        {
            Element element = CurrentElement;
            if (element != null)
            {
                return element.Name;
            }
            return "";
        }

        /// <summary>
        /// Sets the material for the polymeshes that follow and defines it in the scene the first
        /// time its document and id pair is seen.
        /// </summary>
        public void OnMaterial(MaterialNode node)
        {
            currentMaterialId = node.MaterialId;
            // Each material is defined once per export and document, as a linked model's ids can
            // repeat the host's. Later nodes only switch the current material, and polymeshes
            // reference the material already defined. A material keeps its integer id as scene id
            // unless another document's material took it; then it gets a free one below -1.
            var key = new KeyValuePair<Document, int>(currentDocument, currentMaterialId.IntegerValue);
            if (usedMaterials.TryGetValue(key, out currentSceneMaterialId))
            {
                return;
            }
            // Example: host material 500 takes scene id 500; a linked material also numbered 500
            // finds 500 already used and, with three entries recorded, gets -2 - 3 = -5.
            currentSceneMaterialId = usedMaterials.ContainsValue(key.Value) ? -2 - usedMaterials.Count : key.Value;
            // A node id that is not a Material gives null, and addMaterial then defines nothing,
            // yet the scene id is still recorded below.
            Material mat = currentDocument.GetElement(currentMaterialId) as Material;
            addMaterial(mat);
            // Recorded after addMaterial, which reads currentSceneMaterialId to name the scene
            // material.
            usedMaterials.Add(key, currentSceneMaterialId);
        }

        /// <summary>
        /// Returns an empty string when the id does not resolve to a Material in the current
        /// document.
        /// </summary>
        private string GetMaterialName(ElementId materialId)
        {
            Material material = currentDocument.GetElement(materialId) as Material;
            if (material != null)
            {
                return material.Name;
            }
            return "";
        }

        /// <summary>
        /// True only when the id resolves to a Material in the current document.
        /// </summary>
        private bool IsMaterialValid(ElementId materialId)
        {
            var element = currentDocument.GetElement(materialId);
            if (element is Material)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Revit polls this between callbacks; returning true stops the export.
        /// </summary>
        public bool IsCanceled()
        {
            return isCancelled;
        }

        /// <summary>
        /// RPC content is replaced by two crossed vertical quads sized from the element's bounding
        /// box, inside a group named after the element.
        /// </summary>
        public void OnRPC(RPCNode node)
        {
            if (!exportRpc) return;
            addGroup(GetCurrentElementName());
            // The node transform is applied before the bounding box transform, both inside the
            // group just opened.
            insertTransform(node.GetTransform());
            BoundingBoxXYZ boundingBox = CurrentElement.get_BoundingBox(null);
            insertTransform(boundingBox.Transform);
            // Half extents, so each quad is centred on the origin; height is the full Z extent.
            // Example: a 2 by 4 by 3 box gives quads from x -1 to 1 and y -2 to 2, each 3 high.
            float sizeX = 0.5f * (float)(boundingBox.Max.X - boundingBox.Min.X);
            float sizeY = 0.5f * (float)(boundingBox.Max.Y - boundingBox.Min.Y);
            float sizeZ = (float)(boundingBox.Max.Z - boundingBox.Min.Z);

            SceneApiWrapper.beginTriangleObject(node.NodeName);
            // Vertices 0 to 3 form the quad in the XZ plane; the two triangles share the edge
            // between vertices 1 and 2.
            SceneApiWrapper.addTriangle(0, 1, 2);
            SceneApiWrapper.addTriangle(2, 1, 3);
            SceneApiWrapper.addVertex(-sizeX, 0, 0);
            SceneApiWrapper.addVertex(sizeX, 0, 0);
            SceneApiWrapper.addVertex(-sizeX, 0, sizeZ);
            SceneApiWrapper.addVertex(sizeX, 0, sizeZ);
            // Indices 4 to 7 continue within the same object, so this YZ quad uses the next four
            // vertices.
            SceneApiWrapper.addTriangle(4, 5, 6);
            SceneApiWrapper.addTriangle(6, 5, 7);
            SceneApiWrapper.addVertex(0, -sizeY, 0);
            SceneApiWrapper.addVertex(0, sizeY, 0);
            SceneApiWrapper.addVertex(0, -sizeY, sizeZ);
            SceneApiWrapper.addVertex(0, sizeY, sizeZ);
            SceneApiWrapper.endTriangleObject();
            // Closes the group opened at the start of this method.
            endGroup();
        }

        /// <summary>
        /// Sends the view's camera to the scene; skips the view entirely when Start did not
        /// connect.
        /// </summary>
        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            if (!SceneApiWrapper.connected)
            {
                return RenderNodeAction.Skip;
            }

            View3D view = currentDocument.GetElement(node.ViewId) as View3D;
            string viewname = view.Title;
            var orient = view.GetOrientation();
            var cameraInfo = node.GetCameraInfo();
            bool perspective = cameraInfo.IsPespective;

            var render = view.GetRenderingSettings();
            var bg = render.BackgroundStyle;
            var sun = view.SunAndShadowSettings;

            // Width over height of the view extents, used to scale the vertical angles.
            var aspect = cameraInfo.HorizontalExtent / cameraInfo.VerticalExtent;
            float[] FOV = new float[4];
            // Each entry is the arctangent of half an extent, shifted by the view offset, over the
            // target distance. Example: extent 2, offset 0, distance 1 gives atan(1) = 0.785
            // radians.
            FOV[0] = (float)(Math.Atan((cameraInfo.HorizontalExtent - cameraInfo.RightOffset * 2) * 0.5 / cameraInfo.TargetDistance)); //left
            FOV[1] = (float)(Math.Atan((cameraInfo.VerticalExtent + cameraInfo.UpOffset * 2) * aspect * (0.5 / cameraInfo.TargetDistance))); //top
            FOV[2] = (float)(Math.Atan((cameraInfo.HorizontalExtent + cameraInfo.RightOffset * 2) * (0.5 / cameraInfo.TargetDistance))); //right
            FOV[3] = (float)(Math.Atan((cameraInfo.VerticalExtent - cameraInfo.UpOffset * 2) * aspect * (0.5 / cameraInfo.TargetDistance))); //bottom

            // Dividing by a quarter turn and scaling by 90 converts radians to degrees, so 0.785
            // radians becomes 45.
            for (int i = 0; i < FOV.Length; i++)
            {
                FOV[i] = (FOV[i] / (float)(Math.PI / 2)) * 0.5f * 180.0f;
            }

            // The same north rotation applied to the outermost group is applied to the camera so
            // both stay aligned.
            Autodesk.Revit.DB.XYZ eye = northTransform.OfPoint(orient.EyePosition);
            Autodesk.Revit.DB.XYZ front = northTransform.OfVector(orient.ForwardDirection);
            Autodesk.Revit.DB.XYZ up = northTransform.OfVector(orient.UpDirection);
            SceneApiWrapper.setCamera(
               (float)eye.X,
               (float)eye.Y,
               (float)eye.Z,
               (float)front.X,
               (float)front.Y,
               (float)front.Z,
               (float)up.X,
               (float)up.Y,
               (float)up.Z,
               !perspective,
               FOV
           );
            // Proceed lets Revit walk the view's elements.
            return RenderNodeAction.Proceed;
        }

        public void OnViewEnd(ElementId elementId)
        {
        }

        /// <summary>
        /// Pushed so polymesh, instance, light and RPC callbacks can find the element they belong
        /// to.
        /// </summary>
        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            elementStack.Push(elementId);
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Pops the entry pushed by OnElementBegin.
        /// </summary>
        public void OnElementEnd(ElementId elementId)
        {
            elementStack.Pop();
        }

        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            return RenderNodeAction.Proceed;
        }

        public void OnFaceEnd(FaceNode node)
        {
        }

        /// <summary>
        /// Flushes buffered geometry into the enclosing group, then opens category groups, a family
        /// group and the instance transform for this instance.
        /// </summary>
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            if (!SceneApiWrapper.connected)
            {
                return RenderNodeAction.Skip;
            }
            // Meshes gathered so far belong to the enclosing instance and must be written before
            // the new groups open.
            insertMeshes();
            inInstance = true;

            ElementId symbolId = node.GetSymbolId();
            // Counts how many times each symbol id has begun an instance.
            if (instanceids.ContainsKey(symbolId.IntegerValue))
            {
                instanceids[symbolId.IntegerValue] = instanceids[symbolId.IntegerValue] + 1;
            }
            else
            {
                instanceids.Add(symbolId.IntegerValue, 1);
            }
            FamilySymbol symbol = currentDocument.GetElement(symbolId) as FamilySymbol;

            // Walking parents pushes the leaf category first, so popping opens groups from the
            // root category down to the leaf.
            var cats = new Stack<Category>();
            var cat = CurrentElement.Category;
            while (cat != null)
            {
                cats.Push(cat);
                cat = cat.Parent;
            }

            // Stores how many category groups are opened; OnInstanceEnd closes that many plus one.
            groupStack.Push(cats.Count);
            while (cats.Count > 0)
            {
                cat = cats.Pop();
                addGroup(cat.Name);
            }
            // The extra group uses the family name when the symbol is a FamilySymbol, else the
            // element name.
            if (symbol != null)
                addGroup(symbol.FamilyName);
            else
                addGroup(GetCurrentElementName());
            // The instance transform goes into the innermost group, so it applies to the
            // instance's geometry.
            insertTransform(node.GetTransform());
            return RenderNodeAction.Proceed;
        }
        /// <summary>
        /// Emits basis X, Y and Z, each padded with 0, then the origin padded with 1, as a 16-value
        /// transform for the wrapper.
        /// </summary>
        private void insertTransform(Transform trans)
        {
            double[] transform = new double[] { trans.BasisX[0], trans.BasisX[1], trans.BasisX[2], 0,
                    trans.BasisY[0], trans.BasisY[1], trans.BasisY[2], 0,
                    trans.BasisZ[0], trans.BasisZ[1], trans.BasisZ[2], 0,

                    trans.Origin[0], trans.Origin[1], trans.Origin[2], 1};

            SceneApiWrapper.transform(transform);

        }

        /// <summary>
        /// Writes one triangle object per buffered key, named after the current element, then
        /// clears the buffer.
        /// </summary>
        private void insertMeshes()
        {
            foreach (var entry in materialMeshMap)
            {
                var mesh = entry.Value;
                SceneApiWrapper.beginTriangleObject(GetCurrentElementName());
                // Triangles are stored flat, so each step of three reads one facet.
                for (int i = 0; i < mesh.triangles.Count; i += 3)
                {
                    SceneApiWrapper.addTriangle(mesh.triangles[i], mesh.triangles[i + 1], mesh.triangles[i + 2]);
                }
                for (int i = 0; i < mesh.vertices.Count; i++)
                {
                    XYZ point = mesh.vertices[i];
                    SceneApiWrapper.addVertex((float)point.X, (float)point.Y, (float)point.Z);
                }
                for (int i = 0; i < mesh.normals.Count; i++)
                {
                    XYZ normal = mesh.normals[i];
                    SceneApiWrapper.addNormal((float)normal.X, (float)normal.Y, (float)normal.Z);
                }
                for (int i = 0; i < mesh.uvs.Count; i++)
                {
                    UV uv = mesh.uvs[i];
                    SceneApiWrapper.addUV((float)uv.U, (float)uv.V);
                }

                // The key's first part is the scene material id stored when the mesh was buffered.
                int id = entry.Key.Key;
                SceneApiWrapper.setMaterial(id);
                SceneApiWrapper.endTriangleObject();
            }
            // Cleared so the next instance starts with empty buffers.
            materialMeshMap.Clear();
        }

        /// <summary>
        /// Defines a scene material under currentSceneMaterialId, choosing the scene type from
        /// emissive luminance and the material class.
        /// </summary>
        private void addMaterial(Material mat)
        {
            if (mat == null)
            {
                return;
            }

            double luminance = 0.0;
            // The appearance asset is read only to find a self-illumination luminance.
            ElementId renderAppearanceId = mat.AppearanceAssetId;
            AppearanceAssetElement assetElement = currentDocument.GetElement(renderAppearanceId) as AppearanceAssetElement;
            if (assetElement != null)
            {
                Asset renderingAsset = assetElement.GetRenderingAsset();
                // An empty rendering asset is replaced by the library appearance asset with the
                // same name; when several match, the last one found is used.
                if (renderingAsset.Size == 0)
                {
                    foreach (Asset entry in currentDocument.Application.GetAssets(AssetType.Appearance))
                    {
                        if (entry.Name == renderingAsset.Name)
                        {
                            renderingAsset = entry;
                        }
                    }
                }
                List<AssetProperty> props = new List<AssetProperty>();
                for (int i = 0; i < renderingAsset.Size; i++)
                {
                    AssetProperty prop = renderingAsset.Get(i);
                    props.Add(prop);
                    if (prop.Name == "generic_self_illum_color_temperature")
                    {
                        var valueUntyped = prop.GetType().GetProperty("Value");
                        if (prop is AssetPropertyDouble)
                        {
                            double temp = (double)valueUntyped.GetValue(prop);
                        }
                        else if (prop is AssetPropertyFloat)
                        {
                            float temp = (float)valueUntyped.GetValue(prop);
                        }
                    }
                    else if (prop.Name == "generic_self_illum_luminance")
                    {
                        // The Value property is read by reflection because it may be a double or a
                        // float property.
                        var valueUntyped = prop.GetType().GetProperty("Value");
                        if (prop is AssetPropertyDouble)
                        {
                            luminance = (double)valueUntyped.GetValue(prop);
                        }
                        else if (prop is AssetPropertyFloat)
                        {
                            luminance = (float)valueUntyped.GetValue(prop);
                        }
                    }
                }
            }

            // Falls back to a mid grey of 180 on each channel when the material has no valid
            // color.
            Autodesk.Revit.DB.Color color = mat.Color.IsValid ? mat.Color : new Autodesk.Revit.DB.Color(180, 180, 180);

            // build material from parameters
            if (luminance > 0)
            {
                // Any positive luminance makes the material emissive regardless of its class.
                SceneApiWrapper.setEmissive(currentSceneMaterialId, mat.Name);
            }
            else if (mat.MaterialClass == "Metal")
            {
                SceneApiWrapper.setMetal(currentSceneMaterialId, mat.Name, color.Red / 255.0f, color.Green / 255.0f, color.Blue / 255.0f);
            }
            else if (mat.MaterialClass == "Plastic")
            {
                SceneApiWrapper.setPlastic(currentSceneMaterialId, mat.Name, color.Red / 255.0f, color.Green / 255.0f, color.Blue / 255.0f);
            }
            else if (mat.MaterialClass == "Glass")
            {
                // Glass is defined white, ignoring the material color.
                SceneApiWrapper.setGlass(currentSceneMaterialId, mat.Name, 1, 1, 1);
            }
            else if (mat.MaterialClass == "Concrete")
            {
                SceneApiWrapper.setDiffuse(currentSceneMaterialId, mat.Name, color.Red / 255.0f, color.Green / 255.0f, color.Blue / 255.0f);
            }
            else if (mat.MaterialClass == "Miscellaneous")
            {
                SceneApiWrapper.setDiffuse(currentSceneMaterialId, mat.Name, color.Red / 255.0f, color.Green / 255.0f, color.Blue / 255.0f);
            }
            else if (mat.MaterialClass == "Wood")
            {
                SceneApiWrapper.setDiffuse(currentSceneMaterialId, mat.Name, color.Red / 255.0f, color.Green / 255.0f, color.Blue / 255.0f);
            }
            else if (mat.MaterialClass == "Paint")
            {
                SceneApiWrapper.setDiffuse(currentSceneMaterialId, mat.Name, color.Red / 255.0f, color.Green / 255.0f, color.Blue / 255.0f);
            }
            else if (mat.MaterialClass == "Stone")
            {
                SceneApiWrapper.setDiffuse(currentSceneMaterialId, mat.Name, color.Red / 255.0f, color.Green / 255.0f, color.Blue / 255.0f);
            }
            else if (mat.MaterialClass == "Leather")
            {
                // Leather uses the same plastic type as the Plastic class.
                SceneApiWrapper.setPlastic(currentSceneMaterialId, mat.Name, color.Red / 255.0f, color.Green / 255.0f, color.Blue / 255.0f);
            }
            else if (mat.MaterialClass == "Ceramic")
            {
                SceneApiWrapper.setDiffuse(currentSceneMaterialId, mat.Name, color.Red / 255.0f, color.Green / 255.0f, color.Blue / 255.0f);
            }
            else if (mat.MaterialClass == "Fabric")
            {
                SceneApiWrapper.setDiffuse(currentSceneMaterialId, mat.Name, color.Red / 255.0f, color.Green / 255.0f, color.Blue / 255.0f);
            }
            else
            {
                // Classes not matched above, along with Concrete, Miscellaneous, Wood, Paint,
                // Stone, Ceramic and Fabric, become diffuse with the material color scaled to 0 to
                // 1.
                SceneApiWrapper.setDiffuse(currentSceneMaterialId, mat.Name, color.Red / 255.0f, color.Green / 255.0f, color.Blue / 255.0f);
            }
        }

        /// <summary>
        /// Flushes geometry buffered in this instance, then closes the groups that OnInstanceBegin
        /// opened.
        /// </summary>
        public void OnInstanceEnd(InstanceNode node)
        {
            if (!SceneApiWrapper.connected)
            {
                return;
            }
            insertMeshes();
            // One more than the stored count, to close the family or element group as well as the
            // category groups.
            int numToPop = groupStack.Pop() + 1;
            for (int i = 0; i < numToPop; i++)
            {
                endGroup();
            }
            // Still true while an enclosing instance is open, so its later polymeshes keep being
            // buffered.
            inInstance = groupStack.Count > 0;
        }

        /// <summary>
        /// Opens a group for the link and enters the linked document for element and material
        /// lookups.
        /// </summary>
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // The group name is read before the linked document is pushed, so it comes from the
            // link instance element.
            addGroup(GetCurrentElementName());
            documentStack.Push(node.GetDocument());
            insertTransform(node.GetTransform());
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Closes in the reverse order of OnLinkBegin.
        /// </summary>
        public void OnLinkEnd(LinkNode node)
        {
            endGroup();
            documentStack.Pop();
        }
        /// <summary>
        /// 40 sample wavelengths in metres, from 380 to 770 nanometres in 10 nanometre steps,
        /// indexed together with the three weight tables below.
        /// </summary>
        private readonly double[] lux_spectral_wavelength = new double[]
        {
             380.0e-9, 390.0e-9, 400.0e-9, 410.0e-9, 420.0e-9, 430.0e-9, 440.0e-9, 450.0e-9, 460.0e-9,
             470.0e-9, 480.0e-9, 490.0e-9, 500.0e-9, 510.0e-9, 520.0e-9, 530.0e-9, 540.0e-9, 550.0e-9,
             560.0e-9, 570.0e-9, 580.0e-9, 590.0e-9, 600.0e-9, 610.0e-9, 620.0e-9, 630.0e-9, 640.0e-9,
             650.0e-9, 660.0e-9, 670.0e-9, 680.0e-9, 690.0e-9, 700.0e-9, 710.0e-9, 720.0e-9, 730.0e-9,
             740.0e-9, 750.0e-9, 760.0e-9, 770.0e-9
        };

        /// <summary>
        /// Per-wavelength X weights; this table and the Y and Z tables each have 40 entries,
        /// matching the sample loop.
        /// </summary>
        private readonly double[] lux_spectral_x = new double[]
        {
             0.0014, 0.0042, 0.0143, 0.0435, 0.1344, 0.2839, 0.3483,
             0.3362, 0.2908, 0.1954, 0.0956, 0.0320, 0.0049, 0.0093,
             0.0633, 0.1655, 0.2904, 0.4334, 0.5945, 0.7621, 0.9163,
             1.0263, 1.0622, 1.0026, 0.8544, 0.6424, 0.4479, 0.2835,
             0.1649, 0.0874, 0.0468, 0.0227, 0.0114, 0.0058, 0.0029,
             0.0014, 0.0007, 0.0003, 0.0002, 0.0001
        };
        private readonly double[] lux_spectral_y = new double[]
        {
             0, 0.0001, 0.0004, 0.0012, 0.0040, 0.0116, 0.0230,
             0.0380, 0.0600, 0.0910, 0.1390, 0.2080, 0.3230, 0.5030,
             0.7100, 0.8620, 0.9540, 0.9950, 0.9950, 0.9520, 0.8700,
             0.7570, 0.6310, 0.5030, 0.3810, 0.2650, 0.1750, 0.1070,
             0.0610, 0.0320, 0.0170, 0.0082, 0.0041, 0.0021, 0.0010,
             0.0005, 0.0002, 0.0001, 0.0001, 0.0000
        };
        private readonly double[] lux_spectral_z = new double[]
        {
             0.0065, 0.0201, 0.0679, 0.2074, 0.6456, 1.3856, 1.7471,
             1.7721, 1.6692, 1.2876, 0.8310, 0.4652, 0.2720, 0.1582,
             0.0782, 0.0422, 0.0203, 0.0087, 0.0039, 0.0021, 0.0017,
             0.0011, 0.0008, 0.0003, 0.0002, 0.0000, 0.0000, 0.0000,
             0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000,
             0.0000, 0.0000, 0.0000, 0.0000, 0.0000
        };

#pragma warning disable 649

        /// <summary>
        /// Planck's law: spectral radiance of a black body at a wavelength in metres and a
        /// temperature in kelvin, using the first and second radiation constants.
        /// </summary>
        private double lux_eval_blackbody(double wavelength, double T)
        {
            return 3.741832e-16 * Math.Pow(wavelength, -5) / (Math.Exp(0.01438786 / (T * wavelength)) - 1.0);
        }

        /// <summary>
        /// Weights the blackbody spectrum by the three tables and normalizes the sums to
        /// chromaticity values that add to 1.
        /// </summary>
        private void lux_temperature_to_xyz(double T, ref double[] xyz)
        {
            double X = 0.0;
            double Y = 0.0;
            double Z = 0.0;
            // The loop bound of 40 equals the length of every table.
            for (int i = 0; i < 40; ++i)
            {
                double wavelength = lux_spectral_wavelength[i];
                double blackbody = lux_eval_blackbody(wavelength, T);
                X += lux_spectral_x[i] * blackbody;
                Y += lux_spectral_y[i] * blackbody;
                Z += lux_spectral_z[i] * blackbody;
            }
            // When every sample is zero the sums stay unnormalized and zero.
            double total = X + Y + Z;
            if (total > 0)
            {
                total = 1.0 / total;
                X *= total;
                Y *= total;
                Z *= total;
            }

            xyz[0] = X;
            xyz[1] = Y;
            xyz[2] = Z;
        }
        /// <summary>
        /// Converts a color temperature to display RGB: chromaticity from the spectrum, then XYZ,
        /// then linear sRGB, then sRGB gamma encoding.
        /// </summary>
        void getLightColor(ref float[] rgb,double kelvin)
        {
            double[] xyz = new double[3];
            lux_temperature_to_xyz(kelvin, ref xyz);
            double[] dstColor = new double[3];

            // Fixes luminance at 50, so X and Z follow from the chromaticity as x·50/y and (1 - x
            // - y)·50/y.
            double val = 50.0;
            dstColor[0] = xyz[0] * val / xyz[1];
            dstColor[1] = val;
            dstColor[2] = ((1 - xyz[0]) - xyz[1]) * val / xyz[1];


            double R = dstColor[0] / 100;
            double G = dstColor[1] / 100;
            double B = dstColor[2] / 100;
            // Dividing by 100 gives Y = 0.5 before the standard XYZ to linear sRGB matrix is
            // applied.
            double currentRed = R * 3.240479 + G * (-1.53715) + B * (-0.498535);
            double currentGreen = R * (-0.969256) + G * 1.875992 + B * 0.041556;
            double currentBlue = R * 0.055648 + G * (-0.204043) + B * 1.057311;


            // The sRGB transfer curve: above 0.0031308 a power of 1/2.4 with scale and offset,
            // otherwise a linear factor of 12.92.
            if (currentRed > 0.0031308)
            {
                currentRed = 1.055 * Math.Pow(currentRed, 0.41666666666666663) - 0.055;
            }
            else
            {
                currentRed = currentRed * 12.92;
            }
            if (currentGreen > 0.0031308)
            {
                currentGreen = 1.055 * Math.Pow(currentGreen, 0.41666666666666663) - 0.055;
            }
            else
            {
                currentGreen = currentGreen * 12.92;
            }
            if (currentBlue > 0.0031308)
            {
                currentBlue = 1.055 * Math.Pow(currentBlue, 0.41666666666666663) - 0.055;
            }
            else
            {
                currentBlue = currentBlue * 12.92;
            }
            // Channels are capped at 1 only; no lower cap is applied.
            currentRed = Math.Min(currentRed, 1.0);
            currentGreen = Math.Min(currentGreen, 1.0);
            currentBlue = Math.Min(currentBlue, 1.0);

            rgb[0] = (float)currentRed;
            rgb[1] = (float)currentGreen;
            rgb[2] = (float)currentBlue;
        }

        /// <summary>
        /// Adds the light inside a group named after the element, either as an IES light from
        /// cached profile data or as a shape-based light.
        /// </summary>
        public void OnLight(LightNode node)
        {
            addGroup(GetCurrentElementName());
            try
            {
                // The light type is resolved from the current element in the current document.
                LightType light = LightType.GetLightTypeFromInstance(currentDocument, CurrentElement.Id);
                LightShape shape = light.GetLightShape();
                InitialIntensity intensity = light.GetInitialIntensity();
                LightDistribution distribution = light.GetLightDistribution();
                insertTransform(node.GetTransform());
                float[] rgb = new float[3];
                var temperature = light.GetInitialColor().TemperatureValue;
                // The color is computed before the shape branches, but only the point light uses
                // it.
                getLightColor(ref rgb, temperature);

                // An IES light is used only when the asset holds cached profile data and the
                // resulting file path stays inside the target folder.
                if (distribution is PhotometricWebLightDistribution)
                {
                    string photometricWebFile = (distribution as PhotometricWebLightDistribution).PhotometricWebFile;
                    Autodesk.Revit.DB.Visual.Asset asset = node.GetAsset();
                    AssetPropertyString cacheString = asset.FindByName("lightProfileCacheData") as AssetPropertyString;
                    if (cacheString != null)
                    {
                        // The cached profile text is written out as UTF-8 bytes.
                        var bytes = Encoding.UTF8.GetBytes(cacheString.Value);
                        // Reads the scene resource folder from the registry with an empty default;
                        // profiles go to its textures subfolder.
                        var dir = (String)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Telbelix\\KeyShot 9", "ResourceFolder", "");
                        dir += "/textures/";
                        string iesPath = dir + photometricWebFile;
                        // Both paths are made absolute so a file name containing parent references
                        // cannot write outside the textures folder.
                        if (System.IO.Path.GetFullPath(iesPath).StartsWith(System.IO.Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
                        {
                            System.IO.File.WriteAllBytes(iesPath, bytes);
                            SceneApiWrapper.addIesLight(GetCurrentElementName(), iesPath);
                            endGroup();
                            return;
                        }
                    }

                }
                if (shape is CircleLightShape)
                {
                    double diameter = (shape as CircleLightShape).EmitDiameter;
                }
                if (shape is RectangleLightShape)
                {
                    // A rectangular emitter is sent as a line light with its emit length and
                    // width.
                    double length = (shape as RectangleLightShape).EmitLength;
                    double width = (shape as RectangleLightShape).EmitWidth;
                    float intensityLux = (float)intensity.InitialIntensityValue;
                    SceneApiWrapper.addLineLight(GetCurrentElementName(), intensityLux, (float)length, (float)width);
                }
                // Only the point light receives the color computed from the temperature.
                if (shape is PointLightShape)
                {
                    SceneApiWrapper.addPointLight(GetCurrentElementName(), (float)intensity.InitialIntensityValue,rgb);
                }
                if (shape is LineLightShape)
                {
                    float intensityLux = (float)intensity.InitialIntensityValue;
                    // Line lights have their intensity multiplied by 4 and are given a width of
                    // 1e-5.
                    intensityLux = intensityLux * 4;
                    SceneApiWrapper.addLineLight(GetCurrentElementName(), intensityLux, (float)(shape as LineLightShape).EmitLength,1e-5f);
                }
                endGroup();
            }
            catch (Exception)
            {
                // Any failure still closes the group opened at the start, keeping group nesting
                // balanced.
                endGroup();
            }
        }
#pragma warning restore 649
    }
    /// <summary>
    /// Buffer for merged instance geometry: triangles holds vertex indices in groups of three, and
    /// normals and uvs are appended in the order they arrive.
    /// </summary>
    public class PolyMesh
    {
        public List<Autodesk.Revit.DB.XYZ> vertices = new List<Autodesk.Revit.DB.XYZ>();
        public List<int> triangles = new List<int>();
        public List<Autodesk.Revit.DB.XYZ> normals = new List<Autodesk.Revit.DB.XYZ>();
        public List<Autodesk.Revit.DB.UV> uvs = new List<Autodesk.Revit.DB.UV>();
    }
}
