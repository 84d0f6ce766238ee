/*
 * Builds a sky dome of star meshes on a unit sphere and keeps it in step with the game's clock.
 * Create picks the drawing camera and layer, and Awake registers the singleton. Start then calls
 * Build, which splits the catalog into a twinkling bright layer and a faint layer, each cut into
 * mesh chunks under a rotating child, and adds constellation ribbons and one meteor quad. Each
 * LateUpdate computes local sidereal time from EnvMan, turns the child about the pole and rewrites
 * vertex colors from the shared visibility value, while Camera.onPreCull recentres and rescales
 * the dome for the camera about to draw it. The remaining public methods are diagnostics that add,
 * log or swap test objects and materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StarNav
{
    /// <summary>
    /// Renders a star catalog as a cosmetic sky dome that follows the camera drawing it. A rotating child layer turns
    /// with local sidereal time around the celestial pole, so each star traces its circle around that axis.
    /// Per-star horizon extinction, twinkle and constellation-line visibility are applied on the CPU each frame.
    /// </summary>
    public class StarField : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component;
        /// Create uses it to refuse a second dome.
        /// </summary>
        public static StarField Instance { get; private set; }

        // Stars at or brighter than this magnitude go into the twinkling bright layer; the rest into the faint layer.
        private const float BrightLimit = 5.0f;

        /// <summary>
        /// Camera whose culling mask and skybox the dome follows; LateUpdate falls back to
        /// Camera.main when it is null or destroyed.
        /// </summary>
        private Camera _cam;
        private Transform _rot;      // rotating layer with celestial + constellation meshes

        /// <summary>
        /// All four materials come from one shader through MakeMaterial; SetShader and SetQueue
        /// change them in place, so every renderer sharing one sees the change.
        /// </summary>
        private Material _starMat, _brightMat, _lineMat, _meteorMat;
        private Texture2D _starTex, _meteorTex;

        /// <summary>
        /// 2900 sits just below Unity's Transparent queue of 3000; MakeMaterial gives every
        /// material this value.
        /// </summary>
        private const int RenderQueue = 2900;
        private Camera _mainCam;    // GameCamera.instance camera, kept for reference; the pivot follows whichever camera draws
        private int _skyLayer;      // layer the dome sits on; the chosen camera's cullingMask must include it
        private GameObject _testQuad;
        private GameObject _testFans;
        private readonly List<GameObject> _testSingles = new List<GameObject>();
        private readonly List<GameObject> _matrix = new List<GameObject>();
        private const int AboveCloudsQueue = 2900;
        private const int Spokes = 8;               // triangle-fan wedge count per star (smooth disc at screen size)
        /// <summary>
        /// A center vertex plus an inner and an outer ring of Spokes vertices each gives 1 + 2 * 8
        /// = 17 vertices, and 8 + 16 = 24 triangles per star.
        /// </summary>
        private const int VertsPerStar = 1 + 2 * Spokes;
        private const int TrisPerStar = 3 * Spokes;
        private const float InnerAlpha = 0.9f;      // inner ring opacity; outer ring transparent for soft edge

        // Chunking the catalog by star index keeps each mesh under Unity's 65535-vertex limit.
        private const int ChunkStars = 3000;        // 3000 * 17 = 51000 verts
        /// <summary>
        /// One mesh of a layer holds stars First .. First + Count - 1 of that layer's arrays. Its
        /// vertex color array is owned by this chunk and uploaded whole, and Dirty marks faint
        /// chunks touched since their last upload.
        /// </summary>
        private class StarChunk
        {
            public Mesh Mesh;
            public Color[] Colors;
            public int First, Count;
            public bool Dirty;
        }
        /// <summary>
        /// Chunk k starts at layer star k * ChunkStars, so star i lives in chunk i / ChunkStars at
        /// local index i - First.
        /// </summary>
        private StarChunk[] _brightChunks;
        private Color[] _brightColors;   // shared .colors array of Stars_Bright[0] (mesh.colors copies on set)
        /// <summary>
        /// Bright-layer catalog records, in the same order as _brightDir, _brightBase and the
        /// twinkle arrays; FindStarNear returns entries from here.
        /// </summary>
        private StarRecord[] _bright;
        /// <summary>
        /// Unit directions in the rotating layer's frame at LST 0; a star's world direction is
        /// _rot.localRotation times this.
        /// </summary>
        private Vector3[] _brightDir;
        /// <summary>
        /// Per-star B-V color with alpha from flux, before extinction, twinkle and visibility are
        /// applied.
        /// </summary>
        private Color[] _brightBase;
        /// <summary>
        /// Per-star twinkle parameters drawn from a fixed-seed System.Random in Build, so the
        /// pattern is the same on every build.
        /// </summary>
        private float[] _twPhase1, _twPhase2, _twSpeed1, _twSpeed2, _twAmp;
        private bool[] _navStar;     // Mag <= DayStarMagnitude (plus Polaris): kept visible in daylight for navigation

        private StarChunk[] _faintChunks;
        private Color[] _faintColors;     // shared .colors array of Stars_Faint[0]
        private Vector3[] _faintDir;
        private Color[] _faintBase;
        /// <summary>
        /// Index of the next faint star to recolor; it wraps to 0 after the last star and
        /// RebuildStars resets it.
        /// </summary>
        private int _faintCursor;

        // Constellation lines: one mesh of thin quads (ribbons), tessellated along each
        // edge and pulled back at the ends so they do not cover the stars' dots.
        private MeshRenderer _lineRenderer;

        // Shooting stars: one quad stretched along a great-circle arc
        private Mesh _meteorMesh;
        /// <summary>
        /// Parented to the non-rotating root, so meteor vertices are written directly in horizon
        /// coordinates.
        /// </summary>
        private MeshRenderer _meteorRenderer;
        /// <summary>
        /// Time.time before which no meteor may start.
        /// </summary>
        private float _nextMeteor;
        private float _meteorT = -1f;   // -1 = idle
        /// <summary>
        /// Lifetime in seconds of the active meteor.
        /// </summary>
        private float _meteorDur;
        private Vector3 _meteorStart, _meteorAxis;   // unit start direction and the rotation axis of the arc
        private float _meteorArc;                    // degrees traveled
        private float _meteorWidth;                  // half-width in degrees
        private Color _meteorColor;

        /// <summary>
        /// Time.time for a one-shot DumpSkyRenderers call; any value at or below 0 disables it, and
        /// Start sets it to -1.
        /// </summary>
        private float _autoDumpAt = -1f;
        private Material _skyboxMat;       // material whose _StarExposure we set to 0
        /// <summary>
        /// NaN means no exposure is saved, which RestoreVanillaStars checks before writing anything
        /// back.
        /// </summary>
        private float _savedStarExposure = float.NaN;
        private float _currentLst;   // local sidereal time, degrees

        /// <summary>
        /// Unit celestial pole in horizon coordinates for the configured latitude, used as the
        /// rotation axis of _rot.
        /// </summary>
        private Vector3 _pole;
        private int _poleSign = +1;   // sign applied to the LST rotation about the pole

        /// <summary>
        /// Latest value from ComputeLst, refreshed each LateUpdate.
        /// </summary>
        public float CurrentLstDeg => _currentLst;
        /// <summary>Last applied sky visibility (diagnostics).</summary>
        public float Visibility { get; private set; }

        /// <summary>
        /// Entry point that creates the dome GameObject once and chooses the camera before Start
        /// runs. AddComponent triggers Awake, which sets Instance, so a second call returns at
        /// once. Start and Build run later, after this method has assigned _cam and the layer.
        /// </summary>
        public static void Create(GameCamera gc)
        {
            if (Instance != null) { return; }
            var go = new GameObject("StarNav_Sky");
            var field = go.AddComponent<StarField>();
            // Kept as the second camera that OnCameraPreCull accepts and as the value MainCamera
            // returns.
            field._mainCam = gc.GetComponent<Camera>() ?? Camera.main;
            // The sky camera is used only when it exists, its GameObject is active in the
            // hierarchy and the component is enabled; otherwise the main camera draws the dome.
            field._cam     = gc.m_skyCamera != null && gc.m_skyCamera.gameObject.activeInHierarchy && gc.m_skyCamera.enabled
                                 ? gc.m_skyCamera : field._mainCam;
            // The dome object's layer must be in the chosen camera's cullingMask; prefer the "skybox" layer and
            // fall back to the chosen camera's highest enabled layer.
            field._skyLayer = PickLayer(field._cam);
            // Children created later copy this layer through MakeRenderer, so the whole dome
            // passes the chosen camera's mask.
            go.layer = field._skyLayer;
            StarNavPlugin.Log.LogInfo($"StarNav using camera '{field._cam.name}' (far {field._cam.farClipPlane:0}), layer {field._skyLayer} ({LayerMask.LayerToName(field._skyLayer)})");
        }

        /// <summary>
        /// Returns the skybox layer when the camera renders it, else the highest-numbered layer in
        /// the mask, else 0 for an empty mask. With no camera the mask is -1, so every bit is set
        /// and a missing skybox layer gives 31. Example: mask 0b1001 with no skybox layer in it
        /// scans down from 31 and returns 3.
        /// </summary>
        private static int PickLayer(Camera cam)
        {
            int mask = cam != null ? cam.cullingMask : -1;
            // NameToLayer returns -1 when no layer has this name, and the next test skips that
            // case.
            int skybox = LayerMask.NameToLayer("skybox");
            if (skybox >= 0 && (mask & (1 << skybox)) != 0) { return skybox; }
            for (int i = 31; i >= 0; i--)
            {
                if ((mask & (1 << i)) != 0) { return i; }
            }
            return 0;
        }

        /// <summary>
        /// Lets other code reach the game camera through Camera.main even before the dome exists.
        /// </summary>
        public static Camera MainCamera =>
            Instance != null && Instance._mainCam != null ? Instance._mainCam : Camera.main;

        private void Awake() { Instance = this; }

        /// <summary>
        /// Runs on a frame after Create, so _cam is normally set already; the Camera.main fallback
        /// covers the case where it is not.
        /// </summary>
        private void Start()
        {
            if (_cam == null) { _cam = Camera.main; }
            Build();
            // Subscribed after Build, so OnCameraPreCull normally sees the rotating layer in
            // place; the callback also checks _rot itself.
            Camera.onPreCull += OnCameraPreCull;
            // The first meteor can appear 5 to 20 seconds after start.
            _nextMeteor = Time.time + UnityEngine.Random.Range(5f, 20f);
            _autoDumpAt = -1f;
        }

        /// <summary>
        /// Unsubscribes the static camera callback and gives back the skybox star exposure that
        /// HideVanillaStars zeroed. It clears Instance only if it still refers to this component.
        /// </summary>
        private void OnDestroy()
        {
            Camera.onPreCull -= OnCameraPreCull;
            RestoreVanillaStars();
            if (Instance == this) { Instance = null; }
        }

        /// <summary>
        /// Builds everything once from the config: pole and rotation sign, materials, both star
        /// layers, twinkle data, constellation lines and the meteor, then hides the skybox's own
        /// stars. _rot must exist before BuildLayer and BuildConstellationLines parent renderers to
        /// it, and the materials must exist before the layers use them.
        /// </summary>
        private void Build()
        {
            float lat = StarNavPlugin.LatitudeDeg.Value;
            _pole = Astronomy.PoleDirection(lat);

            // Rotate a reference point a little about the pole to find which way the rotation has to run.
            var seedHorizon = Astronomy.ToHorizon(0f, 0f, lat, 0f);
            // _poleSign is +1 when a positive 10 degree turn about the pole moves the seed point
            // to negative x, and -1 otherwise. LateUpdate's rotation therefore always carries this
            // seed point towards negative x at the start of a turn.
            Vector3 seedWorld = Quaternion.AngleAxis(10f, _pole) * seedHorizon;
            _poleSign = seedWorld.x < 0f ? +1 : -1;

            // Celestial layer: stars, constellation lines; rotates with LST.
            _rot = new GameObject("Celestial").transform;
            _rot.SetParent(transform, false);
            // Layer copied from the root so the rotating children also get the camera-visible
            // layer through MakeRenderer.
            _rot.gameObject.layer = gameObject.layer;

            Shader shader = FindShader(StarNavPlugin.ShaderName.Value);

            // Plain white textures: the dot shape and soft edge come from vertex alpha in the fan
            // meshes, not from the texture.
            _starTex = Texture2D.whiteTexture;
            _meteorTex = Texture2D.whiteTexture;

            _starMat = MakeMaterial(shader, _starTex);
            _brightMat = MakeMaterial(shader, _starTex);
            _brightMat.renderQueue = RenderQueue;
            _lineMat = MakeMaterial(shader, Texture2D.whiteTexture);
            _meteorMat = MakeMaterial(shader, _meteorTex);

            // Stars fainter than the limiting magnitude are dropped, and of the rest those with
            // Mag <= BrightLimit go to the bright layer. Example with limit 6.5: Mag 4.9 is
            // bright, 5.3 is faint and 6.8 is skipped.
            float lim = StarNavPlugin.LimitingMagnitude.Value;
            var brightList = new List<StarRecord>();
            var faintList = new List<StarRecord>();
            foreach (var s in StarCatalog.Stars)
            {
                if (s.Mag > lim) { continue; }
                if (s.Mag <= BrightLimit) brightList.Add(s); else faintList.Add(s);
            }

            _bright = brightList.ToArray();
            _brightChunks = BuildLayer("Stars_Bright", brightList, lat, _brightMat, out _brightDir, out _brightBase);
            _faintChunks = BuildLayer("Stars_Faint", faintList, lat, _starMat, out _faintDir, out _faintBase);

            // Alias of the first chunk's color array for diagnostics, or an empty array when a
            // layer has no stars.
            _brightColors = _brightChunks.Length > 0 ? _brightChunks[0].Colors : new Color[0];
            _faintColors = _faintChunks.Length > 0 ? _faintChunks[0].Colors : new Color[0];

            int nb = _bright.Length;
            _twPhase1 = new float[nb]; _twPhase2 = new float[nb]; _twSpeed1 = new float[nb]; _twSpeed2 = new float[nb]; _twAmp = new float[nb];
            _navStar = new bool[nb];
            // Fixed seed: the same bright list yields the same phases, speeds and amplitudes every
            // time.
            var rnd = new System.Random(1234);
            int navCount = 0;
            for (int i = 0; i < nb; i++)
            {
                // Navigation stars are those at or brighter than DayStarMagnitude, plus the entry
                // with Hip 11767 whatever its magnitude. UpdateBright keeps them at least at
                // DayStarVisibility.
                _navStar[i] = _bright[i].Mag <= StarNavPlugin.DayStarMagnitude.Value || _bright[i].Hip == 11767;
                if (_navStar[i]) { navCount++; }
                // Phases are uniform over 0 .. 2 pi. The slow sine runs at 3 to 9 and the fast one
                // at 9 to 23 radians per unit of scaled time.
                _twPhase1[i] = (float)rnd.NextDouble() * 6.2832f;
                _twPhase2[i] = (float)rnd.NextDouble() * 6.2832f;
                _twSpeed1[i] = 3f + (float)rnd.NextDouble() * 6f;
                _twSpeed2[i] = 9f + (float)rnd.NextDouble() * 14f;
                // Modest, uneven twinkle amplitude: most stars barely wink, a few are lively.
                double r2 = rnd.NextDouble();
                // About 33% of stars get 0.15, 52% get 0.45 and 15% get 1.0.
                _twAmp[i] = r2 < 0.33 ? 0.15f : r2 < 0.85 ? 0.45f : 1.0f;
            }

            BuildConstellationLines(lat);
            BuildMeteor();
            // Called last, once _cam is settled; LateUpdate calls it again each frame to catch a
            // changed skybox.
            HideVanillaStars();

            StarNavPlugin.Log.LogInfo($"Star field built: {brightList.Count} bright + {faintList.Count} faint stars ({navCount} always-visible navigation stars), shader '{shader.name}', pole sign {_poleSign}");
        }

        /// <summary>Builds one star layer as meshes of up to ChunkStars stars each and outputs the per-star
        /// directions and base colors so the update loops can index across chunks.</summary>
        private StarChunk[] BuildLayer(string name, List<StarRecord> stars, float lat, Material mat, out Vector3[] dirs, out Color[] baseColors)
        {
            int n = stars.Count;
            dirs = new Vector3[n];
            baseColors = new Color[n];
            float sizeMul = StarNavPlugin.StarSize.Value;
            for (int i = 0; i < n; i++)
            {
                var s = stars[i];
                // Directions use LST 0; _rot applies the sky's rotation, so it is never baked into
                // the vertices.
                dirs[i] = Astronomy.ToHorizon(s.RaDeg, s.DecDeg, lat, 0f);
                // Base alpha is clamp01(flux)^0.55, which lifts faint values: a flux of 0.1 gives
                // about 0.28, and any flux at or above 1 gives full alpha.
                float flux = Astronomy.MagnitudeToFlux(s.Mag - 1.0f);
                var c = Astronomy.BVToColor(s.BV);
                c.a = Mathf.Pow(Mathf.Clamp01(flux), 0.55f);
                baseColors[i] = c;
            }

            var chunks = new List<StarChunk>();
            // Example: 7000 stars give chunks of 3000, 3000 and 1000, and zero stars give no
            // chunks at all.
            for (int first = 0; first < n; first += ChunkStars)
            {
                int count = Mathf.Min(ChunkStars, n - first);
                var chunk = new StarChunk { First = first, Count = count };
                chunk.Mesh = BuildStarMesh(stars, first, count, dirs, sizeMul, out chunk.Colors);
                chunk.Mesh.name = name + "_" + chunks.Count;
                // The renderer object and its mesh share the name Stars_Bright_k or Stars_Faint_k;
                // RebuildStars finds the chunks by that prefix.
                MakeRenderer(name + "_" + chunks.Count, _rot, chunk.Mesh, mat);
                chunks.Add(chunk);
            }

            return chunks.ToArray();
        }

        /// <summary>Each star is a fan: a center vertex, an inner ring and a transparent outer ring for a soft edge.
        /// All vertices start clear; SetStarColor writes the colors per star.</summary>
        private static Mesh BuildStarMesh(List<StarRecord> stars, int first, int n, Vector3[] dirs, float sizeMul, out Color[] colors)
        {
            var verts = new Vector3[n * VertsPerStar];
            var uvs = new Vector2[n * VertsPerStar];
            // Every UV samples the texture center, so a white texture gives a uniform tint and
            // only vertex colors shape the dot.
            for (int i = 0; i < uvs.Length; i++) { uvs[i] = new Vector2(0.5f, 0.5f); }
            colors = new Color[n * VertsPerStar];
            var tris = new int[n * TrisPerStar * 3];
            for (int i = 0; i < n; i++)
            {
                var s = stars[first + i];
                var d = dirs[first + i];
                // Brighter stars get larger dots; the very brightest (below mag 1.5) get an extra boost.
                float brightness = Mathf.Clamp01((7f - s.Mag) / 5f);
                // brightness rises from 0 at mag 7 to 1 at mag 2, and this term from 0 at mag 1.5
                // to 1 at mag -1.5. Example with mag 0 and StarSize 1: 0.12 + 0.20 + 0.10 = 0.42
                // degrees across, an outer radius of tan(0.21 degrees); mag 6 gives 0.16 degrees
                // across.
                float faintness = Mathf.Clamp01((1.5f - s.Mag) / 3f);  // 0 at 1.5 mag, 1 at -1.5 mag
                float outer = Mathf.Tan((0.120f + 0.20f * brightness + 0.20f * faintness) * sizeMul * 0.5f * Mathf.Deg2Rad);
                // The inner ring sits at 55% of the outer radius, and alpha falls to 0 between the
                // two rings.
                float inner = outer * 0.55f;
                // Any vector perpendicular to the star direction seeds the tangent frame.
                var up = Mathf.Abs(d.y) > 0.98f ? Vector3.forward : Vector3.up;
                // Within about 11 degrees of the zenith or nadir, forward replaces up so the cross
                // product does not collapse; t and b then span the plane perpendicular to d.
                var t = Vector3.Cross(up, d).normalized;
                var b = Vector3.Cross(d, t).normalized;
                int v0 = i * VertsPerStar;
                // Vertex layout per star: v0 is the center, v0+1..v0+8 the inner ring and
                // v0+9..v0+16 the outer ring. SetStarColor relies on this order.
                verts[v0] = d;   // center
                for (int k = 0; k < Spokes; k++)
                {
                    float ang = k * (Mathf.PI * 2f / Spokes);
                    var radial = t * Mathf.Cos(ang) + b * Mathf.Sin(ang);
                    verts[v0 + 1 + k] = d + radial * inner;      // inner ring
                    verts[v0 + 1 + Spokes + k] = d + radial * outer;  // outer ring, alpha 0
                }
                // 72 indices per star: one inner-disc triangle and two annulus triangles per
                // spoke.
                int ti = i * TrisPerStar * 3;
                for (int k = 0; k < Spokes; k++)
                {
                    // Wraps the last spoke back to the first, closing the ring.
                    int k2 = (k + 1) % Spokes;
                    // Inner disc
                    int i0 = v0;
                    int i1 = v0 + 1 + k, i2 = v0 + 1 + k2;
                    tris[ti++] = i0; tris[ti++] = i2; tris[ti++] = i1;
                    // Annulus wedge: outer alpha 0
                    int o1 = v0 + 1 + Spokes + k, o2 = v0 + 1 + Spokes + k2;
                    tris[ti++] = i1; tris[ti++] = i2; tris[ti++] = o1;
                    tris[ti++] = i2; tris[ti++] = o2; tris[ti++] = o1;
                }
                // Every star starts clear and stays hidden until an update loop colors it.
                for (int j = 0; j < VertsPerStar; j++) { colors[v0 + j] = Color.clear; }
            }
            var mesh = new Mesh { vertices = verts, uv = uvs, colors = colors, triangles = tris };
            // Bounds come from the actual vertices, so each chunk is culled by the region its own
            // stars cover.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Writes one star's 17 vertex colors. The center gets full col, the inner ring 90% of its
        /// alpha, and the outer ring the same RGB with alpha 0, so the edge fades without a color
        /// shift. star is the index within the chunk's array, not within the layer.
        /// </summary>
        private static void SetStarColor(Color[] arr, int star, Color col)
        {
            int v0 = star * VertsPerStar;
            arr[v0] = col;
            var inner = col; inner.a *= InnerAlpha;
            for (int k = 0; k < Spokes; k++) { arr[v0 + 1 + k] = inner; }
            var trans = col; trans.a = 0f;
            for (int k = 0; k < Spokes; k++) { arr[v0 + 1 + Spokes + k] = trans; }
        }

        /// <summary>Builds the constellation lines as ribbons of quads along great-circle arcs, stopping short of
        /// each end point.</summary>
        private void BuildConstellationLines(float lat)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Half line width: 0.06 degrees.
            float hw = Mathf.Tan(Mathf.Deg2Rad * 0.06f);
            // Each line is a polyline whose points are passed as the RA and Dec arguments of
            // ToHorizon; consecutive pairs form the edges.
            foreach (var line in StarCatalog.Lines)
            {
                for (int j = 0; j + 1 < line.Points.Length; j++)
                {
                    var a = Astronomy.ToHorizon(line.Points[j].x, line.Points[j].y, lat, 0f);
                    var b = Astronomy.ToHorizon(line.Points[j + 1].x, line.Points[j + 1].y, lat, 0f);
                    float angle = Vector3.Angle(a, b);
                    // Example, a 10 degree edge: 5 segments and a 0.25 degree gap at each end (u0
                    // = 0.025), so the ribbon runs from 0.25 to 9.75 degrees. A 2 degree edge gets
                    // 1 segment and gaps of 0.16 degrees.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(angle / 2f));   // one segment every ~2 deg
                    float endrad = Mathf.Min(0.25f, angle * 0.08f);   // gap left at each end, degrees
                    // The 0.01 floor keeps an edge between two equal points from dividing by zero.
                    float u0 = endrad / Mathf.Max(angle, 0.01f);
                    var prev = Vector3.Slerp(a, b, u0).normalized;
                    for (int k = 1; k <= steps; k++)
                    {
                        // Segment ends are spread evenly between u0 and 1 - u0, so the last
                        // segment ends exactly at the far gap.
                        float u1 = Mathf.Lerp(u0, 1f - u0, k / (float)steps);
                        var cur = Vector3.Slerp(a, b, u1).normalized;
                        // Crossing the mid-direction with the segment direction gives a vector
                        // tangent to the sphere and across the line. Scaled to hw, it offsets each
                        // side by 0.06 degrees.
                        var perp = Vector3.Cross(prev + cur, cur - prev).normalized * hw;
                        int vi = verts.Count;
                        // Each segment is its own quad of 4 vertices; neighbors share positions
                        // but not vertices.
                        verts.Add(prev - perp); verts.Add(prev + perp); verts.Add(cur + perp); verts.Add(cur - perp);
                        tris.Add(vi); tris.Add(vi + 1); tris.Add(vi + 2);
                        tris.Add(vi); tris.Add(vi + 2); tris.Add(vi + 3);
                        prev = cur;
                    }
                }
            }
            var mesh = new Mesh { name = "StarNav_Lines" };
            mesh.SetVertices(verts);
            var lcols = new Color[verts.Count];
            for (int i = 0; i < lcols.Length; i++) { lcols[i] = Color.white; }
            mesh.colors = lcols;
            var luvs = new Vector2[verts.Count];
            for (int i = 0; i < luvs.Length; i++) { luvs[i] = new Vector2(0.5f, 0.5f); }
            mesh.uv = luvs;
            mesh.SetTriangles(tris, 0);
            // Fixed bounds a little larger than the unit sphere, because the lines can lie
            // anywhere on it and they turn with _rot.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2.2f);

            _lineRenderer = MakeRenderer("Constellations", _rot, mesh, _lineMat);
            // Starts in the configured state; UpdateLines takes over each frame.
            _lineRenderer.enabled = StarNavPlugin.ShowConstellationLines.Value;
        }

        private void BuildMeteor()
        {
            // One dynamic quad, reshaped every frame while a shooting star is active.
            _meteorMesh = new Mesh { name = "StarNav_Meteor" };
            // The vertices stay at the origin until UpdateMeteor writes the first arc, and the
            // renderer stays disabled until then.
            _meteorMesh.vertices = new Vector3[] { Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero };
            _meteorMesh.uv = new Vector2[] {
                new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0)
            };
            // Vertices 0 and 1 are clear and 2 and 3 are white, so alpha rises across the quad
            // from the end placed at headAngle to the end at tailAngle.
            _meteorMesh.colors = new Color[] {
                Color.clear, Color.clear, Color.white, Color.white
            };
            _meteorMesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
            _meteorMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2.2f);
            // MarkDynamic hints that the vertex buffer is rewritten often.
            _meteorMesh.MarkDynamic();

            _meteorRenderer = MakeRenderer("Meteor", transform, _meteorMesh, _meteorMat);
            _meteorRenderer.enabled = false;
        }

        /// <summary>
        /// Creates a child object on the parent's layer with one mesh and one material. It turns
        /// off shadows, probes, motion vectors and occlusion, since the dome is a distant unlit
        /// backdrop.
        /// </summary>
        private static MeshRenderer MakeRenderer(string name, Transform parent, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            // Layer copied from the parent, so the object passes the same cullingMask test as the
            // dome root.
            go.layer = parent.gameObject.layer;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            mr.allowOcclusionWhenDynamic = false;

            // Supply the per-renderer inputs sprite-style shaders read (_MainTex, _RendererColor, _Flip, _EnableExternalAlpha).
            var block = new MaterialPropertyBlock();
            // A per-renderer block gets these values to the shader without changing the shared
            // material.
            if (mat.mainTexture != null) { block.SetTexture("_MainTex", mat.mainTexture); }
            block.SetColor("_RendererColor", Color.white);
            block.SetVector("_Flip", new Vector4(1f, 1f, 1f, 1f));
            block.SetFloat("_EnableExternalAlpha", 0f);
            mr.SetPropertyBlock(block);
            return mr;
        }

        /// <summary>
        /// Every material gets RenderQueue and the given texture, then the shader-specific
        /// defaults.
        /// </summary>
        private static Material MakeMaterial(Shader shader, Texture tex)
        {
            var m = new Material(shader) { name = "StarNav_" + shader.name };
            m.renderQueue = RenderQueue;
            m.mainTexture = tex;
            ApplyMaterialDefaults(m);
            return m;
        }

        /// <summary>
        /// Sets only properties the shader declares, so any shader from FindShader's list works
        /// without errors. A white main color leaves vertex colors unchanged, and the fog,
        /// soft-particle, fade and mask properties are switched off.
        /// </summary>
        private static void ApplyMaterialDefaults(Material m)
        {
            if (m.HasProperty("_Color")) { m.color = Color.white; }
            if (m.HasProperty("_TintColor")) { m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f)); }
            if (m.HasProperty("_FejdFog")) { m.SetFloat("_FejdFog", 0f); }
            if (m.HasProperty("_SoftParticles")) { m.SetFloat("_SoftParticles", 0f); }
            if (m.HasProperty("_CameraFadeFactor")) { m.SetFloat("_CameraFadeFactor", 0f); }
            if (m.HasProperty("_SkyMask")) { m.SetFloat("_SkyMask", 0f); }
            // Alpha-weighted additive blending, no culling, no depth writes.
            if (m.HasProperty("_SrcBlend")) { m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha); }
            if (m.HasProperty("_DstBlend")) { m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One); }
            if (m.HasProperty("_Cull")) { m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off); }
            if (m.HasProperty("_ZWrite")) { m.SetInt("_ZWrite", 0); }
            if (m.HasProperty("_RendererColor")) { m.SetColor("_RendererColor", Color.white); }
            if (m.HasProperty("_Flip")) { m.SetVector("_Flip", new Vector4(1f, 1f, 1f, 1f)); }
        }

        /// <summary>Rebuild the star layers after a catalog settings change (magnitude limit); the pivot stays put.
        /// Constellation lines and the meteor are kept.</summary>
        public void RebuildStars()
        {
            // Reads the same config as Build and splits the catalog the same way.
            float lat = StarNavPlugin.LatitudeDeg.Value;
            float lim = StarNavPlugin.LimitingMagnitude.Value;
            var brightList = new List<StarRecord>();
            var faintList = new List<StarRecord>();
            foreach (var s in StarCatalog.Stars)
            {
                if (s.Mag > lim) { continue; }
                if (s.Mag <= BrightLimit) { brightList.Add(s); } else { faintList.Add(s); }
            }

            // When the new limit changes how many stars are bright, the method returns without
            // rebuilding, because _bright, _navStar and the twinkle arrays keep their old size and
            // order.
            if (brightList.Count != _bright.Length) { return; }   // per-star twinkle arrays are sized to the bright count

            // Destroy only chunk renderers; constellations and meteor stay.
            foreach (var mf in GetComponentsInChildren<MeshFilter>(true))
            {
                // Matches the Stars_Bright_k and Stars_Faint_k objects from BuildLayer; each chunk
                // mesh belongs to one renderer, so it is destroyed together with its object.
                if (mf.name.StartsWith("Stars_", System.StringComparison.Ordinal))
                {
                    Destroy(mf.sharedMesh);
                    Destroy(mf.gameObject);
                }
            }

            // Layers are rebuilt from LST 0 directions under the same _rot, which keeps its
            // current rotation.
            _brightChunks = BuildLayer("Stars_Bright", brightList, lat, _brightMat, out _brightDir, out _brightBase);
            _faintChunks = BuildLayer("Stars_Faint", faintList, lat, _starMat, out _faintDir, out _faintBase);
            _brightColors = _brightChunks.Length > 0 ? _brightChunks[0].Colors : new Color[0];
            _faintColors = _faintChunks.Length > 0 ? _faintChunks[0].Colors : new Color[0];
            // The faint count may differ now, so the cursor starts over.
            _faintCursor = 0;
        }

        /// <summary>Diagnostics: sets the render queue of all materials.</summary>
        public void SetQueue(int q)
        {
            foreach (var m in new[] { _starMat, _brightMat, _lineMat, _meteorMat })
            {
                if (m != null) { m.renderQueue = q; }
            }
        }

        /// <summary>Diagnostics: swaps the shader of every material, keeping texture and render queue, and refreshes
        /// the per-renderer property blocks. Returns the name of the shader actually used.</summary>
        public string SetShader(string name)
        {
            Shader shader = FindShader(name);
            foreach (var m in new[] { _starMat, _brightMat, _lineMat, _meteorMat })
            {
                if (m == null) { continue; }
                // Queue and texture are saved before the swap and written back after the defaults
                // are applied.
                int q = m.renderQueue;
                var tex = m.mainTexture;
                m.shader = shader;
                m.mainTexture = tex;
                ApplyMaterialDefaults(m);
                m.renderQueue = q;
            }
            foreach (var mr in GetComponentsInChildren<Renderer>(true))
            {
                var block = new MaterialPropertyBlock();
                // Reads the current block first, so values set earlier are kept and only these
                // three are refreshed.
                mr.GetPropertyBlock(block);
                if (mr.sharedMaterial != null && mr.sharedMaterial.mainTexture != null) { block.SetTexture("_MainTex", mr.sharedMaterial.mainTexture); }
                block.SetColor("_RendererColor", Color.white);
                block.SetVector("_Flip", new Vector4(1f, 1f, 1f, 1f));
                mr.SetPropertyBlock(block);
            }
            // The shader actually found is written back to the config entry; it may differ from
            // the requested name.
            StarNavPlugin.ShaderName.Value = shader.name;
            return shader.name;
        }

        /// <summary>
        /// Tries the preferred name, then a fixed list of built-in sprite, particle and UI shaders,
        /// and returns the first one found. Resources.FindObjectsOfTypeAll is called at most once,
        /// on the first miss.
        /// </summary>
        private static Shader FindShader(string preferred)
        {
            string[] candidates = { preferred, "Sprites/Default", "Custom/Particle (Unlit)",
                                    "Legacy Shaders/Particles/Additive", "Particles/Standard Unlit", "UI/Default" };
            Shader[] all = null;
            foreach (var name in candidates)
            {
                if (string.IsNullOrEmpty(name)) { continue; }
                Shader s = Shader.Find(name);
                if (s == null)
                {
                    // Shaders from asset bundles only appear in Resources.FindObjectsOfTypeAll.
                    all = all ?? Resources.FindObjectsOfTypeAll<Shader>();
                    foreach (var x in all) { if (x.name == name) { s = x; break; } }
                }
                if (s != null)
                {
                    // A warning is logged whenever a fallback is used instead of the preferred
                    // shader.
                    if (name != preferred) { StarNavPlugin.Log.LogWarning($"Shader '{preferred}' not found, using '{name}'"); }
                    return s;
                }
            }
            StarNavPlugin.Log.LogError("No usable shader found for stars; falling back to error shader");
            // Unity's magenta error shader makes the missing shader obvious on screen.
            return Shader.Find("Hidden/InternalErrorShader");
        }

        private static Texture2D MakeStarTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "StarNav_StarDot", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[size * size];
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    float core = Mathf.Exp(-r * r * 9f);
                    float halo = Mathf.Exp(-r * r * 2.5f) * 0.3f;
                    float a = Mathf.Clamp01(core + halo) * Mathf.Clamp01((1f - r) * 6f);
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply(false, true);
            return tex;
        }

        private static Texture2D MakeMeteorTexture(int w, int h)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "StarNav_Meteor", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                float across = Mathf.Abs((y + 0.5f) / h - 0.5f) * 2f;
                float across2 = Mathf.Exp(-across * across * 5f);
                for (int x = 0; x < w; x++)
                {
                    float along = (x + 0.5f) / w;   // 0 = trailing end, 1 = nose
                    float core = Mathf.Pow(along, 2.2f);
                    float head = Mathf.Exp(-(1f - along) * (1f - along) * 400f) * 1.5f;
                    float a = Mathf.Clamp01((core * InnerAlpha + head) * across2);
                    // Greenish trail fading into a white head.
                    var col = Color.Lerp(new Color(0.65f, 1f, 0.85f), Color.white, along);
                    col.a = a;
                    px[y * w + x] = col;
                }
            }

            tex.SetPixels(px);
            tex.Apply(false, true);
            return tex;
        }

        // =======================================================================================
        // VANILLA STARS
        // =======================================================================================

        private void HideVanillaStars()
        {
            if (!StarNavPlugin.HideVanillaStars.Value) { return; }
            // Look for the skybox on the drawing camera, then on the main camera, then RenderSettings.skybox,
            // and set its _StarExposure to 0 (restored on destroy or when the skybox changes).
            Material src = null;
            Skybox sky = _cam != null ? _cam.GetComponent<Skybox>() : null;
            if (sky != null && sky.material != null) { src = sky.material; }
            else
            {
                if (_mainCam != null)
                {
                    sky = _mainCam.GetComponent<Skybox>();
                    if (sky != null) { src = sky.material; }
                }
                if (src == null) { src = RenderSettings.skybox; }
            }
            // Returning when the material is unchanged makes the per-frame call cheap. It also
            // keeps the first saved exposure instead of saving the zero written here.
            if (src == null || src == _skyboxMat) { return; }
            // A different skybox was found, so the previous one gets its exposure back before the
            // new one is changed.
            RestoreVanillaStars();
            // A skybox without _StarExposure is left alone; _skyboxMat then stays null, and the
            // search repeats on the next frame.
            if (src.HasProperty(s_starExposure))
            {
                _skyboxMat = src;
                _savedStarExposure = src.GetFloat(s_starExposure);
                src.SetFloat(s_starExposure, 0f);
            }
        }

        /// <summary>
        /// Writes back the saved exposure if there is one, then forgets the material; a second call
        /// finds nothing saved and changes nothing.
        /// </summary>
        private void RestoreVanillaStars()
        {
            if (_skyboxMat != null && !float.IsNaN(_savedStarExposure))
            {
                _skyboxMat.SetFloat(s_starExposure, _savedStarExposure);
            }
            _skyboxMat = null;
            _savedStarExposure = float.NaN;
        }

        /// <summary>
        /// Property ID cached once instead of hashing the name on every call.
        /// </summary>
        private static readonly int s_starExposure = Shader.PropertyToID("_StarExposure");

        /// <summary>Diagnostics: logs every foreign renderer on the dome's layer, the drawing and main cameras,
        /// each of our own renderers and the current sky state.</summary>
        public void DumpSkyRenderers()
        {
            // mask is only logged; the filter below compares each renderer against the dome root's
            // layer.
            int mask = _cam != null ? _cam.cullingMask : 0;
            int count = 0;
            foreach (var r in Resources.FindObjectsOfTypeAll<Renderer>())
            {
                // Skips destroyed entries, renderers on other layers and the dome's own children,
                // leaving foreign objects that share the sky layer.
                if (r == null || r.gameObject.layer != gameObject.layer || r.transform.IsChildOf(transform)) { continue; }
                var mats = r.sharedMaterials;
                string shaders = mats == null ? "-" : string.Join("|", Array.ConvertAll(mats, m => m == null ? "null" : m.shader.name));
                string path = r.gameObject.name;
                var p = r.transform.parent;
                // Prefixes at most four ancestor names to the path.
                for (int depth = 0; p != null && depth++ < 4; p = p.parent) { path = p.name + "/" + path; }
                StarNavPlugin.Log.LogInfo($"[sky] {path}  layer={LayerMask.LayerToName(r.gameObject.layer)} enabled={r.enabled} forceOff={r.forceRenderingOff} active={r.gameObject.activeInHierarchy} shaders={shaders} size={r.bounds.size}");
                count++;
            }
            StarNavPlugin.Log.LogInfo($"[sky] {count} renderers on sky layers (mask {mask})");
            foreach (var cam in new[] { _cam, _mainCam })
            {
                if (cam == null) { continue; }
                StarNavPlugin.Log.LogInfo($"[cam] {cam.name} enabled={cam.enabled} active={cam.gameObject.activeInHierarchy} depth={cam.depth} clear={cam.clearFlags} near={cam.nearClipPlane} far={cam.farClipPlane} pos={cam.transform.position} mask={cam.cullingMask} hdr={cam.allowHDR} path={cam.actualRenderingPath} target={(cam.targetTexture != null ? cam.targetTexture.name : "screen")}");
            }
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                var mf = r.GetComponent<MeshFilter>();
                StarNavPlugin.Log.LogInfo($"[ours] {r.name} layer={LayerMask.LayerToName(r.gameObject.layer)} enabled={r.enabled} isVisible={r.isVisible} bounds={r.bounds} verts={(mf != null && mf.sharedMesh != null ? mf.sharedMesh.vertexCount : 0)} mat={(r.sharedMaterial != null ? r.sharedMaterial.shader.name : "null")} queue={(r.sharedMaterial != null ? r.sharedMaterial.renderQueue : 0)} color0={(r.name.StartsWith("Stars_Bright_0") && _brightColors.Length > 0 ? _brightColors[0].ToString() : "")} tex={(r.sharedMaterial != null && r.sharedMaterial.mainTexture != null ? r.sharedMaterial.mainTexture.name : "none")}");
            }
            // lastEnv shows how long ago the environment patches last reported; above 5 seconds,
            // LateUpdate switches to the day/night fallback.
            StarNavPlugin.Log.LogInfo($"[state] vis={Visibility:0.00} night={StarNavPlugin.SkyState.NightInt:0.00} day={StarNavPlugin.SkyState.DayInt:0.00} fog={StarNavPlugin.SkyState.FogDensity:0.0000} cloud={StarNavPlugin.SkyState.CloudOpacity:0.00} lastEnv={Time.time - StarNavPlugin.SkyState.LastUpdate:0.0}s ago lst={_currentLst:0.0} pos={transform.position} scale={transform.localScale.x:0}");
        }

        /// <summary>Removes the test objects of either matrix toggle.</summary>
        private string RemoveMatrix()
        {
            // Shared by both matrix toggles; each test object goes together with its mesh.
            foreach (var m in _matrix)
            {
                // Each quad's mesh and any fresh material go with it; the layers' own materials stay.
                var mat = m.GetComponent<MeshRenderer>().sharedMaterial;
                if (mat != _starMat && mat != _meteorMat) { Destroy(mat); }
                Destroy(m.GetComponent<MeshFilter>().sharedMesh);
                Destroy(m);
            }
            _matrix.Clear();
            return "matrix removed";
        }

        /// <summary>Diagnostics: toggles four test quads about 60 deg up (magenta = star material, green = fresh material, white = meteor material, cyan = fresh material with the star render queue).</summary>
        public string ToggleMatrix2()
        {
            // Builds a square quad of half-size r tangent to the sphere at dir. Its triangles list
            // each face in both windings, so it shows from either side.
            Mesh quad(Vector3 dir, float r, Color col)
            {
                var m = new Mesh();
                var t = Vector3.Cross(Vector3.forward, dir).normalized;
                var b = Vector3.Cross(dir, t).normalized;
                m.vertices = new[] { dir - t * r - b * r, dir - t * r + b * r, dir + t * r + b * r, dir + t * r - b * r };
                m.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
                m.colors = new[] { col, col, col, col };
                m.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
                m.RecalculateBounds();
                return m;
            }
            // A second call removes whatever matrix exists, including one made by ToggleMatrix.
            if (_matrix.Count > 0) { return RemoveMatrix(); }
            // Four directions with y 0.87 and 0.5 sideways, towards +z, +x, -z and -x.
            var N = new Vector3(0f, 0.87f, 0.5f);
            var E = new Vector3(0.5f, 0.87f, 0f);
            var S = new Vector3(0f, 0.87f, -0.5f);
            var W = new Vector3(-0.5f, 0.87f, 0f);
            _matrix.Add(MakeRenderer("M2_magenta_starMat", transform, quad(N, 0.12f, Color.magenta), _starMat).gameObject);
            _matrix.Add(MakeRenderer("M2_green_fresh", transform, quad(E, 0.12f, Color.green), MakeMaterial(_starMat.shader, Texture2D.whiteTexture)).gameObject);
            _matrix.Add(MakeRenderer("M2_white_meteorMat", transform, quad(S, 0.12f, Color.white), _meteorMat).gameObject);
            var fq = MakeMaterial(_starMat.shader, Texture2D.whiteTexture);
            // Copies the star material's queue onto a fresh material, so the two differ only in
            // being separate instances.
            fq.renderQueue = _starMat.renderQueue;
            _matrix.Add(MakeRenderer("M2_cyan_freshQueue", transform, quad(W, 0.12f, Color.cyan), fq).gameObject);
            string info = $"starMat: shader={_starMat.shader.name} queue={_starMat.renderQueue} color={_starMat.color} tex={(_starMat.mainTexture != null ? _starMat.mainTexture.name : "null")} keywords={string.Join(",", _starMat.shaderKeywords)} passes={_starMat.passCount}";
            StarNavPlugin.Log.LogInfo(info);
            return $"matrix2: magenta=N star material, green=E fresh, white=S meteor material, cyan=W fresh+star queue. {info}";
        }

        /// <summary>Diagnostics: toggles four test objects about 60 deg up: red = fresh material, green = star material,
        /// blue = fresh material on the rotating layer, yellow = one enlarged star fan.</summary>
        public string ToggleMatrix()
        {
            // Each call makes a new material, which RemoveMatrix destroys later.
            Material fresh() => MakeMaterial(_starMat.shader, Texture2D.whiteTexture);
            Mesh quad(Vector3 dir, float r, Color col)
            {
                var m = new Mesh();
                var t = Vector3.Cross(Vector3.forward, dir).normalized;
                var b = Vector3.Cross(dir, t).normalized;
                m.vertices = new[] { dir - t * r - b * r, dir - t * r + b * r, dir + t * r + b * r, dir + t * r - b * r };
                m.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
                m.colors = new[] { col, col, col, col };
                m.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
                m.RecalculateBounds();
                return m;
            }
            if (_matrix.Count > 0) { return RemoveMatrix(); }
            var N = new Vector3(0f, 0.87f, 0.5f);
            var E = new Vector3(0.5f, 0.87f, 0f);
            var S = new Vector3(0f, 0.87f, -0.5f);
            var W = new Vector3(-0.5f, 0.87f, 0f);
            _matrix.Add(MakeRenderer("MatrixA_red", transform, quad(N, 0.12f, Color.red), fresh()).gameObject);
            _matrix.Add(MakeRenderer("MatrixB_green", transform, quad(E, 0.12f, Color.green), _starMat).gameObject);
            // Undoing the current rotation places the blue quad at S right now; afterwards it
            // drifts with the sky as _rot turns.
            var sLocal = Quaternion.Inverse(_rot.localRotation) * S;
            _matrix.Add(MakeRenderer("MatrixC_blue", _rot, quad(sLocal, 0.12f, Color.blue), fresh()).gameObject);
            // One fan built from the first catalog star's magnitude at direction W with size
            // multiplier 40, colored yellow through SetStarColor.
            var mesh = BuildStarMesh(new List<StarRecord> { StarCatalog.Stars[0] }, 0, 1, new[] { W }, 40f, out var cols);
            SetStarColor(cols, 0, Color.yellow);
            mesh.colors = cols;
            _matrix.Add(MakeRenderer("MatrixD_yellow", transform, mesh, fresh()).gameObject);
            return "matrix: red=N (good path), green=E (star material), blue=S (rotating layer), yellow=W (fan geometry); all ~60 deg up";
        }

        /// <summary>Diagnostics: toggles 30 single-star meshes on the rotating layer.</summary>
        public string ToggleTestSingles()
        {
            // A non-empty list means the singles exist, so this call removes them with their
            // meshes.
            if (_testSingles.Count > 0)
            {
                foreach (var m in _testSingles) { Destroy(m.GetComponent<MeshFilter>().sharedMesh); Destroy(m); }
                _testSingles.Clear();
                return "test singles removed";
            }
            var sample = new List<StarRecord>();
            // Takes the first 30 catalog entries, or fewer if the catalog is shorter.
            foreach (var s in StarCatalog.Stars)
            {
                sample.Add(s);
                if (sample.Count >= 30) { break; }
            }
            for (int i = 0; i < sample.Count; i++)
            {
                var one = new List<StarRecord> { sample[i] };
                var dirs = new[] { Astronomy.ToHorizon(sample[i].RaDeg, sample[i].DecDeg, StarNavPlugin.LatitudeDeg.Value, 0f) };
                // Each star is a separate 17-vertex mesh at size multiplier 12 on _brightMat.
                var m = BuildStarMesh(one, 0, 1, dirs, 12f, out var cols);
                SetStarColor(cols, 0, Color.white);
                m.colors = cols;
                _testSingles.Add(MakeRenderer("TestSingle" + i, _rot, m, _brightMat).gameObject);
            }
            return "test singles added (30 meshes of 17 verts, rotating layer)";
        }

        /// <summary>Diagnostics: toggles one cyan quad on the rotating layer at the first catalog star's position.</summary>
        public string ToggleTestRotQuad()
        {
            // The quad is found again by its object name under _rot, so no field tracks it.
            var existing = _rot.Find("TestRotQuad");
            if (existing != null) { Destroy(existing.GetComponent<MeshFilter>().sharedMesh); Destroy(existing.gameObject); return "rot quad removed"; }
            var m = new Mesh();
            float r = 0.20f;
            var dir = Astronomy.ToHorizon(StarCatalog.Stars[0].RaDeg, StarCatalog.Stars[0].DecDeg, StarNavPlugin.LatitudeDeg.Value, 0f);
            var t = Vector3.Cross(Vector3.up, dir).normalized;
            var b = Vector3.Cross(dir, t).normalized;
            // A square of half-size 0.2 around the first catalog star's LST 0 direction; _rot
            // turns it with the sky.
            m.vertices = new[] { dir - t * r - b * r, dir - t * r + b * r, dir + t * r + b * r, dir + t * r - b * r };
            m.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            m.colors = new[] { Color.cyan, Color.cyan, Color.cyan, Color.cyan };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
            m.RecalculateBounds();
            MakeRenderer("TestRotQuad", _rot, m, _brightMat);
            return "rot quad added at Sirius' position (cyan)";
        }

        /// <summary>Diagnostics: toggles one mesh of 30 enlarged star fans, on the rotating or the fixed layer.</summary>
        public string ToggleTestFans(bool rotating)
        {
            // A second call removes the fan mesh and its object.
            if (_testFans != null) { Destroy(_testFans.GetComponent<MeshFilter>().sharedMesh); Destroy(_testFans); _testFans = null; return "test fans removed"; }
            var sample = new List<StarRecord>();
            foreach (var s in StarCatalog.Stars)
            {
                sample.Add(s);
                if (sample.Count >= 30) { break; }
            }
            var saved = StarNavPlugin.StarSize.Value;
            StarNavPlugin.StarSize.Value = 12f;
            var dirs = new Vector3[sample.Count];
            for (int i = 0; i < sample.Count; i++)
            {
                dirs[i] = Astronomy.ToHorizon(sample[i].RaDeg, sample[i].DecDeg, StarNavPlugin.LatitudeDeg.Value, 0f);
            }
            var mesh = BuildStarMesh(sample, 0, sample.Count, dirs, 12f, out var cols);
            StarNavPlugin.StarSize.Value = saved;
            for (int i = 0; i < sample.Count; i++) { SetStarColor(cols, i, Color.white); }
            mesh.colors = cols;
            // rotating selects _rot, which turns with LST; otherwise the root is used, where the
            // LST 0 positions stay fixed.
            var mr = MakeRenderer("TestFans", rotating ? _rot : transform, mesh, _brightMat);
            _testFans = mr.gameObject;
            int above = 0;
            // Counts stars above the horizon in the frame the fans are attached to: the current
            // rotation for _rot, identity for the root.
            var chk = rotating ? _rot.localRotation : Quaternion.identity;
            foreach (var d in dirs) { if ((chk * d).y > 0f) { above++; } }
            return $"test fans added ({(rotating ? "rotating" : "fixed")} layer, {above} of {sample.Count} above horizon, verts {mesh.vertexCount}, idx {mesh.indexFormat})";
        }

        /// <summary>Diagnostics: toggles a fixed magenta quad at the zenith.</summary>
        public void ToggleTestQuad()
        {
            // Removes the quad together with its mesh and the material made for it.
            if (_testQuad != null) { Destroy(_testQuad.GetComponent<MeshFilter>().sharedMesh); Destroy(_testQuad.GetComponent<MeshRenderer>().sharedMaterial); Destroy(_testQuad); _testQuad = null; StarNavPlugin.Log.LogInfo("[test] quad removed"); return; }
            var mesh = new Mesh();
            float r = 0.25f;
            // Straight up.
            mesh.vertices = new[] { new Vector3(-r, 1f, -r), new Vector3(-r, 1f, r), new Vector3(r, 1f, r), new Vector3(r, 1f, -r) };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            mesh.colors = new[] { Color.magenta, Color.magenta, Color.magenta, Color.magenta };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
            mesh.RecalculateBounds();
            // A fresh material from the star shader, tinted magenta through its main color.
            var matT = MakeMaterial(_starMat.shader, Texture2D.whiteTexture);
            matT.color = Color.magenta;
            var mr = MakeRenderer("TestQuad", transform, mesh, matT);
            _testQuad = mr.gameObject;
            StarNavPlugin.Log.LogInfo("[test] quad added at zenith, layer " + LayerMask.LayerToName(_testQuad.layer));
        }

        // =======================================================================================
        // LST + ROTATION
        // =======================================================================================

        public static float ComputeLst()
        {
            // Returns 0 until the environment manager exists.
            var env = EnvMan.instance;
            if (env == null) { return 0f; }

            // dayNumber counts whole game days plus the fraction of the current day.
            float frac = env.GetDayFraction();
            double dayNumber = env.GetDay() + frac;

            // At midnight the meridian faces away from the sun; the sky gains one extra turn per year.
            double lst = Astronomy.SunRightAscensionDeg(StarNavPlugin.StartDayOfYear.Value)
                       + 180.0
                       + 360.0 * dayNumber * (1.0 + 1.0 / StarNavPlugin.DaysPerYear.Value);
            // Example with DaysPerYear 360 and dayNumber 10.25: 360 * 10.25 * (1 + 1/360) =
            // 3700.25 degrees, which adds 100.25 to the start offset modulo 360.
            lst %= 360.0;
            // C# % keeps the dividend's sign, so a negative total is shifted into 0..360.
            if (lst < 0.0) { lst += 360.0; }
            return (float)lst;
        }

        /// <summary>Moves the dome to the camera about to draw it and scales it to 0.8 x its far clip plane,
        /// so it always sits behind the scene.</summary>
        private void OnCameraPreCull(Camera cam)
        {
            // Runs for every camera before it culls.
            if (_rot == null || cam == null) { return; }
            // Only cameras that render the dome's layer and are one of the two known cameras move
            // the dome; others leave it where it is.
            if ((cam.cullingMask & (1 << gameObject.layer)) == 0) { return; }
            if (cam != _cam && cam != _mainCam) { return; }
            // The mesh is a unit sphere, so the scale is the dome radius. Example: far 1000 gives
            // 800, and far 50 gives the 100 floor.
            float r = Mathf.Max(100f, cam.farClipPlane * 0.8f);
            // Centering on the camera keeps the stars at infinity: moving the camera never changes
            // their direction.
            transform.position = cam.transform.position;
            transform.localScale = Vector3.one * r;
        }

        private void LateUpdate()
        {
            if (_rot == null) { return; }
            if (_cam == null || !_cam)
            {
                _cam = Camera.main;
                if (_cam == null) { return; }
            }
            HideVanillaStars();   // re-check: the active skybox may change
            if (_autoDumpAt > 0f && Time.time >= _autoDumpAt) { _autoDumpAt = -1f; DumpSkyRenderers(); }

            // The rotation is rebuilt from the clock every frame, so no error builds up over time.
            _currentLst = ComputeLst();
            _rot.localRotation = Quaternion.AngleAxis(_poleSign * _currentLst, _pole);

            // Visibility comes from the sky state fed by the game's environment patches.
            float vis = StarNavPlugin.SkyState.StarVisibility();
            if (Time.time - StarNavPlugin.SkyState.LastUpdate > 5f) { vis = EnvMan.IsNight() ? 1f : 0f; }   // patches stopped firing: fall back to the day/night clock
            if (StarNavPlugin.ForceAlwaysVisible.Value) { vis = 1f; }

            // Published before the update passes, so DumpSkyRenderers shows the value the current
            // frame used.
            Visibility = vis;
            // All four passes use the same vis; bright stars are recolored fully every frame,
            // faint ones in slices.
            UpdateBright(vis);
            UpdateFaint(vis);
            UpdateLines(vis);
            UpdateMeteor(vis);
        }

        // Recolours every bright star each frame (extinction, twinkle, horizon reddening) and uploads every chunk.
        // Navigation stars stay at least at DayStarVisibility.
        private void UpdateBright(float vis)
        {
            var rot = _rot.localRotation;
            float t = Time.time * StarNavPlugin.TwinkleSpeed.Value;
            float tw = StarNavPlugin.TwinkleStrength.Value;
            float bright = StarNavPlugin.StarBrightness.Value;
            float day = StarNavPlugin.DayStarVisibility.Value;
            int n = _bright.Length;
            for (int i = 0; i < n; i++)
            {
                var wd = rot * _brightDir[i];
                var b = _brightBase[i];
                // Navigation stars use max(vis, DayStarVisibility) so they stay visible in
                // daylight; StarBrightness scales both cases.
                float v = bright * (_navStar[i] ? Mathf.Max(vis, day) : vis);

                // Example: i = 4500 falls in chunk 1 at local index 1500.
                var chunk = _brightChunks[i / ChunkStars];
                int local = i - chunk.First;
                // Stars below about -1.1 degrees altitude, or with negligible visibility, are
                // cleared; the small negative margin keeps stars right at the horizon.
                if (wd.y <= -0.02f || v <= 0.001f)
                {
                    SetStarColor(chunk.Colors, local, Color.clear);
                    continue;
                }
                // Altitude in degrees from the vertical component of the unit world direction.
                float alt = Mathf.Asin(Mathf.Clamp(wd.y, -1f, 1f)) * Mathf.Rad2Deg;
                float ext = Astronomy.Extinction(alt);
                // More twinkle near the horizon.
                float near = Mathf.Pow(1f - Mathf.Clamp01(alt / 90f), 2.5f);
                // near is 0 at the zenith and 1 at the horizon. Example at 30 degrees altitude:
                // near = (2/3)^2.5 ≈ 0.36, so the factor is 0.05 + 0.22 ≈ 0.27 times
                // TwinkleStrength and the star's own amplitude.
                float amp = tw * _twAmp[i] * (0.05f + 0.6f * near);
                // Two incommensurate sines give a non-repeating shimmer.
                float wave = 1f + amp * (0.65f * Mathf.Sin(t * _twSpeed1[i] + _twPhase1[i])
                                         + 0.35f * Mathf.Sin(t * _twSpeed2[i] + _twPhase2[i]));
                // The floor keeps a strongly twinkling star from dropping below 15% of its
                // brightness or going negative.
                wave = Mathf.Max(0.15f, wave);
                float twAlpha = Mathf.Clamp01(b.a * ext * v * wave);
                // Near the horizon stars redden: strong red, dimmer green, dimmest blue.
                float redden = 1f - 0.35f * near * near;
                SetStarColor(chunk.Colors, local, new Color(b.r, b.g * redden, b.b * redden * redden, twAlpha));
            }
            // Every bright chunk is uploaded each frame, because twinkle changes every star.
            foreach (var chunk in _brightChunks) { chunk.Mesh.colors = chunk.Colors; }
        }

        // Faint stars do not twinkle; a slice of them is recoloured each frame and only touched chunks are uploaded.
        private void UpdateFaint(float vis)
        {
            int total = _faintDir.Length;
            // An empty faint layer has no chunks, so the method returns before indexing them.
            if (total == 0) { return; }
            var rot = _rot.localRotation;
            float bright = StarNavPlugin.StarBrightness.Value * vis;
            const int Passes = 30;   // full repaint after Passes frames, about twice per second at 60 fps
            // Example: 9000 faint stars give batches of 300 and a full pass in 30 frames; 1000
            // stars hit the 64 floor and take 16 frames.
            int batch = Mathf.Max(64, total / Passes);
            int end = Mathf.Min(total, _faintCursor + batch);
            for (int i = _faintCursor; i < end; i++)
            {
                var wd = rot * _faintDir[i];
                Color c;
                // Unlike bright stars, the cut is exactly at the horizon, and there is no twinkle
                // or reddening.
                if (wd.y <= 0f || bright <= 0.001f)
                {
                    c = Color.clear;
                }
                else
                {
                    float alt = Mathf.Asin(Mathf.Clamp(wd.y, -1f, 1f)) * Mathf.Rad2Deg;
                    var b = _faintBase[i];
                    c = new Color(b.r, b.g, b.b, Mathf.Clamp01(b.a * Astronomy.Extinction(alt) * bright));
                }
                var chunk = _faintChunks[i / ChunkStars];
                SetStarColor(chunk.Colors, i - chunk.First, c);
                chunk.Dirty = true;
            }
            // A slice never crosses the end in one frame; when one reaches it, the next frame
            // starts again at 0.
            _faintCursor = end >= total ? 0 : end;
            foreach (var chunk in _faintChunks)
            {
                // Only chunks touched by this slice are uploaded, usually one or two.
                if (chunk.Dirty) { chunk.Mesh.colors = chunk.Colors; chunk.Dirty = false; }
            }
        }

        private void UpdateLines(float vis)
        {
            if (_lineRenderer == null) { return; }
            // Lines hide when visibility is almost zero; otherwise their alpha follows visibility.
            bool want = StarNavPlugin.ShowConstellationLines.Value && vis > 0.01f;
            if (_lineRenderer.enabled != want)
            {
                _lineRenderer.enabled = want;
            }
            if (want)
            {
                // The color goes on the shared material, so it affects every renderer using
                // _lineMat; the mesh vertex colors stay white.
                _lineMat.color = new Color(0.55f, 0.7f, 1f, StarNavPlugin.ConstellationLineAlpha.Value * vis);
            }
        }

        // =======================================================================================
        // SHOOTING STARS
        // =======================================================================================

        private void UpdateMeteor(float vis)
        {
            var mr = _meteorRenderer;
            // Turning meteors off also cancels one in flight.
            if (!StarNavPlugin.MeteorsEnabled.Value)
            {
                if (mr.enabled) { mr.enabled = false; }
                _meteorT = -1f;
                return;
            }
            // Idle state: a meteor starts only when visibility is above 0.4 and the timer has run
            // out.
            if (_meteorT < 0f)
            {
                if (vis > 0.4f && Time.time >= _nextMeteor)
                {
                    StartMeteor();
                }
                else if (vis <= 0.4f)
                {
                    // In a bright sky the start is held at least 3 seconds away, so a meteor does
                    // not fire the moment the sky darkens.
                    _nextMeteor = Mathf.Max(_nextMeteor, Time.time + 3f);
                }
                return;
            }
            _meteorT += Time.deltaTime;
            float u = _meteorT / _meteorDur;
            if (u >= 1f)
            {
                _meteorT = -1f;
                mr.enabled = false;
                // The upper bound is raised to the minimum when it is configured below it, so
                // Random.Range gets its bounds in order.
                _nextMeteor = Time.time + UnityEngine.Random.Range(StarNavPlugin.MeteorMinInterval.Value, Mathf.Max(StarNavPlugin.MeteorMinInterval.Value, StarNavPlugin.MeteorMaxInterval.Value));
                return;
            }
            // The streak runs along the arc; its length grows and shrinks again over its lifetime.
            float lag = _meteorArc * 0.35f * Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI);
            // Example: an arc of 20 at u 0.5 gives lag 7, placing the ends at 10 and 3 degrees. At
            // u 0.1 the lag is about 2.2, and the lagging end is clamped to 0 at the start point.
            float tailAngle = _meteorArc * u;
            float headAngle = Mathf.Max(0f, tailAngle - lag);
            var tail = Quaternion.AngleAxis(tailAngle, _meteorAxis) * _meteorStart;
            var head = Quaternion.AngleAxis(headAngle, _meteorAxis) * _meteorStart;
            // Crossing the mid-direction with the streak direction gives a vector tangent to the
            // sphere and across the motion. The tangent of the half-width turns degrees into an
            // offset at radius 1.
            var sideway = Vector3.Cross((tail + head).normalized, tail - head);   // across the motion
            var across = sideway.normalized * Mathf.Tan(_meteorWidth * Mathf.Deg2Rad);
            var verts = new Vector3[4];
            verts[0] = head - across;
            verts[1] = head + across;
            verts[2] = tail + across;
            verts[3] = tail - across;
            // Vertices 0 and 1 sit at the lagging end and 2 and 3 at the leading end, matching the
            // clear-to-white colors set in BuildMeteor.
            _meteorMesh.vertices = verts;
            // The fade follows sin(u pi)^0.6: 0 at both ends, about 0.81 at u 0.25 and 1 at the
            // middle; low visibility dims it further.
            float fade = Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI);
            fade = Mathf.Pow(fade, 0.6f);
            var col = _meteorColor;
            col.a *= fade * Mathf.Clamp01(vis * 1.5f);
            // The color is set on the material each frame, so the fade needs no mesh color upload.
            _meteorMat.color = col;
            if (!mr.enabled) { mr.enabled = true; }
        }

        private void StartMeteor()
        {
            // Start anywhere in azimuth, 25-75 degrees above the horizon.
            float az = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            float alt = UnityEngine.Random.Range(25f, 75f) * Mathf.Deg2Rad;
            // Unit vector from azimuth and altitude: y is the sine of the altitude, and x and z
            // split the horizontal part by azimuth.
            _meteorStart = new Vector3(Mathf.Cos(alt) * Mathf.Sin(az), Mathf.Sin(alt), Mathf.Cos(alt) * Mathf.Cos(az));
            // Random direction across the start point, flipped when it points up too steeply.
            var axis = Vector3.Cross(_meteorStart, UnityEngine.Random.onUnitSphere).normalized;
            // axis is a tangent at the start point; flipping it when its y is above 0.2 keeps it
            // from pointing steeply up.
            if (axis.y > 0.2f) { axis = -axis; }
            // Rotating the start about start × axis moves it along axis, so the streak travels in
            // the chosen direction, with an upward component of at most 0.2.
            _meteorAxis = Vector3.Cross(_meteorStart, axis).normalized;
            _meteorArc = UnityEngine.Random.Range(8f, 28f);
            // Duration scales with arc length: a 15 degree arc lasts 0.35 to 0.9 seconds and a 28
            // degree arc 0.65 to 1.68, before any flash bonus.
            _meteorDur = UnityEngine.Random.Range(0.35f, 0.9f) * (_meteorArc / 15f);
            _meteorWidth = UnityEngine.Random.Range(0.06f, 0.16f);
            // Mostly pale blue-white, sometimes a warm, wider and slower flash.
            bool flash = UnityEngine.Random.value < 0.15f;
            _meteorColor = flash ? new Color(1f, 0.95f, 0.8f, 1f) : new Color(0.9f, 0.95f, 1f, 0.7f);
            // About 15% of meteors are flashes, 1.8 times wider and 1.3 times longer.
            if (flash) { _meteorWidth *= 1.8f; _meteorDur *= 1.3f; }
            // Setting the timer to 0 makes UpdateMeteor treat the meteor as active from the next
            // frame.
            _meteorT = 0f;
        }

        /// <summary>Nearest named bright star above the horizon to a world direction, within an angular limit;
        /// brighter stars win among close candidates. Also returns that star's altitude.</summary>
        public StarRecord? FindStarNear(Vector3 worldDir, float maxAngleDeg, out float altitudeDeg)
        {
            // Zeroed first, so callers get 0 on every null return.
            altitudeDeg = 0f;
            if (_rot == null) { return null; }
            // Dot products are compared with the cosine of the limit instead of computing angles.
            float cos = Mathf.Cos(maxAngleDeg * Mathf.Deg2Rad);
            float bestMag = 99f;
            int best = -1;
            var rot = _rot.localRotation;
            // Normalizing the local copy lets callers pass a direction of any non-zero length.
            worldDir.Normalize();
            for (int i = 0; i < _bright.Length; i++)
            {
                if (string.IsNullOrEmpty(_bright[i].Name)) { continue; }   // only named stars
                var wdi = rot * _brightDir[i];
                // Stars below the horizon are never picked.
                if (wdi.y < 0f) { continue; }
                float d = Vector3.Dot(wdi, worldDir);
                if (d < cos) { continue; }
                // Example with a 5 degree limit: a star exactly on worldDir gets about 0.23
                // magnitudes of bonus, so within small limits brightness mostly decides.
                float mag = _bright[i].Mag - (d - cos) * 60f;   // closer stars get a magnitude bonus
                // altitudeDeg is overwritten with each new leader, so it ends with the winner's
                // altitude.
                if (mag < bestMag) { bestMag = mag; best = i; altitudeDeg = Astronomy.AltitudeDeg(wdi); }
            }
            if (best < 0) { return null; }
            return _bright[best];
        }

        /// <summary>
        /// The pole in the root's horizon frame; _rot turns about it, so the pole does not move as
        /// time passes.
        /// </summary>
        public Vector3 PoleWorldDirection => _pole;
    }
}
