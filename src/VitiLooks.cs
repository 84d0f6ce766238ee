/*
 * Builds a shrine body under a given parent from existing prefabs looked up by name, with the
 * layout chosen by biome. Build places a plinth, then side and centre blocks, then a fire fixture,
 * all through one Body that owns the parent transform and the lookup function. Body.Add tries each
 * '|'-separated candidate in order, keeps the first one with visible mesh bounds, and fits those
 * bounds to a requested box. The flame anchor is placed on the fixture's burning effect and given
 * a generated light and particle flame. Finally the parent is stretched vertically, and
 * LegacyBeamHeightOffset applies the same stretch when computing beam height.
 */
using System;
using UnityEngine;

namespace StarNav;

public static class VitiLooks {
    /// <summary>
    /// Name given to the flame anchor object that Body.Fire creates under the root.
    /// </summary>
    internal const string FlameOriginName = "Viti flame origin";

    /// <summary>
    /// Vertical stretch applied to the parent after building; LegacyBeamHeightOffset multiplies by
    /// the same factor so the beam offset matches the stretched body.
    /// </summary>
    const float HeightMultiplier = 1.15f;

    /// <summary>
    /// Candidate lists are tried left to right by Body.Add, so biome-specific pieces come first and
    /// generic stone or wood pieces are the fallbacks.
    /// </summary>
    const string Stone = "stone_floor_2x2|stone_floor|stone_wall_2x1";
    const string Rock = "Rock_4|Rock_3|Rock_destructible|stone_wall_2x1";
    const string Wood = "wood_pole2|wood_pole|stone_pillar";
    const string CoreWood = "wood_pole_log|wood_pole_log_4|wood_pole2|wood_pole|stone_pillar";
    const string AncientBark =
        "SwampTree1_log|SwampTree2_log|wood_pole2|wood_pole|stone_pillar";
    const string MountainRock =
        "rock1_mountain|rock2_mountain|rock3_mountain|Rock_4|Rock_3|" +
        "Rock_destructible|stone_wall_2x1";
    const string Darkwood =
        "darkwood_pole|darkwood_pole4|wood_pole_log|wood_pole_log_4|" +
        "wood_pole2|wood_pole|stone_pillar";
    const string Marble =
        "blackmarble_base_1|blackmarble_floor|stone_floor_2x2|stone_floor|" +
        "stone_wall_2x1";
    const string Grausten =
        "Piece_grausten_pillarbase_tapered|Piece_grausten_floor_2x2|" +
        "stone_floor_2x2|stone_floor|stone_wall_2x1";
    const string AshRock = "lavarock_ashlands1|Rock_4|Rock_3|Rock_destructible|stone_wall_2x1";
    const string NorthIce =
        "ice_rock1|Rock_3_deepnorth|piece_icecube|stone_floor_2x2|" +
        "stone_floor|stone_wall_2x1";
    const string IceSpire =
        "IceSpike01|IceSpike02|ice_rock1|Rock_3_deepnorth|piece_icecube|" +
        "stone_floor_2x2|stone_floor|stone_wall_2x1";
    const string Brazier =
        "piece_brazierfloor01|piece_brazier_floor|piece_hearth|piece_groundtorch";
    const string BlueFire = "piece_groundtorch_blue|piece_groundtorch";
    const string GreenFire = "piece_groundtorch_green|piece_groundtorch";
    const string Lantern = "piece_dvergr_lantern|dvergrprops_lantern";
    /// <summary>
    /// Shared by every flame; it is built once by GetFlameMaterial and reused.
    /// </summary>
    static Material s_flameMaterial;
    /// <summary>
    /// Tints written into renderer property blocks; a null tint leaves the prop's own colours.
    /// </summary>
    static readonly Color Earth = new Color(0.86f, 0.82f, 0.71f);
    static readonly Color Moss = new Color(0.66f, 0.74f, 0.55f);
    static readonly Color Frost = new Color(0.79f, 0.88f, 0.94f);
    static readonly Color Ash = new Color(0.58f, 0.53f, 0.49f);

    /// <summary>
    /// Wraps the root transform and the name lookup so every part is parented and fitted the same
    /// way.
    /// </summary>
    sealed class Body {
        readonly Transform _root;
        readonly Func<string, GameObject> _find;

