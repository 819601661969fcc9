/* Stand-in of the renderer's native scene API (the renderer is not rebuilt here). It plays a
 * renderer of version 9 and writes one text line per call that it receives: the call's name and
 * its arguments, separated by spaces. openFile writes into the scene file; connect writes into the
 * file named by SCENEAPI_LIVE, which plays the running renderer. While nothing is open, calls
 * write nothing. Built by gcc into libSceneApi.so. */
#include <stdio.h>
#include <stdlib.h>

#define VERSION 9
#define LINE(...) do { if (out) { fprintf(out, __VA_ARGS__); fputc('\n', out); } } while (0)

static FILE *out;

int openFile(const char *path, const char *title)
{
    out = fopen(path, "w");
    LINE("openFile %s %s", path, title);
    return out != NULL;
}

void closeFile(void)
{
    LINE("closeFile");
    if (out) fclose(out);
    out = NULL;
}

int connect(const char *title, int major, int upper, char *error, int capacity)
{
    const char *live = getenv("SCENEAPI_LIVE");
    if (live == NULL) {
        snprintf(error, capacity, "no renderer is running (SCENEAPI_LIVE is not set)");
        return 0;
    }
    if (VERSION < major || VERSION >= upper) {
        snprintf(error, capacity, "the running renderer is version %d, not in [%d, %d)", VERSION, major, upper);
        return 0;
    }
    out = fopen(live, "w");
    if (out == NULL) {
        snprintf(error, capacity, "cannot write %s", live);
        return 0;
    }
    LINE("connect %s %d %d", title, major, upper);
    return 1;
}

void disconnect(void)
{
    LINE("disconnect");
    if (out) fclose(out);
    out = NULL;
}

void beginGroup(const char *name) { LINE("beginGroup %s", name); }
void endGroup(void) { LINE("endGroup"); }

void transform(const double *m)
{
    LINE("transform %g %g %g %g %g %g %g %g %g %g %g %g %g %g %g %g", m[0], m[1], m[2], m[3], m[4], m[5],
         m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
}

void beginTriangleObject(const char *name) { LINE("beginTriangleObject %s", name); }
void addTriangle(int a, int b, int c) { LINE("addTriangle %d %d %d", a, b, c); }
void addVertex(float x, float y, float z) { LINE("addVertex %g %g %g", x, y, z); }
void addNormal(float x, float y, float z) { LINE("addNormal %g %g %g", x, y, z); }
void addUV(float u, float v) { LINE("addUV %g %g", u, v); }
void setMaterial(int id) { LINE("setMaterial %d", id); }
void endTriangleObject(void) { LINE("endTriangleObject"); }

void setCamera(float ex, float ey, float ez, float fx, float fy, float fz, float ux, float uy, float uz,
               int orthographic, const float *fov)
{
    LINE("setCamera %g %g %g %g %g %g %g %g %g %d %g %g %g %g", ex, ey, ez, fx, fy, fz, ux, uy, uz,
         orthographic, fov[0], fov[1], fov[2], fov[3]);
}

void setEmissive(int id, const char *name) { LINE("setEmissive %d %s", id, name); }
void setMetal(int id, const char *name, float r, float g, float b) { LINE("setMetal %d %s %g %g %g", id, name, r, g, b); }
void setPlastic(int id, const char *name, float r, float g, float b) { LINE("setPlastic %d %s %g %g %g", id, name, r, g, b); }
void setGlass(int id, const char *name, float r, float g, float b) { LINE("setGlass %d %s %g %g %g", id, name, r, g, b); }
void setDiffuse(int id, const char *name, float r, float g, float b) { LINE("setDiffuse %d %s %g %g %g", id, name, r, g, b); }

void addIesLight(const char *name, const char *path) { LINE("addIesLight %s %s", name, path); }
void addLineLight(const char *name, float intensity, float length, float width)
{
    LINE("addLineLight %s %g %g %g", name, intensity, length, width);
}
void addPointLight(const char *name, float intensity, const float *rgb)
{
    LINE("addPointLight %s %g %g %g %g", name, intensity, rgb[0], rgb[1], rgb[2]);
}
