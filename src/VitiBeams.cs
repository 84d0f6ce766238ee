/*
 * Keeps one camera-facing light shaft for each beacon in VitiPiece's registry, and enforces the
 * per-biome Viti limit and rising price at build time. VitiBeams reconciles its shaft objects with
 * the registry every two seconds. Then, in LateUpdate, it positions, scales and tints each shaft
 * from horizontal camera distance, night level and a pulse, and swaps in a per-beam faded mesh
 * wherever the weather layer reports a notch. VitiBuilding counts standing beacons per biome from
 * the same registry once per frame, overlaying local changes the registry does not show yet. Its
 * Harmony patches gate placement at the limit, swap the scaled price into checks and the hover,
 * and carry the quoted cost from placement to payment.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace StarNav
{
    /// <summary>
    /// Singleton that owns every shaft plus the shared material, texture and mesh; order 100 runs
    /// it after components at the default order of zero.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class VitiBeams : MonoBehaviour
    {
        /// <summary>
        /// Info is replaced on each registry refresh, Block is reused every frame with only its
        /// color changed, and CloudFade stays null until a notch first appears, after which it is
        /// kept and reused.
        /// </summary>
        private sealed class Beam
        {
            public VitiPiece.Beacon Info;
            public GameObject Go;
            public MeshFilter Filter;
            public MeshRenderer Renderer;
            public MaterialPropertyBlock Block;
            /// <summary>
            /// Random offset in 0..6.28 radians so that neighbouring beams do not pulse in step.
            /// </summary>
            public float Phase;
            public VitiWeather.Effects Weather;
            public ShaftMesh CloudFade;
        }

        /// <summary>
        /// Only the starting queue; LateUpdate overwrites it each frame with whatever the weather
        /// layer's ReadSky returns.
        /// </summary>
        private const int RenderQueue = 2900;
        private const float RefreshSeconds = 2f;

        /// <summary>
        /// These three tables are indexed together: at each fraction of beam height they give the
        /// half-width and the vertex alpha. They must be the same length, with heights ascending
        /// from 0 to 1, because ShaftMesh walks them as linear segments. For example, height 0.5
        /// lies between 0.46 and 0.8, giving t ≈ 0.12, half-width ≈ 0.36 and alpha ≈ 0.49.
        /// </summary>
        private static readonly float[] ProfileHeights = { 0f, 0.14f, 0.46f, 0.8f, 1f };
        private static readonly float[] ProfileWidths = { 0.50f, 0.50f, 0.38f, 0.24f, 0.16f };
        private static readonly float[] ProfileAlphas = { 1f, 0.88f, 0.53f, 0.15f, 0f };

        public static VitiBeams Instance { get; private set; }

        /// <summary>
        /// Live shafts keyed by beacon key; Refresh adds and removes entries, while LateUpdate only
        /// reads them.
        /// </summary>
        private readonly Dictionary<string, Beam> _beams = new Dictionary<string, Beam>();
        private Material _mat;
        private Mesh _mesh;
        private Texture2D _tex;
        /// <summary>
        /// Time.time at which LateUpdate next calls Refresh; starting at 0 makes the first active
        /// frame refresh at once.
        /// </summary>
        private float _nextRefresh;
        private Camera _cam;
        /// <summary>
        /// Created in Awake only once a shader is found; it owns per-beam weather effects, which
        /// must be removed together with their beam.
        /// </summary>
        private VitiWeather _weather;

        /// <summary>Idempotent.</summary>
        public static void Create(GameCamera gc)
        {
            // A second call does nothing, so the first camera passed in wins; without a GameCamera
            // the main camera is used, and LateUpdate falls back to Camera.main again if the
            // stored camera is gone.
            if (Instance != null) return;
            var go = new GameObject("StarNav_VitiBeams");
            // Survives scene loads, so the shafts persist until this object is destroyed.
            Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<VitiBeams>();
            Instance._cam = gc != null ? gc.GetComponent<Camera>() : Camera.main;
        }

        // ---- one-time render resources --------------------------------

        // Horizontal profile: a Gaussian core tapered to zero at both edges.
        // Both texture rows are identical.
        private static Texture2D MakeBeamTexture(int w)
        {
            // Two identical rows are enough, since the v coordinate the mesh writes up the shaft
            // then changes nothing; w must be at least 2, because the loop divides by w - 1.
            var tex = new Texture2D(w, 2, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "StarNav_VitiBeamTex",
            };
            for (int x = 0; x < w; x++)
            {
                float u = 2f * x / (w - 1) - 1f; // -1..1
                float core = 0.85f * Mathf.Exp(-u * u * 5f);
                float edge = 1f - u * u;
                // At the centre (u = 0) alpha is 0.85; at u = ±0.5 the core is ≈ 0.24 and the
                // squared edge term ≈ 0.56, giving ≈ 0.14; at u = ±1 the squared edge term forces
                // exactly 0.
                float a = core * edge * edge;
                var c = new Color(1f, 1f, 1f, a);
                tex.SetPixel(x, 0, c);
                tex.SetPixel(x, 1, c);
            }
            tex.Apply();
            return tex;
        }

        private void Awake()
        {
            _tex = MakeBeamTexture(64);

            // If lookup by name returns null, every loaded shader is scanned by name; with no
            // match at all the component disables itself and no beam is ever drawn.
            var shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
                    if (s.name == "Sprites/Default") { shader = s; break; }
            }
            if (shader == null) { enabled = false; return; }

            _mat = new Material(shader)
            {
                name = "StarNav_VitiBeam",
                renderQueue = RenderQueue,
                mainTexture = _tex,
            };
            // The material tint stays white, so only the per-renderer _RendererColor set in
            // LateUpdate colors each beam.
            if (_mat.HasProperty("_Color")) _mat.color = Color.white;

            // Shared full-profile mesh for beams without a notch; start and end both 1 leave the
            // fade term at 1 on every row, because InverseLerp returns 0 when its ends are equal.
            _mesh = new ShaftMesh(false).Update(1f, 1f);
            _weather = new VitiWeather(shader);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Beam GameObjects are children of this object and go with it, but the cloud meshes
            // and the shared mesh, material and texture belong to no GameObject, so they are
            // destroyed explicitly.
            foreach (var b in _beams.Values) b.CloudFade?.Dispose();
            _weather?.Dispose();
            Object.Destroy(_mat);
            Object.Destroy(_mesh);
            Object.Destroy(_tex);
        }

        // ---- per-frame ------------------------------------------------

        private void LateUpdate()
        {
            // While the feature is off or no world or local player exists, every shaft is hidden
            // each frame and the registry is not reread.
            if (!VitiPiece.Enabled || ZoneSystem.instance == null || Player.m_localPlayer == null)
            {
                foreach (var b in _beams.Values)
                    Hide(b);
                return;
            }

            // Reconciling before drawing means a beacon found on this refresh is positioned and
            // colored in the same pass.
            if (Time.time >= _nextRefresh)
            {
                _nextRefresh = Time.time + RefreshSeconds;
                Refresh();
            }

            if (_cam == null) _cam = Camera.main;
            if (_cam == null) return;
            Vector3 origin = _cam.transform.position;

            float range = StarNavPlugin.VitiBeamRange.Value;
            // The fade end is kept at least 1 beyond range, so the division below never reaches
            // zero; for example, range 100 with a fade setting of 50 gives 101, and a beam 100.5
            // away gets alpha 0.5.
            float fade = Mathf.Max(range + 1f, StarNavPlugin.VitiBeamFade.Value);
            float height = StarNavPlugin.VitiBeamHeight.Value;
            float baseWidth = StarNavPlugin.VitiBeamWidth.Value;
            // The beam is strongest at night and fades back to a thin presence by day.
            float night = Mathf.Clamp01((StarNavPlugin.SkyState.NightInt - 0.1f) / 0.6f);
            // NightInt of 0.1 or less gives night 0 and a factor of 0.22; 0.7 or more gives 1 and
            // 0.62; NightInt 0.4 gives 0.5 and 0.42.
            float strength = StarNavPlugin.VitiBeamStrength.Value * Mathf.Lerp(0.22f, 0.62f, night);

            // The material is shared by all beams, so this one assignment moves them all to the
            // queue the weather layer picked; it is written only when it changes.
            int queue = _weather.ReadSky();
            if (_mat.renderQueue != queue) _mat.renderQueue = queue;

            foreach (var beam in _beams.Values)
            {
                var p = beam.Info.FlamePos;
                // Distance is horizontal only, so height above or below the flame affects neither
                // fading, width nor facing.
                var d = p - origin;
                d.y = 0f;
                float dist = d.magnitude;

                float a = dist <= range ? 1f : Mathf.Clamp01(1f - (dist - range) / (fade - range));
                // Stand directly underneath it and the beam thins to nothing
                // rather than pasting itself across the screen.
                if (dist < 3f) a *= dist / 3f;
                // Below this threshold the shaft and its weather effects are switched off rather
                // than drawn invisibly.
                if (a <= 0.001f)
                {
                    Hide(beam);
                    continue;
                }
                beam.Go.SetActive(true);

                // Width grows from 83% of the setting at 5 m to the full setting at 60 m, and
                // never drops below dist/300 so that far beams keep some size; at 600 m that floor
                // is 2 units whatever the setting.
                float width = Mathf.Max(baseWidth * Mathf.Lerp(0.83f, 1f, Mathf.InverseLerp(5f, 60f, dist)), dist / 300f);
                // Two unsynchronised sines keep this factor within 0.88..1.12.
                float pulse = 1f + 0.08f * Mathf.Sin(Time.time * 2.3f + beam.Phase)
                                 + 0.04f * Mathf.Sin(Time.time * 5.1f + beam.Phase * 2f);

                // Position is reapplied every frame because Refresh may have replaced Info with a
                // moved flame.
                beam.Go.transform.position = beam.Info.FlamePos;
                // d points from the camera to the beam on the ground plane, so the flat quad turns
                // only about the vertical axis to face the viewer; the guard avoids a near-zero
                // look vector when the camera stands at the flame.
                if (dist > 0.01f)
                    beam.Go.transform.rotation = Quaternion.LookRotation(d);
                beam.Go.transform.localScale = new Vector3(width, height, width);

                var col = BiomeColor(beam.Info.Biome);
                // Alpha multiplies distance fade, day/night strength and pulse, then dims to 70%
                // up close and rises to full by 65 m; for example, a = 1, strength 0.42, pulse 1
                // and dist 200 give ≈ 0.38.
                col.a = Mathf.Clamp01(a * strength * pulse * 0.9f
                                       * Mathf.Lerp(0.7f, 1f, Mathf.InverseLerp(6f, 65f, dist)));
                // The block must be set on the renderer again for the new color to take effect.
                beam.Block.SetColor("_RendererColor", col);
                beam.Renderer.SetPropertyBlock(beam.Block);

                // Where the weather layer reports a notch, the shaft fades out over
                // that span using its own cloud-fade mesh.
                _weather.Update(beam.Weather, beam.Info.FlamePos, origin, height, width, dist, col, beam.Phase,
                                out float notchFrom, out float notchTo);
                // The notch comes back in world height and is divided by height to get the mesh's
                // 0..1 span; an empty span (from ≥ to) puts the shared mesh back.
                if (notchFrom < notchTo)
                {
                    if (beam.CloudFade == null) beam.CloudFade = new ShaftMesh(true);
                    // Update rebuilds only when the span has moved by 0.0005 or more, so a steady
                    // notch costs nothing per frame.
                    beam.Filter.sharedMesh = beam.CloudFade.Update(notchFrom / height, notchTo / height);
                }
                else if (beam.Filter.sharedMesh != _mesh)
                {
                    beam.Filter.sharedMesh = _mesh;
                }
            }
        }

        /// <summary>
        /// The beam stays in the dictionary, so it reappears later without being rebuilt.
        /// </summary>
        private void Hide(Beam beam)
        {
            beam.Go.SetActive(false);
            _weather?.Hide(beam.Weather);
        }

        // ---- discovery / reconcile ------------------------------------

        private void Refresh()
        {
            // On a failed read the existing shafts are kept unchanged, and the next attempt comes
            // after RefreshSeconds.
            List<VitiPiece.Beacon> list;
            try { list = VitiPiece.ReadRegistry(); }
            catch (System.Exception e) { StarNavPlugin.Log.LogWarning("Viti registry read failed: " + e.Message); return; }

            // Known keys only get their Info replaced, so the GameObject, property block and phase
            // persist across refreshes; a key repeated in the list updates the same entry.
            var seen = new HashSet<string>();
            foreach (var info in list)
            {
                string key = info.Key;
                seen.Add(key);
                if (_beams.TryGetValue(key, out var beam))
                    beam.Info = info;
                else
                    _beams[key] = MakeBeam(key, info);
            }

            // Stale keys are collected first because removing from a Dictionary while enumerating
            // it throws.
            var stale = new List<string>();
            foreach (var kv in _beams)
                if (!seen.Contains(kv.Key))
                    stale.Add(kv.Key);

            // Each stale beam releases its GameObject, its cloud mesh and its weather effects,
            // which would otherwise outlive the beacon.
            foreach (string k in stale)
            {
                Object.Destroy(_beams[k].Go);
                _beams[k].CloudFade?.Dispose();
                _weather.Remove(_beams[k].Weather);
                _beams.Remove(k);
            }
        }

        private Beam MakeBeam(string key, VitiPiece.Beacon info)
        {
            var go = new GameObject("VitiBeam_" + key);
            // Parented to this object so that the shafts are destroyed with it.
            go.transform.SetParent(transform, false);
            go.transform.position = info.FlamePos;

            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _mesh;

            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _mat;
            // The shaft is only a transparent tinted quad, so shadows, probes, motion vectors and
            // occlusion are all switched off.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            mr.allowOcclusionWhenDynamic = false;

            // Each beam gets its own property block, so it can carry its own color without copying
            // the material; the color stays white until the first LateUpdate.
            var block = new MaterialPropertyBlock();
            block.SetTexture("_MainTex", _tex);
            block.SetColor("_RendererColor", Color.white);
            block.SetVector("_Flip", new Vector4(1f, 1f, 1f, 1f));
            block.SetFloat("_EnableExternalAlpha", 0f);
            mr.SetPropertyBlock(block);

            return new Beam
            {
                Info = info,
                Go = go,
                Filter = mf,
                Renderer = mr,
                Block = block,
                Phase = Random.value * 6.28f,
                Weather = new VitiWeather.Effects(transform),
            };
        }

        // ---- per-biome colors -----------------------------------------

        /// <summary>Beam color, one per biome.</summary>
        public static Color BiomeColor(Heightmap.Biome b)
        {
            // Unlisted biomes, including None, get a warm default; VitiIcons falls back to these
            // colors for the biomes it does not list.
            switch (b)
            {
                case Heightmap.Biome.Meadows:       return new Color(0.94f, 0.77f, 0.49f);
                case Heightmap.Biome.BlackForest:   return new Color(0.56f, 0.73f, 0.51f);
                case Heightmap.Biome.Swamp:         return new Color(0.69f, 0.72f, 0.42f);
                case Heightmap.Biome.Mountain:      return new Color(0.56f, 0.72f, 0.84f);
                case Heightmap.Biome.Plains:        return new Color(0.91f, 0.64f, 0.37f);
                case Heightmap.Biome.Mistlands:     return new Color(0.65f, 0.57f, 0.77f);
                case Heightmap.Biome.AshLands:      return new Color(0.87f, 0.46f, 0.30f);
                case Heightmap.Biome.DeepNorth:     return new Color(0.68f, 0.82f, 0.80f);
                case Heightmap.Biome.Ocean:         return new Color(0.52f, 0.68f, 0.79f);
                default:                            return new Color(0.86f, 0.75f, 0.55f);
            }
        }

        // ---- visible shaft geometry -----------------------------------

        private sealed class ShaftMesh
        {
            /// <summary>
            /// Extra rows a cloud-fade mesh adds across the notch span, giving the fade enough
            /// vertices to change smoothly.
            /// </summary>
            private const int FadeRows = 7;

            private readonly float[] _rows;
            private readonly Vector3[] _vertices;
            private readonly Vector2[] _uv;
            private readonly Color[] _colors;
            private readonly Mesh _mesh;
            /// <summary>
            /// Last span built; the initial -1 makes the first Update always build.
            /// </summary>
            private float _start;
            private float _end;

            /// <summary>
            /// Each row is a left and right vertex at one height; a plain mesh has the five profile
            /// rows, a cloud-fade mesh twelve.
            /// </summary>
            internal ShaftMesh(bool cloudFade = false)
            {
                _mesh = new Mesh { name = "Viti shaft" };
                _start = _end = -1f;
                int profileRows = ProfileHeights.Length;
                int rows = cloudFade ? profileRows + FadeRows : profileRows;
                _rows = new float[rows];
                _vertices = new Vector3[rows * 2];
                _uv = new Vector2[rows * 2];
                _colors = new Color[rows * 2];
                // Cloud-fade meshes are rewritten whenever the notch moves.
                if (cloudFade) _mesh.MarkDynamic();
                // Vertices are assigned before triangles because Unity rejects triangle indices
                // beyond the current vertex count.
                _mesh.vertices = _vertices;

                int[] tris = new int[(_rows.Length - 1) * 6];
                for (int i = 0; i < _rows.Length - 1; i++)
                {
                    // The gap between rows i and i+1 becomes two triangles over v, v+1 (row i) and
                    // v+2, v+3 (row i+1); five rows give four quads and 24 indices.
                    int v = i * 2, t = i * 6;
                    tris[t] = v;
                    tris[t + 1] = v + 2;
                    tris[t + 2] = v + 1;
                    tris[t + 3] = v + 1;
                    tris[t + 4] = v + 2;
                    tris[t + 5] = v + 3;
                }
                _mesh.triangles = tris;
            }

            /// <summary>Visible height span, in beam heights; no-op when unchanged.</summary>
            internal Mesh Update(float start, float end)
            {
                if (Mathf.Abs(_start - start) < 0.0005f && Mathf.Abs(_end - end) < 0.0005f) return _mesh;
                _start = start;
                _end = end;
                // Rows are reset to the profile heights on every rebuild, so fade rows from an
                // earlier span do not pile up.
                System.Array.Copy(ProfileHeights, _rows, ProfileHeights.Length);
                if (_rows.Length > ProfileHeights.Length)
                {
                    // Extra rows spread evenly across the fade span, merged in height order.
                    for (int k = 0; k < FadeRows; k++)
                        _rows[ProfileHeights.Length + k] = Mathf.Lerp(start, end, k / (FadeRows - 1f));
                    System.Array.Sort(_rows);
                }
                // seg only moves forward, which works because the rows are ascending; it stops at
                // the last segment, so heights above 1 take the top values (half-width 0.16, alpha
                // 0).
                int seg = 0;
                for (int i = 0; i < _rows.Length; i++)
                {
                    float h = _rows[i];
                    // Walk to the profile segment containing this row.
                    while (seg < ProfileHeights.Length - 2 && h > ProfileHeights[seg + 1]) seg++;

                    float t = Mathf.InverseLerp(ProfileHeights[seg], ProfileHeights[seg + 1], h);
                    float w = Mathf.Lerp(ProfileWidths[seg], ProfileWidths[seg + 1], t);
                    float alpha = Mathf.Lerp(ProfileAlphas[seg], ProfileAlphas[seg + 1], t);
                    // The fade is 1 up to start, eases to 0 at end and stays 0 above it; for
                    // example, start 0.4 and end 0.6 give a row at 0.5 a fade of 0.5.
                    float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, h));

                    int k = i * 2;
                    // Half-width w lies either side of x = 0, so scale 1 gives a base one unit
                    // wide; u runs 0..1 across the beam texture and v follows height.
                    _vertices[k] = new Vector3(-w, h, 0f);
                    _vertices[k + 1] = new Vector3(w, h, 0f);
                    _uv[k] = new Vector2(0f, h);
                    _uv[k + 1] = new Vector2(1f, h);
                    _colors[k] = _colors[k + 1] = new Color(1f, 1f, 1f, alpha * fade);
                }
                _mesh.vertices = _vertices;
                _mesh.uv = _uv;
                _mesh.colors = _colors;
                // Always bound the full profile.
                _mesh.bounds = new Bounds(
                    new Vector3(0f, 0.5f, 0f),
                    new Vector3(1f, 1f, 0.01f));
                return _mesh;
            }

            /// <summary>
            /// Unity meshes are not released by garbage collection, so the mesh must be destroyed
            /// here.
            /// </summary>
            internal void Dispose() { Object.Destroy(_mesh); }
        }
    }

    /// <summary>Per-biome limit and price for Viti pieces: each biome allows a fixed number,
    /// and every build costs the piece's own requirements times one more than the number
    /// already standing in that biome.</summary>
    internal static class VitiBuilding
    {
        internal const int BaseAmount = 40;
        /// <summary>
        /// At most this many beacons per biome; it also caps the price multiplier, so the tenth
        /// beacon costs ten times the base.
        /// </summary>
        internal const int BiomeLimit = 10;

        /// <summary>
        /// A different ZoneSystem instance from this one discards the pending changes.
        /// </summary>
        private static ZoneSystem s_zone;
        /// <summary>
        /// Key → biome of every standing beacon as seen this frame: the registry plus the pending
        /// overlay.
        /// </summary>
        private static readonly Dictionary<string, Heightmap.Biome> s_standing = new Dictionary<string, Heightmap.Biome>();
        /// <summary>
        /// Local changes the registry may not show yet; a default biome marks a removal, and Until
        /// is a realtime deadline after which the entry is dropped.
        /// </summary>
        private static readonly Dictionary<string, (Heightmap.Biome Biome, float Until)> s_pending = new Dictionary<string, (Heightmap.Biome, float)>();
        /// <summary>
        /// Reused scratch list, since entries cannot be removed from s_pending while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<string> s_acknowledged = new List<string>();
        private static int s_frame = -1;

        /// <summary>Piece-catalog counts, shared by the max-well icon and the build gate.</summary>
        internal static int Count(Heightmap.Biome biome)
        {
            // Keys are unique in the dictionary, so a beacon listed twice counts once.
            Refresh();
            int count = 0;
            foreach (var value in s_standing.Values)
                if (value == biome) count++;
            return count;
        }

        /// <summary>Rebuilt once per frame from the registry, overlaid with recent changes not yet confirmed.</summary>
        private static void Refresh()
        {
            var zone = ZoneSystem.instance;
            // Resetting s_frame forces a rebuild even if the instance changed within one frame.
            if (s_zone != zone) { s_zone = zone; s_pending.Clear(); s_frame = -1; }
            if (s_frame == Time.frameCount) return;
            s_frame = Time.frameCount;
            s_standing.Clear();
            foreach (var beacon in VitiPiece.ReadRegistry())
                s_standing[beacon.Key] = beacon.Biome;
            float now = Time.realtimeSinceStartup;
            s_acknowledged.Clear();
            foreach (var pair in s_pending)
            {
                // An entry is settled once the registry agrees (a placement's key present, a
                // removal's key absent) or its 10 s are up; until then it overrides the registry.
                // For example, right after a Mountain beacon K is placed, Count(Mountain) already
                // includes K although this frame's read lacks it.
                bool missing = pair.Value.Biome == default;
                if (s_standing.ContainsKey(pair.Key) != missing || now >= pair.Value.Until)
                    s_acknowledged.Add(pair.Key);
                else if (missing)
                    s_standing.Remove(pair.Key);
                else
                    s_standing[pair.Key] = pair.Value.Biome;
            }
            foreach (string key in s_acknowledged) s_pending.Remove(key);
        }

        internal static void NoteRemoval(string key) { NoteChange(key, default); }
        private static void NoteChange(string key, Heightmap.Biome biome)
        {
            // Rebuilding first keeps this frame's view current, so the edit below lasts for the
            // rest of the frame and the pending entry reapplies it on later frames.
            Refresh();
            s_pending[key] = (biome, Time.realtimeSinceStartup + 10f);
            if (biome == default) s_standing.Remove(key);
            else s_standing[key] = biome;
        }

        /// <summary>The piece's own requirements, scaled by how many already stand in this biome.</summary>
        internal static Piece.Requirement[] Price(Piece piece, int count)
        {
            // New Requirement objects are built, so the piece's own list is never changed; with a
            // count of 3, a requirement of 5 becomes 20.
            var resources = new Piece.Requirement[piece.m_resources.Length];
            for (int i = 0; i < resources.Length; i++)
            {
                var source = piece.m_resources[i];
                resources[i] = new Piece.Requirement
                {
                    m_resItem = source.m_resItem,
                    m_amount = AmountFor(source.m_amount, count),
                    m_recover = source.m_recover,
                };
            }
            return resources;
        }

        /// <summary>The rule, pure: the base amount times one more than the standing count, capped at the limit.</summary>
        internal static int AmountFor(int baseAmount, int standing) => baseAmount * System.Math.Min(standing + 1, BiomeLimit);

        /// <summary>
        /// Carries one placement from the TryPlacePiece prefix, through RecordPlacement on the new
        /// object, to UseQuotedPayment when resources are taken; Recorded marks that the object got
        /// its cost.
        /// </summary>
        private sealed class PlacementQuote
        {
            internal Player Player;
            internal Piece Piece;
            internal Piece.Requirement[] Cost;
            internal bool Recorded;
        }
        /// <summary>
        /// Only one quote exists at a time; each TryPlacePiece on a beacon replaces it.
        /// </summary>
        private static PlacementQuote s_quote;

        /// <summary>Records the quoted cost on the placed object and notes it as standing.</summary>
        internal static void RecordPlacement(VitiBeacon beacon, ZDO data)
        {
            // Skips objects that are not the quoted biome's beacon and quotes already recorded, so
            // one quote is recorded at most once.
            if (s_quote == null || s_quote.Recorded || beacon.FixedBiome == default
                || s_quote.Piece.GetComponent<VitiBeacon>().FixedBiome != beacon.FixedBiome) return;
            VitiPiece.RecordPaidCost(s_quote.Cost, data);
            NoteChange(beacon.RecordPlacement(data), beacon.FixedBiome);
            s_quote.Recorded = true;
        }

        /// <summary>Only within that placement window, for the exact quoted instance.</summary>
        internal static bool UseQuotedPayment(Player player, ref Piece.Requirement[] requirements)
        {
            // Matched by array identity against the quoted piece's own list, so payments for other
            // pieces pass through untouched; clearing the quote makes it single-use.
            if (s_quote == null || !s_quote.Recorded || player != s_quote.Player
                || requirements != s_quote.Piece.m_resources) return false;
            requirements = s_quote.Cost;
            s_quote = null;
            return true;
        }

        private static string LimitText(Heightmap.Biome biome) =>
            string.Format("{0} Viti limit reached ({1}). Dismantle one to build another.",
                BossAltars.TerritoryName(biome), BiomeLimit);

        /// <summary>Free when free build is on, the player's placement cost is off, or the piece's free-build key is set.</summary>
        private static bool IsFree(Player player, Piece piece) => VitiPiece.FreeBuild
            || player != null && player.PlacementCostDisabled
            || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());

        /// <summary>
        /// Count includes pending changes, so the limit holds even before the registry shows a
        /// beacon placed moments ago.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class TryPlace
        {
            private static bool Prefix(Player __instance, Piece __0, ref bool __result)
            {
                // Pieces without a VitiBeacon or a fixed biome use the game's own logic unchanged.
                if (__0 == null || !__0.TryGetComponent<VitiBeacon>(out var beacon) || beacon.FixedBiome == default) return true;
                int count = Count(beacon.FixedBiome);
                if (count >= BiomeLimit)
                {
                    __instance.Message(MessageHud.MessageType.Center, LimitText(beacon.FixedBiome));
                    __result = false;
                    return false;
                }
                bool free = IsFree(__instance, __0);
                // A free build quotes an empty cost, so the later payment swap takes nothing.
                Piece.Requirement[] cost = free ? System.Array.Empty<Piece.Requirement>() : Price(__0, count);
                if (!free)
                {
                    var inventory = __instance.GetInventory();
                    // Each scaled amount is checked against the inventory by shared item name; for
                    // example, 9 standing and a base of 2 needs 20.
                    foreach (var require in cost)
                        if (inventory.CountItems(require.m_resItem.m_itemData.m_shared.m_name) < require.m_amount)
                        {
                            __instance.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                            __result = false;
                            return false;
                        }
                }
                s_quote = new PlacementQuote { Player = __instance, Piece = __0, Cost = cost };
                return true;
            }

            /// <summary>
            /// The finalizer runs even when the original throws; a failed or thrown placement drops
            /// the quote, so it cannot pay for a later one.
            /// </summary>
            private static void Finalizer(bool __result, System.Exception __exception) { if (!__result || __exception != null) s_quote = null; }
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class ClearQuote
        {
            /// <summary>
            /// Runs after every UpdatePlacement, so no quote survives past that call.
            /// </summary>
            private static void Finalizer() { s_quote = null; }
        }

        // Price check and hover, both by swapping the field the game reads: each
        // prefix puts in the price of the next build, and the finalizer puts the
        // piece's own list back.
        [HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
        private static class CheckPrice
        {
            /// <summary>
            /// __state stays null for other modes and pieces, which tells the finalizer there is
            /// nothing to restore; the limit itself is enforced in TryPlace, not here.
            /// </summary>
            private static void Prefix(Piece __0, Player.RequirementMode __1, out Piece.Requirement[] __state)
            {
                __state = null;
                if (__1 != Player.RequirementMode.CanBuild || __0 == null || !__0.TryGetComponent<VitiBeacon>(out var beacon) || beacon.FixedBiome == default) return;
                __state = __0.m_resources;
                int count = Count(beacon.FixedBiome);
                __0.m_resources = IsFree(Player.m_localPlayer, __0) || count >= BiomeLimit ? System.Array.Empty<Piece.Requirement>() : Price(__0, count);
            }

            /// <summary>
            /// This also runs when the check throws, so the shared piece is never left with the
            /// swapped list.
            /// </summary>
            private static void Finalizer(Piece __0, Piece.Requirement[] __state) { if (__state != null) __0.m_resources = __state; }
        }

        [HarmonyPatch(typeof(Hud), "SetupPieceInfo")]
        private static class ShowPrice
        {
            /// <summary>
            /// A default tuple with null Resources means nothing was swapped.
            /// </summary>
            private static void Prefix(Piece __0, out (Piece.Requirement[] Resources, string Description) __state)
            {
                __state = default;
                if (__0 == null || !__0.TryGetComponent<VitiBeacon>(out var beacon) || beacon.FixedBiome == default) return;
                var biome = beacon.FixedBiome;
                // Pending changes are counted, so the hover moves from, say, 3/10 to 4/10 the
                // moment a beacon is placed.
                int count = Count(biome);
                string territory = BossAltars.TerritoryName(biome);
                __state = (__0.m_resources, __0.m_description);
                __0.m_resources = IsFree(Player.m_localPlayer, __0) || count >= BiomeLimit ? System.Array.Empty<Piece.Requirement>() : Price(__0, count);
                // The hover gets the territory and the built count, or the limit once reached.
                __0.m_description += count >= BiomeLimit ? "\n" + LimitText(biome)
                    : string.Format("\n{0} only · {1}/{2} built", territory, count, BiomeLimit);
            }

            private static void Finalizer(Piece __0, (Piece.Requirement[] Resources, string Description) __state)
            {
                // Restoring the description keeps the suffix from being appended again on the next
                // call.
                if (__state.Resources == null) return;
                __0.m_resources = __state.Resources;
                __0.m_description = __state.Description;
            }
        }
    }
}