        public Body(Transform root, Func<string, GameObject> find) {
            _root = root;
            _find = find;
        }

        /// <summary>
        /// Returns null when no candidate resolves to an object with enabled mesh renderers, and
        /// callers treat null as a skipped part.
        /// </summary>
        public GameObject Add(string candidates, Vector3 center, Vector3 size,
                              Color? tint = null, float yaw = 0f, bool fire = false) {
            GameObject instance = null;
            Bounds baseBounds = default;
            // A candidate that resolves but has no measurable mesh is destroyed, and the next name
            // is tried.
            foreach (string name in candidates.Split('|')) {
                GameObject source = _find(name);
                if (source == null) {
                    continue;
                }
                instance = UnityEngine.Object.Instantiate(source, _root);
                instance.name = "Part_" + source.name;
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
                instance.transform.localScale = Vector3.one;
                // Clutter renderers are disabled before measuring, because TryGetMeshBounds
                // ignores disabled renderers and they should not inflate the fitted size.
                VitiPiece.StripToVisual(instance);
                // Particle cards and atmosphere effects are not part of the prop.
                foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true)) {
                    if (renderer is ParticleSystemRenderer ||
                        IsAtmosphereEffect(renderer.transform, instance.transform)) {
                        renderer.enabled = false;
                    }
                }
                if (TryGetMeshBounds(instance.transform, out baseBounds)) {
                    break;
                }
                UnityEngine.Object.DestroyImmediate(instance);
                instance = null;
            }
            if (instance == null) {
                return null;
            }

