/*
 * Draws two effects for each upright light beam: a tinted quad where the beam meets a cloud layer,
 * and a small burst of lit rain streaks around its source. The constructor builds the shared
 * materials, quad mesh and generated textures once. Each source owns an Effects instance, and its
 * renderers are made only when first needed. ReadSky should run before Update: it rescans the
 * cloud renderers when the environment instance changes, caches rain, glow gain and cloud density,
 * and moves the halo's render queue above the active clouds. Hide deactivates a source's objects,
 * Remove destroys them, and Dispose frees only the shared assets.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace StarNav
{
    internal sealed class VitiWeather : System.IDisposable
    {
        /// <summary>
        /// Per-source state: Halo, Tint and Rain stay null until first needed, and CheckCoverAt
        /// with Exposed limits the roof test to once every 1.3 seconds.
        /// </summary>
        internal sealed class Effects
        {
            internal readonly Transform Parent;
            internal MeshRenderer Halo;
            internal MaterialPropertyBlock Tint;
            internal ParticleSystem Rain;
            internal float CheckCoverAt;
            internal bool Exposed;

            internal Effects(Transform parent)
            {
                Parent = parent;
            }
        }

        private readonly Material _haloMaterial;
        private readonly Material _rainMaterial;
        private readonly Mesh _quad;
        private readonly Texture2D _haloTexture;
        private readonly Texture2D _rainTexture;
        /// <summary>
        /// Rebuilt only when EnvMan.instance changes; AddLayer keeps it free of nulls and
        /// duplicates.
        /// </summary>
        private readonly List<MeshRenderer> _cloudLayers = new List<MeshRenderer>();
        private EnvMan _environment;
        /// <summary>
        /// Cached by ReadSky and read by Update and UpdateRain; _rain is forced to 0 unless
        /// SkyState.Wet is set.
        /// </summary>
        private float _rain;
        private float _gain;
        private float _cloudDensity;

        internal VitiWeather(Shader shader)
        {
            // One generator serves both: drop true gives a 16 px streak, false a 96 px noisy glow.
            _haloTexture = MakeTexture(false);
            _rainTexture = MakeTexture(true);

            _haloMaterial = new Material(shader);
            _haloMaterial.name = "Viti cloud scatter";
            _haloMaterial.mainTexture = _haloTexture;
            // Starting queue only, since ReadSky resets the halo queue on every call; the rain
            // queue set below is never changed.
            _haloMaterial.renderQueue = 2995;

            _rainMaterial = new Material(shader);
            _rainMaterial.name = "Viti light caught in rain";
            _rainMaterial.mainTexture = _rainTexture;
            _rainMaterial.renderQueue = 2940;

            _quad = new Mesh();
            _quad.name = "Viti cloud scatter";
            // Unit quad centred on the origin in the XY plane, so the transform's scale gives its
            // size directly and LookRotation turns its face.
            _quad.vertices = new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f)
            };
            _quad.uv = new Vector2[]
            {
                Vector2.zero,
                Vector2.up,
                Vector2.one,
                Vector2.right
            };
            _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        }

        internal int ReadSky()
        {
            var sky = EnvMan.instance;
            // Unity's == treats a destroyed object as null, so a new or destroyed environment
            // forces a rescan; otherwise the cached list is kept.
            if (_environment != sky)
            {
                _environment = sky;
                _cloudLayers.Clear();
                if (sky != null)
                {
                    // Passing true to GetComponentsInChildren also finds inactive cloud_plane
                    // renderers under the parent of m_clouds.
                    var container = sky.m_clouds != null ? sky.m_clouds.transform.parent : null;
                    if (container != null)
                    {
                        foreach (var renderer in container.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            if (renderer.name.StartsWith("cloud_plane", System.StringComparison.OrdinalIgnoreCase))
                            {
                                AddLayer(renderer);
                            }
                        }
                    }

                    // The named clouds are added even if the name scan missed them; AddLayer skips
                    // nulls and repeats.
                    AddLayer(sky.m_clouds);
                    AddLayer(sky.m_rainClouds);
                    AddLayer(sky.m_rainCloudsDownside);
                }
            }

            _gain = StarNavPlugin.VitiWeatherGlow.Value;
            _rain = Mathf.Clamp01(StarNavPlugin.SkyState.RainCloudAlpha);
            if (!StarNavPlugin.SkyState.Wet)
            {
                _rain = 0f;
            }

            // Maps opacity 7.5 to 18 onto 0 to 1, so 12.75 gives 0.5 and anything at or below 7.5
            // gives 0.
            _cloudDensity = Mathf.InverseLerp(7.5f, 18f, StarNavPlugin.SkyState.CloudOpacity);
            // Rises to one past the highest active cloud queue: a cloud at 3000 gives 3001,
            // clamped to 2900 to 4999, and the halo then goes to 3002 so it draws after the
            // clouds.
            var queue = 2900;
            foreach (var layer in _cloudLayers)
            {
                if (IsActiveCloudLayer(layer) && layer.sharedMaterial != null)
                {
                    queue = Mathf.Max(queue, layer.sharedMaterial.renderQueue + 1);
                }
            }

            queue = Mathf.Clamp(queue, 2900, 4999);
            if (_haloMaterial.renderQueue != queue + 1)
            {
                _haloMaterial.renderQueue = queue + 1;
            }

            return queue;
        }

        private void AddLayer(MeshRenderer renderer)
        {
            if (renderer != null && !_cloudLayers.Contains(renderer))
            {
                _cloudLayers.Add(renderer);
            }
        }

        private bool IsActiveCloudLayer(MeshRenderer renderer)
        {
            // Disabled, inactive or force-hidden renderers never count as cloud cover.
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy || renderer.forceRenderingOff)
            {
                return false;
            }

            // Rain cloud layers only count while it is actually raining.
            if (renderer == _environment.m_rainClouds
                || renderer == _environment.m_rainCloudsDownside
                || renderer.name.IndexOf("rain", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Uses the same 0.04 rain cut as UpdateRain.
                return _rain > 0.04f;
            }

            return true;
        }

        /// <summary>
        /// The ceiling starts at the beam top, and each active layer the beam meets below the
        /// current ceiling lowers it, so after the loop it holds the lowest hit. fadeStart and
        /// fadeEnd are heights along the beam, and both stay equal to height when nothing is hit or
        /// the eye is above the layer.
        /// </summary>
        internal void Update(Effects fx, Vector3 flame, Vector3 eye, float height, float width, float distance, Color light, float phase, out float fadeStart, out float fadeEnd)
        {
            fadeStart = fadeEnd = height;
            var found = false;
            var normal = Vector3.up;
            var ceiling = flame + Vector3.up * height;
            foreach (var layer in _cloudLayers)
            {
                Vector3 contact;
                Vector3 layerNormal;
                if (!IsActiveCloudLayer(layer) || !TryIntersect(layer, flame, ceiling.y, out contact, out layerNormal))
                {
                    continue;
                }

                found = true;
                ceiling = contact;
                normal = layerNormal;
            }

            if (found)
            {
                var spread = ceiling.y - flame.y;
                var density = Mathf.Max(_cloudDensity, _rain);
                // Signed distance of the eye from the contact along the surface normal; a negative
                // value means the eye is below the layer.
                var eyeHeight = Vector3.Dot(eye - ceiling, normal);

                if (eyeHeight < 0f)
                {
                    // The eye is below the cloud layer: fade the beam out near the cloud base.
                    var under = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(-eyeHeight / 4f));
                    // With height 40 and spread 20: density 0 gives tail 32, fadeStart 20 −
                    // min(24, 6.4) = 13.6, fadeEnd min(40, 52) = 40; density 1 gives tail 8,
                    // fadeStart 14, fadeEnd 28.
                    var tail = Mathf.Lerp(32f, 8f, density);
                    var grounded = Mathf.Max(0f, spread - Mathf.Min(tail * 0.75f, spread * 0.32f));
                    fadeStart = Mathf.Lerp(height, grounded, under);
                    fadeEnd = Mathf.Lerp(height, Mathf.Min(height, spread + tail), under);
                }

                // Full strength once the hit lies below 75% of the beam height, and fading to 0 as
                // it nears the top: spread 35 of 40 gives 0.5 before smoothing.
                var nearness = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - spread / height) * 4f));
                // Rain shifts the factor from cloudDensity × 0.36 toward 0.64, and the result is
                // capped at 0.29.
                var alpha = Mathf.Min(0.29f, light.a * _gain * nearness * Mathf.Lerp(_cloudDensity * 0.36f, 0.64f, _rain));
                if (alpha > 0.006f)
                {
                    EnsureHalo(fx);
                    fx.Halo.gameObject.SetActive(true);
                    var rainBoost = Mathf.Lerp(3f, 9f, _rain);
                    // Pushed 0.24 off the surface toward the eye's side, and turned so the quad
                    // lies along the surface.
                    fx.Halo.transform.position = ceiling + normal * (eyeHeight >= 0f ? 0.24f : -0.24f);
                    fx.Halo.transform.rotation = Quaternion.LookRotation(-normal, Vector3.forward);
                    // For example, width 2 and spread 20 give 4.8 + 0.46 = 5.26, plus 3 with no
                    // rain, then a ±7% pulse about 16 s long offset by phase; x is 1.22 times
                    // wider.
                    var scale = Mathf.Clamp(width * 2.4f + spread * 0.023f, 3f, 16f) + rainBoost;
                    scale *= 1f + 0.07f * Mathf.Sin(Time.time * 0.39f + phase);
                    fx.Halo.transform.localScale = new Vector3(scale * 1.22f, scale, 1f);
                    var tint = light;
                    tint.a = alpha;
                    // Colour goes through the property block, so every halo can share one
                    // material.
                    fx.Tint.SetColor("_RendererColor", tint);
                    fx.Halo.SetPropertyBlock(fx.Tint);
                }
                else if (fx.Halo != null)
                {
                    fx.Halo.gameObject.SetActive(false);
                }
            }
            else if (fx.Halo != null)
            {
                fx.Halo.gameObject.SetActive(false);
            }

            // Rain is driven whether or not a halo is shown.
            UpdateRain(fx, flame, width, distance, light);
        }

        // Treats the layer as a dome over its local bounds and returns the contact point
        // and surface normal above the flame.
        private static bool TryIntersect(MeshRenderer layer, Vector3 flame, float ceiling, out Vector3 contact, out Vector3 normal)
        {
            contact = default(Vector3);
            var transform = layer.transform;
            normal = transform.up;
            // Skip layers that stand on edge.
            if (Mathf.Abs(normal.y) < 0.01f)
            {
                return false;
            }

            // The flame is moved into layer space and normalised against the bounds' XZ ellipse;
            // inside below 1 means the flame lies under the footprint.
            var bounds = layer.localBounds;
            var local = transform.InverseTransformPoint(flame);
            if (bounds.extents.x < 0.001f || bounds.extents.z < 0.001f)
            {
                return false;
            }

            var x = (local.x - bounds.center.x) / bounds.extents.x;
            var z = (local.z - bounds.center.z) / bounds.extents.z;
            var inside = x * x + z * z;
            if (inside >= 1f)
            {
                return false;
            }

            // For example, x 0.6 and z 0 give inside 0.36 and apexFactor 0.8, so the contact sits
            // 80% of the way from bounds.min.y to bounds.max.y.
            var apexFactor = Mathf.Sqrt(1f - inside);
            var y = Mathf.Lerp(bounds.min.y, bounds.max.y, apexFactor);
            contact = transform.TransformPoint(new Vector3(local.x, y, local.z));
            // The hit must lie strictly between the flame and the lowest ceiling found so far.
            if (contact.y <= flame.y || contact.y >= ceiling)
            {
                return false;
            }

            if (bounds.size.y > 0.001f)
            {
                // The local normal tilts outward with x and z and is mapped to world space by the
                // inverse-transpose, which keeps normals perpendicular under non-uniform scale;
                // flat bounds keep transform.up.
                var localNormal = new Vector3(x / bounds.extents.x, apexFactor / bounds.size.y, z / bounds.extents.z);
                normal = transform.worldToLocalMatrix.transpose.MultiplyVector(localNormal).normalized;
            }

            return true;
        }

        /// <summary>
        /// Builds the halo child once per Effects, sharing the quad and material; shadows, probes
        /// and motion vectors are turned off, and the new block sets _Flip to one.
        /// </summary>
        private void EnsureHalo(Effects fx)
        {
            if (fx.Halo != null)
            {
                return;
            }

            var quad = new GameObject("Viti cloud scatter");
            quad.transform.SetParent(fx.Parent, false);
            quad.AddComponent<MeshFilter>().sharedMesh = _quad;
            fx.Halo = quad.AddComponent<MeshRenderer>();
            fx.Halo.sharedMaterial = _haloMaterial;
            fx.Halo.shadowCastingMode = ShadowCastingMode.Off;
            fx.Halo.receiveShadows = false;
            fx.Halo.lightProbeUsage = LightProbeUsage.Off;
            fx.Halo.reflectionProbeUsage = ReflectionProbeUsage.Off;
            fx.Halo.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            fx.Tint = new MaterialPropertyBlock();
            fx.Tint.SetVector("_Flip", Vector4.one);
        }

        private void UpdateRain(Effects fx, Vector3 flame, float width, float distance, Color light)
        {
            // Rain is hidden when glow is off, rain is under 0.04, or the source is farther than
            // 55 units.
            if (_gain <= 0f || _rain < 0.04f || distance > 55f)
            {
                if (fx.Rain != null)
                {
                    fx.Rain.gameObject.SetActive(false);
                }

                return;
            }

            // The roof probe, 0.6 above the flame, runs at most every 1.3 s; frames in between
            // reuse Exposed.
            if (Time.time >= fx.CheckCoverAt)
            {
                fx.CheckCoverAt = Time.time + 1.3f;
                fx.Exposed = !Cover.IsUnderRoof(flame + Vector3.up * 0.6f);
            }

            if (!fx.Exposed)
            {
                if (fx.Rain != null)
                {
                    fx.Rain.gameObject.SetActive(false);
                }

                return;
            }

            if (fx.Rain == null)
            {
                fx.Rain = MakeRain(fx.Parent);
            }

            // The emitter sits 5.8 above the flame, and its box is 0.79 of the beam width across.
            fx.Rain.transform.position = flame + Vector3.up * 5.8f;
            var shape = fx.Rain.shape;
            shape.scale = new Vector3(width * 0.79f, 0.35f, width * 0.79f);
            var main = fx.Rain.main;
            // Color is a struct, so only this copy changes. With rain, gain and light.a all 1 at
            // distance 27.5, this gives 0.45, which is capped to 0.32.
            light.a = Mathf.Min(0.32f, _rain * _gain * light.a * (1f - distance / 55f) * 0.9f);
            main.startColor = light;
            var emission = fx.Rain.emission;
            // From 15 streaks per second in light rain to 44 at full rain.
            emission.rateOverTime = 15f + _rain * 29f;
            // Play runs only when the object is switched back on, so active frames don't restart
            // it.
            if (!fx.Rain.gameObject.activeSelf)
            {
                fx.Rain.gameObject.SetActive(true);
                fx.Rain.Play();
            }
        }

        private ParticleSystem MakeRain(Transform parent)
        {
            var rain = new GameObject("Viti lit rain");
            rain.transform.SetParent(parent, false);
            // Made inactive so UpdateRain's activeSelf check starts it on first use.
            rain.SetActive(false);
            var system = rain.AddComponent<ParticleSystem>();
            var main = system.main;
            // The particles have no start speed: the local velocity drops them at 8.5 units per
            // second with a slight drift, the gradient fades them in, holds and fades them out,
            // and Stretch mode draws them as streaks.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.021f, 0.043f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.24f, 0.56f);
            main.maxParticles = 32;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            var velocity = system.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = 0.1f;
            velocity.y = -8.5f;
            velocity.z = 0.1f;
            var fade = system.colorOverLifetime;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.22f), new GradientAlphaKey(0.75f, 0.6f), new GradientAlphaKey(0f, 1f) });
            fade.enabled = true;
            fade.color = gradient;
            var renderer = rain.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _rainMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 5f;
            renderer.velocityScale = 0.021f;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return system;
        }

        private static Texture2D MakeTexture(bool drop)
        {
            var size = drop ? 16 : 96;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true);
            texture.name = drop ? "Viti rain streak" : "Viti cloud scatter";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            var colors = new Color[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // u and v run from −1 to 1 across the grid; alpha = (1 − r)² · e^(−k·r) ·
                    // noise is 0 for r ≥ 1, so the corners stay clear. For a drop at r 0.5 this
                    // gives about 0.118, and halo noise ranges from 0.73 to 1.
                    var u = (2f * x / (size - 1)) - 1f;
                    var v = (2f * y / (size - 1)) - 1f;
                    var r = u * u + v * v;
                    var edge = Mathf.Clamp01(1f - r);
                    var noise = drop ? 1f : 0.73f + 0.27f * Mathf.PerlinNoise(u * 3f + 11f, v * 3f + 22f);
                    var alpha = edge * edge * Mathf.Exp(-r * (drop ? 1.5f : 1.8f)) * noise;
                    colors[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            texture.SetPixels(colors);
            // Builds mipmaps for trilinear filtering and frees the CPU-side copy of the pixels.
            texture.Apply(true, true);
            return texture;
        }

        internal void Hide(Effects fx)
        {
            if (fx.Halo != null)
            {
                fx.Halo.gameObject.SetActive(false);
            }

            if (fx.Rain != null)
            {
                fx.Rain.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Destroys only this source's objects; the shared assets belong to Dispose.
        /// </summary>
        internal void Remove(Effects fx)
        {
            if (fx.Halo != null)
            {
                Object.Destroy(fx.Halo.gameObject);
            }

            if (fx.Rain != null)
            {
                Object.Destroy(fx.Rain.gameObject);
            }
        }

        public void Dispose()
        {
            Object.Destroy(_haloMaterial);
            Object.Destroy(_rainMaterial);
            Object.Destroy(_quad);
            Object.Destroy(_haloTexture);
            Object.Destroy(_rainTexture);
        }
    }
}
