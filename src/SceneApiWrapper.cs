using System.Runtime.InteropServices;
using System.Text;

namespace KeyShot9Exporter
{
    /// <summary>
    /// The renderer's native scene API, one entry point per call that the export context makes.
    /// connected is set by the context once the connection or the scene file is open.
    /// </summary>
    static class SceneApiWrapper
    {
        /// <summary>
        /// Static, so it outlives one export. The tests read it afterwards to tell whether a file
        /// or connection was opened.
        /// </summary>
        public static bool connected;

        /// <summary>
        /// With the default marshalling, bool travels as a four-byte BOOL and strings as ANSI. The
        /// StringBuilder's capacity should be at least errorCapacity, the room the native side is
        /// told it may fill.
        /// </summary>
        [DllImport("SceneApi")] public static extern bool connect(string title, int majorVersion, int upperVersion, StringBuilder error, int errorCapacity);
        [DllImport("SceneApi")] public static extern void disconnect();
        [DllImport("SceneApi")] public static extern bool openFile(string path, string title);
        [DllImport("SceneApi")] public static extern void closeFile();

        [DllImport("SceneApi")] public static extern void beginGroup(string name);
        [DllImport("SceneApi")] public static extern void endGroup();
        /// <summary>
        /// Sixteen values. The tests show a translation by (5,0,0) sent as 1 0 0 0 0 1 0 0 0 0 1 0
        /// 5 0 0 1, with the offset in places thirteen to fifteen.
        /// </summary>
        [DllImport("SceneApi")] public static extern void transform(double[] matrix);

        [DllImport("SceneApi")] public static extern void beginTriangleObject(string name);
        /// <summary>
        /// Indices count from 0 within the current triangle object. The tests show them sent before
        /// the vertices they name.
        /// </summary>
        [DllImport("SceneApi")] public static extern void addTriangle(int v1, int v2, int v3);
        [DllImport("SceneApi")] public static extern void addVertex(float x, float y, float z);
        [DllImport("SceneApi")] public static extern void addNormal(float x, float y, float z);
        [DllImport("SceneApi")] public static extern void addUV(float u, float v);
        [DllImport("SceneApi")] public static extern void setMaterial(int materialId);
        [DllImport("SceneApi")] public static extern void endTriangleObject();

        /// <summary>
        /// No length travels with fov, so the native side must assume how many values it holds.
        /// </summary>
        [DllImport("SceneApi")] public static extern void setCamera(float eyeX, float eyeY, float eyeZ, float forwardX, float forwardY, float forwardZ, float upX, float upY, float upZ, bool orthographic, float[] fov);

        [DllImport("SceneApi")] public static extern void setEmissive(int materialId, string name);
        [DllImport("SceneApi")] public static extern void setMetal(int materialId, string name, float red, float green, float blue);
        [DllImport("SceneApi")] public static extern void setPlastic(int materialId, string name, float red, float green, float blue);
        [DllImport("SceneApi")] public static extern void setGlass(int materialId, string name, float red, float green, float blue);
        [DllImport("SceneApi")] public static extern void setDiffuse(int materialId, string name, float red, float green, float blue);

        [DllImport("SceneApi")] public static extern void addIesLight(string name, string path);
        [DllImport("SceneApi")] public static extern void addLineLight(string name, float intensity, float length, float width);
        [DllImport("SceneApi")] public static extern void addPointLight(string name, float intensity, float[] rgb);
    }
}