            // Fit the part's mesh bounds to the requested size and centre.
            Vector3 scale = new Vector3(
                size.x / Mathf.Max(0.01f, baseBounds.size.x),
                size.y / Mathf.Max(0.01f, baseBounds.size.y),
                size.z / Mathf.Max(0.01f, baseBounds.size.z));
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            instance.transform.localScale = scale;
            instance.transform.localRotation = rotation;
            // Offsets by the rotated, scaled bounds centre so that centre lands on the requested
            // centre. Example: bounds centre (0,1,0), scale y 2 and requested centre (0,3,0) give
            // local position (0,1,0).
            instance.transform.localPosition =
                center - rotation * Vector3.Scale(baseBounds.center, scale);
            // Property blocks override the colour per renderer without editing the shared
            // materials; disabled clutter renderers are left untinted.
            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true)) {
                if (!renderer.enabled || tint == null) {
                    continue;
                }
                var block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                block.SetColor("_Color", tint.Value);
                block.SetColor("_BaseColor", tint.Value);
                renderer.SetPropertyBlock(block);
            }
            // Lights stay on for fire fixtures so Fire's search can still find an enabled light;
            // Fire turns them off afterwards.
            if (!fire) {
                foreach (Light light in instance.GetComponentsInChildren<Light>(true)) {
                    light.enabled = false;
                }
            }
            return instance;
        }

        /// <summary>
        /// Converts a vertical span into a centre and height. Example: Meadows posts with d = 0.87
        /// span 0.67 to 1.72, giving centre y 1.195 and height 1.05.
        /// </summary>
        public void Block(string prefab, float x, float z, float bottom, float top,
                          float width, float depth, Color? tint = null, float yaw = 0f) {
            Add(prefab, new Vector3(x, (bottom + top) * .5f, z),
                new Vector3(width, top - bottom, depth), tint, yaw);
        }

        /// <summary>
        /// The box runs from 0.16 below the root up to top. With top 0.87 that is centre y 0.355
        /// and height 1.03, and the collider below uses identical numbers.
        /// </summary>
        public bool Plinth(string material, float top, float width, float depth,
                           Color? tint) {
            GameObject body = Add(material, new Vector3(0f, (top - .16f) * .5f, 0f),
                new Vector3(width, top + .16f, depth), tint);
            if (body == null) {
                return false;
            }
            // Collision comes from this plain box on the "piece" layer, sized to the fitted box
            // rather than to the prop's mesh, and is only added when a visual part was found.
            GameObject plinth = new GameObject("Viti plinth collision") {
                layer = LayerMask.NameToLayer("piece")
            };
            plinth.transform.SetParent(_root, false);
            BoxCollider collider = plinth.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, (top - .16f) * .5f, 0f);
            collider.size = new Vector3(width, top + .16f, depth);
            return true;
        }

        /// <summary>
        /// The fixture is fitted as a 0.67×0.54×0.67 box whose bottom sits on deck, so its top is
        /// deck + 0.54.
        /// </summary>
        public void Fire(string prefab, float deck, Color color) {
            GameObject fixture = Add(prefab, new Vector3(0f, deck + .27f, 0f),
                                     new Vector3(.67f, .54f, .67f), fire: true);
            float fixtureHeight = .54f;
            if (fixture == null) {
                // Small ground torch fallback when none of the fixtures exist.
                fixtureHeight = .58f;
                // The fallback torch is 0.58 tall with centre deck + 0.29, so its bottom also
                // rests on deck.
                fixture = Add("piece_groundtorch", new Vector3(0f, deck + .29f, 0f),
                              new Vector3(.4f, fixtureHeight, .4f), fire: true);
            }
            Vector3 fixtureTop = new Vector3(0f, deck + fixtureHeight, 0f);
            GameObject origin = new GameObject(FlameOriginName);
            origin.transform.SetParent(_root, false);
            // Prefer an authored burning flame over neighbouring glow/smoke effects.
            origin.transform.localPosition = fixture != null
                ? FindFlameOrigin(fixture.transform, fixtureTop)
                : fixtureTop;
            if (fixture != null) {
                // The fixture's own lights are turned off only after FindFlameOrigin has used
                // them, leaving CreateFlame's light as the only one.
                foreach (Light light in fixture.GetComponentsInChildren<Light>(true)) {
                    light.enabled = false;
                }
            }
            CreateFlame(origin, color);
        }

        // Rank only active combustion effects by distance to the fixture top; fall back
        // to the nearest active light when no flame effect exists.
        Vector3 FindFlameOrigin(Transform fixture, Vector3 fixtureTop) {
            // Returns fixtureTop unchanged when neither a qualifying particle system nor an active
            // light is found.
            Vector3 result = fixtureTop;
            float bestScore = float.PositiveInfinity;

            foreach (ParticleSystem particle in fixture.GetComponentsInChildren<ParticleSystem>(true)) {
                string name = particle.name;
                // A candidate must be outside atmosphere-named branches, have "flame" or "fire" in
                // its own name, be emitting, and be active all the way up to the fixture.
                if (IsAtmosphereEffect(particle.transform, fixture) ||
                    (name.IndexOf("flame", StringComparison.OrdinalIgnoreCase) < 0 &&
                     name.IndexOf("fire", StringComparison.OrdinalIgnoreCase) < 0) ||
                    !particle.emission.enabled ||
                    !IsActiveInFixture(particle.transform, fixture)) {
                    continue;
                }
                // Uses the emitter shape's offset, not just the transform position, converted into
                // root space so it can be compared with fixtureTop.
                Vector3 point = _root.InverseTransformPoint(particle.transform.TransformPoint(particle.shape.position));
                float score = (point - fixtureTop).sqrMagnitude;
                if (score < bestScore) {
                    result = point;
                    bestScore = score;
                }
            }
            // The light pass runs only when no particle candidate was accepted; bestScore is still
            // infinity in that case.
            if (!float.IsPositiveInfinity(bestScore)) {
                return result;
            }
            foreach (Light light in fixture.GetComponentsInChildren<Light>(true)) {
                if (!light.enabled || !IsActiveInFixture(light.transform, fixture)) {
                    continue;
                }
                Vector3 point = _root.InverseTransformPoint(light.transform.position);
                float score = (point - fixtureTop).sqrMagnitude;
                if (score < bestScore) {
                    result = point;
                    bestScore = score;
                }
            }
            return result;
        }

        /// <summary>
        /// Checks activeSelf on every node from the effect up to and including the fixture, so one
        /// inactive ancestor rejects the effect.
        /// </summary>
        static bool IsActiveInFixture(Transform effect, Transform fixture) {
            for (Transform p = effect; p != fixture; p = p.parent) {
                if (!p.gameObject.activeSelf) {
                    return false;
                }
            }
            return fixture.gameObject.activeSelf;
        }
    }

    /// <summary>
    /// Checks names from the effect up to but not including the fixture, so the fixture's own name
    /// never counts. Matching is case-insensitive substring matching.
    /// </summary>
    static bool IsAtmosphereEffect(Transform effect, Transform fixture) {
        for (Transform p = effect; p != fixture; p = p.parent) {
            string n = p.name.ToLowerInvariant();
            if (n.Contains("smoke") || n.Contains("mist") || n.Contains("fog") ||
                n.Contains("haze") || n.Contains("flare") || n.Contains("glow")) {
                return true;
            }
        }
        return false;
    }

    static void CreateFlame(GameObject origin, Color color) {
        // The point light is always added, even when no flame material can be made.
        Light light = origin.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = 1.7f;
        light.intensity = .33f;

        Material material = GetFlameMaterial();
        if (material == null) {
            return;
        }
        ParticleSystem particles = origin.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = particles.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(.32f, .62f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(.38f, .72f);
        main.startSize = new ParticleSystem.MinMaxCurve(.17f, .30f);
        // Each particle starts between the biome colour and that colour moved 40% toward a warm
        // tint.
        main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, new Color(1f, .83f, .6f), .4f));
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        // At 38 per second with lifetimes up to 0.62 s, about 24 particles are alive at once,
        // under the cap of 32.
        main.maxParticles = 32;

        ParticleSystem.EmissionModule emission = particles.emission;
        emission.rateOverTime = 38f;
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 13f;
        shape.radius = .08f;
        // The cone emits along its local +Z; rotating -90° about X turns that to +Y, so the flame
        // rises.
        shape.rotation = new Vector3(-90f, 0f, 0f);

        ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
        fade.enabled = true;
        var ramp = new Gradient();
        // Colour stays white so startColor shows through; alpha falls from 0.75 to 0.55 by 38% of
        // lifetime, then to zero.
        ramp.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(.75f, 0f), new GradientAlphaKey(.55f, .38f), new GradientAlphaKey(0f, 1f) });
        fade.color = new ParticleSystem.MinMaxGradient(ramp);

        // The renderer component comes with the ParticleSystem, so it is fetched rather than
        // added.
        ParticleSystemRenderer renderer = origin.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = material;
        particles.Play();
    }

    static Material GetFlameMaterial() {
        if (s_flameMaterial != null) {
            return s_flameMaterial;
        }
        Shader shader = Shader.Find("Sprites/Default");
        // A missing shader is not cached, so a later call tries again.
        if (shader == null) {
            return null;
        }
        // A dependency-free soft alpha ellipse.
        const int size = 32;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) {
            name = "StarNav Flame",
            wrapMode = TextureWrapMode.Clamp
        };
        for (int y = 0; y < size; y++) {
            for (int x = 0; x < size; x++) {
                // Dividing by size - 1 maps x = 0 to -1 and x = 31 to +1 exactly. Alpha is 1 at
                // the centre, 0 at the edge midpoints and clamped to 0 in the corners; squaring it
                // softens the falloff.
                float dx = 2f * x / (size - 1) - 1f;
                float dy = 2f * y / (size - 1) - 1f;
                float a = Mathf.Clamp01(1f - dx * dx - dy * dy);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
            }
        }
        texture.Apply();
        s_flameMaterial = new Material(shader) { name = "StarNav Flame", mainTexture = texture };
        return s_flameMaterial;
    }

    /// <summary>
    /// Returns false for any biome value without a layout, and when no plinth candidate exists; in
    /// that case the blocks have already been added under parent before false is returned.
    /// </summary>
    public static bool Build(GameObject parent, Heightmap.Biome biome,
                             Func<string, GameObject> find) {
        var body = new Body(parent.transform, find);
        // Every span below is relative to d, so changing PlinthHeight moves all parts of a layout
        // together.
        float d = PlinthHeight(biome);
        bool plinth;
        string fire;
        switch (biome) {
        case Heightmap.Biome.Meadows:
            // Side pieces are placed at x = ±0.82 or similar, inside the plinth's half-width.
            plinth = body.Plinth("RockDolmen_1|Rock_7_meadows|" + Stone, d, 2.58f, 2.3f, Earth);
            body.Block(Wood, -.82f, .53f, d - .20f, d + .85f, .35f, .43f);
            body.Block(Wood, .82f, .53f, d - .20f, d + .85f, .35f, .43f);
            body.Block("darkwood_raven|wood_pole2|wood_pole|stone_pillar",
                -.82f, .53f, d + .74f, d + 1.19f, .49f, .51f, yaw: 12f);
            body.Block("darkwood_raven|wood_pole2|wood_pole|stone_pillar",
                .82f, .53f, d + .74f, d + 1.19f, .49f, .51f, yaw: -12f);
            fire = Brazier;
            break;
        case Heightmap.Biome.BlackForest:
            plinth = body.Plinth("rock4_forest|" + Rock, d, 2.66f, 2.37f, Moss);
            body.Block("rock4_forest|" + Rock, -.83f, .49f, d - .38f, d + 1.21f, .83f, .9f, Moss, 28f);
            body.Block("rock4_forest|" + Rock, .83f, .64f, d - .32f, d + .90f, .73f, .82f, Moss, -23f);
            body.Block(CoreWood, 0f, .78f, d + .37f, d + .58f, 1.62f, .2f, yaw: 9f);
            fire = GreenFire;
            break;
        case Heightmap.Biome.Swamp:
            plinth = body.Plinth("stone_wall_2x1|" + Stone, d, 2.57f, 2.35f, Moss);
            body.Block("stone_arch|stone_pillar|stone_floor_2x2|stone_floor|stone_wall_2x1",
                0f, .77f, d - .18f, d + 1.26f, 1.96f, .47f, Moss);
            body.Block(AncientBark, -.91f, .52f, 0f, d + .96f, .49f, .66f, yaw: 24f);
            body.Block(AncientBark, .91f, .54f, 0f, d + .63f, .52f, .78f, yaw: -27f);
            fire = GreenFire;
            break;
        case Heightmap.Biome.Mountain:
            plinth = body.Plinth(MountainRock, d, 2.66f, 2.43f, Frost);
            body.Block(MountainRock, 0f, .7f, d - .26f, d + 1.12f, 1.49f, .72f, Frost, 9f);
            body.Block(MountainRock, -.88f, -.03f, d - .30f, d + .45f, .64f, .82f, Frost, -17f);
            body.Block(MountainRock, .88f, -.03f, d - .30f, d + .45f, .64f, .82f, Frost, 17f);
            body.Block("darkwood_wolf|" + IceSpire, -.88f, -.03f, d + .36f, d + .78f,
                .48f, .6f, Frost, -19f);
            body.Block("darkwood_wolf|" + IceSpire, .88f, -.03f, d + .36f, d + .78f,
                .48f, .6f, Frost, 19f);
            fire = BlueFire;
            break;
        case Heightmap.Biome.Plains:
            plinth = body.Plinth("Rock_4|" + Stone, d, 2.62f, 2.34f, Earth);
            body.Block("goblin_totempole|" + Darkwood, 0f, .72f, d - .22f,
                d + 1.36f, .9f, .7f);
            body.Block(Darkwood, -.94f, .29f, d - .30f, d + .67f, .25f, .33f,
                yaw: 37f);
            body.Block(Darkwood, .94f, .29f, d - .30f, d + .67f, .25f, .33f,
                yaw: -37f);
            fire = Brazier;
            break;
        case Heightmap.Biome.Mistlands:
            // Black marble, Yggdrasil root/shoot, Dvergr lanterns, and blue fire.
            plinth = body.Plinth(Marble, d, 2.66f, 2.43f, null);
            body.Block("YggdrasilRoot|yggashoot_log|" + CoreWood, 0f, .8f, d - .27f,
                d + 1.27f, 1.78f, .72f, yaw: 4f);
            body.Block("blackmarble_column_1|" + Marble, -.84f, .37f, d - .29f, d + .64f, .56f, .57f, yaw: 18f);
            body.Block("blackmarble_column_1|" + Marble, .84f, .37f, d - .29f, d + .64f, .56f, .57f, yaw: -18f);
            body.Block(Lantern, -.84f, .35f, d + .57f, d + .96f,
                .29f, .29f);
            body.Block(Lantern, .84f, .35f, d + .57f, d + .96f,
                .29f, .29f);
            fire = BlueFire;
            break;
        case Heightmap.Biome.AshLands:
            plinth = body.Plinth(Grausten, d, 2.69f, 2.42f, Ash);
            body.Block(AshRock, 0f, .75f, d - .28f, d + .65f, 1.84f, .74f, Ash);
            body.Block("Piece_flametal_pillar|ashwood_pole_2m",
                -.81f, .52f, d - .25f, d + 1.02f, .42f, .52f, yaw: 26f);
            body.Block("Piece_flametal_pillar|ashwood_pole_2m",
                0f, .78f, d - .16f, d + 1.35f, .48f, .52f, yaw: 45f);
            body.Block("Piece_flametal_pillar|ashwood_pole_2m",
                .81f, .52f, d - .25f, d + 1.02f, .42f, .52f, yaw: -26f);
            fire = "piece_Lavalantern|" + Brazier;
            break;
        case Heightmap.Biome.DeepNorth:
            plinth = body.Plinth(NorthIce, d, 2.59f, 2.35f, Frost);
            body.Block(IceSpire, -.87f, .41f, d - .31f, d + 1.21f, .56f, .66f, Frost, 29f);
            body.Block(IceSpire, .87f, .5f, d - .32f, d + 1f, .64f, .71f, Frost, -32f);
            body.Block(IceSpire, 0f, .79f, d - .28f, d + 1.36f, .7f, .53f, Frost, 40f);
            fire = "piece_snowlantern|" + BlueFire;
            break;
        default:
            return false;
        }
        if (!plinth) {
            return false;
        }
        // The fire is added last and always rests on the plinth top d, whatever blocks were
        // placed.
        body.Fire(fire, d, VitiBeams.BiomeColor(biome));
        // The stretch is applied after building and affects everything under parent, including the
        // collider and flame; the particles follow it because they use hierarchy scaling.
        parent.transform.localScale = new Vector3(1f, HeightMultiplier, 1f);
        return true;
    }

    static float PlinthHeight(Heightmap.Biome biome) =>
        biome == Heightmap.Biome.Swamp ? .7f : .87f;

    /// <summary>
    /// Returns zero when BossAltars.TierFor gives 0; otherwise it is plinth top plus 0.48, times
    /// the stretch and the configured body scale. Example: outside Swamp, (0.87 + 0.48) × 1.15 =
    /// 1.5525 at scale 1, and in Swamp 1.18 × 1.15 = 1.357.
    /// </summary>
    internal static float LegacyBeamHeightOffset(Heightmap.Biome biome) =>
        BossAltars.TierFor(biome) == 0
            ? 0f : (PlinthHeight(biome) + .48f) * HeightMultiplier *
                   StarNavPlugin.VitiBodyScale.Value;

    /// <summary>
    /// Returns bounds in root's local space, so the result is the same whatever transform root has.
    /// </summary>
    static bool TryGetMeshBounds(Transform root, out Bounds bounds) {
        bounds = default;
        bool any = false;
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) {
            // Only enabled mesh and skinned renderers count, so particles and disabled clutter
            // never affect the fit.
            if (!renderer.enabled || !(renderer is MeshRenderer ||
                                      renderer is SkinnedMeshRenderer)) {
                continue;
            }
            Matrix4x4 transform = root.worldToLocalMatrix * renderer.localToWorldMatrix;
            Bounds local = renderer.localBounds;
            for (int i = 0; i < 8; i++) {
                // Bits 0, 1 and 2 of i choose min or max on x, y and z, giving all eight corners
                // of the renderer's local box.
                Vector3 p = new Vector3(
                    (i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y,
                    (i & 4) == 0 ? local.min.z : local.max.z);
                p = transform.MultiplyPoint3x4(p);
                // The first corner seeds a zero-size box, so the result is not forced to include
                // the origin.
                if (!any) {
                    bounds = new Bounds(p, Vector3.zero);
                    any = true;
                } else {
                    bounds.Encapsulate(p);
                }
            }
        }
        return any;
    }
}
