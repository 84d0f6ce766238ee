/*
 * Draws a heading strip across the top of the screen and a raised compass face with IMGUI, keeping
 * all animation state in one MonoBehaviour singleton. Update advances the altar scan, the raise
 * fade and the needle spring, and every 0.15 s it refreshes the star label text. OnGUI only reads
 * that state during Repaint. It draws the raised view, then either the strip followed by the
 * label, or the label alone. ToggleRaised is the outside entry point, and the time it records is
 * what both the toggle guard and the auto-hide measure from. A Harmony postfix on the game
 * camera's Awake creates the instance.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace StarNav
{
    /// <summary>
    /// A compass along the top of the screen showing the player's facing, with the
    /// nearest named star labelled when you're looking at it, plus a raised compass view.
    /// Drawn with IMGUI (OnGUI during the Repaint event).
    /// </summary>
    public class CompassHud : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake and cleared by OnDestroy only while it still points at the component being
        /// destroyed, so a stale object cannot clear a newer one.
        /// </summary>
        public static CompassHud Instance { get; private set; }

        public static void Create()
        {
            // Returns early when an instance already exists, so repeated camera wakes do not stack
            // overlays; AddComponent runs Awake at once, which fills Instance.
            if (Instance != null) return;
            var go = new GameObject("StarNav_CompassHud");
            go.AddComponent<CompassHud>();
        }

        // ---- styles ---------------------------------------------------------

        private Texture2D _white;
        private GUIStyle _cardinal, _minor, _degrees, _starName, _starInfo;
        /// <summary>
        /// Indexed by norm / 45, where norm is a multiple of 45 in 0..315, giving indices 0..7.
        /// </summary>
        private static readonly string[] s_cardinals = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void EnsureStyles()
        {
            // _white doubles as the flag that everything here was built; the styles are made
            // lazily because GUI.skin may only be read from inside OnGUI.
            if (_white != null) return;
            _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _white.SetPixel(0, 0, Color.white);
            _white.Apply();

            _cardinal = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold };
            _minor    = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            _degrees  = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 15, fontStyle = FontStyle.Bold };
            _starName = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 17, fontStyle = FontStyle.Bold };
            _starInfo = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            // All text is white so that GUI.color, which multiplies it, sets the final tint and
            // fade at draw time.
            foreach (var st in new[] { _cardinal, _minor, _degrees, _starName, _starInfo })
                st.normal.textColor = Color.white;
        }

        // ---- visibility -----------------------------------------------------

        private static bool HudAllowed()
        {
            // CompassEnabled governs both the strip and the raised view; CompassStrip gates
            // the strip specifically.
            if (!StarNavPlugin.CompassEnabled.Value) return false;
            // Any one of these conditions hides both views; Update also lowers the raised view as
            // soon as this returns false.
            if (Player.m_localPlayer == null || Hud.instance == null) return false;
            if (Hud.IsUserHidden()) return false;                                // F6 screenshot keymod
            if (Minimap.IsOpen()) return false;
            if (Menu.IsVisible() || InventoryGui.IsVisible()) return false;
            return true;
        }

        private static bool ShouldShowStrip()
        {
            // The strip needs its own option and an equipped compass item on top of the shared
            // conditions.
            return HudAllowed() && StarNavPlugin.CompassStrip.Value && CompassItem.IsEquipped();
        }

        private bool ShouldShowRaised()
        {
            return HudAllowed() && _raised;
        }

        private static bool ShouldShow()
        {
            // The star lookup uses this so names are searched while either view is visible; the
            // raised half goes through Instance because this method is static.
            return ShouldShowStrip() || (Instance != null && Instance.ShouldShowRaised());
        }

        // ---- raised (aimed) view ---------------------------------------------
        // The compass face lifted into view, with a needle that swings and settles toward
        // the heading target, and a halo behind it pointing toward the nearest altar.

        private bool _raised;
        /// <summary>
        /// Time of the last raise; the 0.3 s toggle guard and the auto-hide both measure from it.
        /// </summary>
        private float _raisedAt;
        /// <summary>
        /// Fade value in 0..1 that follows _raised; drawing continues until it reaches about zero.
        /// </summary>
        private float _raiseAlpha;
        /// <summary>
        /// Needle rotation in degrees, kept in [0, 360) by Mathf.Repeat.
        /// </summary>
        private float _needleAngle;
        /// <summary>
        /// Needle angular velocity in degrees per second, driven by the spring, the noise and the
        /// raise kicks.
        /// </summary>
        private float _needleVel;
        private bool _needleInit;
        /// <summary>
        /// Smoothed halo rotation, carried between frames so LerpAngle can ease toward the altar
        /// direction.
        /// </summary>
        private float _haloAngle;
        private float _nextEquipCheck;

        private Texture2D _faceTex, _needleTex, _haloLobeTex, _haloRingTex;

        /// <summary>Toggle the lifted view. A toggle pressed within 0.3 s of raising keeps it
        /// raised; each raise gives the needle a random kick.</summary>
        public void ToggleRaised(ItemDrop.ItemData item = null)
        {
            // The item is only replaced when one is given, so a toggle without an item keeps the
            // earlier item for the halo's quality check.
            if (item != null) _raisedItem = item;
            // Example: raised at t=10 and toggled at t=10.2, the 0.2 s gap is not over 0.3, so the
            // view stays up, _raisedAt moves to 10.2 and another kick is added; a toggle at t=10.6
            // lowers it.
            if (_raised && Time.time - _raisedAt > 0.3f) { _raised = false; return; }
            _raised = true;
            _raisedAt = Time.time;
            // The first raise starts the needle off somewhere near, but not at, the target.
            if (!_needleInit)
            {
                _needleAngle = TargetNeedleAngle() + UnityEngine.Random.Range(-60f, 60f);
                _needleInit = true;
            }
            // Each kick adds 140 to 260 degrees per second in a random direction, so the needle
            // visibly swings before the spring settles it.
            _needleVel += UnityEngine.Random.Range(140f, 260f)
                        * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
        }

        /// <summary>Is the lifted view up at this instant?</summary>
        public bool IsRaised => _raised;

        // The compass item the view was last raised with; its quality gates the halo.
        private ItemDrop.ItemData _raisedItem;

        /// <summary>The needle's target: the negated heading of the camera (or the player when
        /// there is no camera).</summary>
        private static float TargetNeedleAngle()
        {
            var cam = StarField.MainCamera;
            // Falls back to the player's transform when there is no camera; the needle spring
            // chases this negated heading.
            return -Astronomy.HeadingDeg((cam != null ? cam.transform : Player.m_localPlayer.transform).forward);
        }

        // ---- star-near-aim + account ----------------------------------------

        private string _starLabel = string.Empty;
        /// <summary>
        /// Only shown while _starLabel is non-empty, so a stale value left here is never drawn.
        /// </summary>
        private string _starInfoText = string.Empty;
        private float _nextStarCheck;
        private float _starLabelAlpha;

        /// <summary>
        /// Runs every frame whether or not anything is drawn, so the fades, needle and star label
        /// keep their state current for OnGUI.
        /// </summary>
        private void Update()
        {
            // Runs regardless of whether the HUD is shown.
            try { BossAltars.Tick(); } catch (Exception e) { StarNavPlugin.Log.LogWarning("Altar scan: " + e.Message); }

            // Once a second, unequip any worn compass while the strip is off.
            if (Time.time >= _nextEquipCheck)
            {
                _nextEquipCheck = Time.time + 1f;
                Player pl = Player.m_localPlayer;
                // The check only runs while the strip option is off; it matches worn items by
                // their shared name.
                if (pl != null && !StarNavPlugin.CompassStrip.Value)
                {
                    Inventory inv = pl.GetInventory();
                    if (inv != null)
                        foreach (ItemDrop.ItemData item in inv.GetAllItems())
                            if (item.m_equipped && item.m_shared != null
                                && item.m_shared.m_name == CompassItem.TokenName)
                                pl.UnequipItem(item, false);
                }
            }

            float autoHide = StarNavPlugin.CompassShowSeconds.Value;
            // A value of zero or less turns auto-hide off; for example, with 8 the view drops 8 s
            // after the latest raise or toggle.
            if (_raised && autoHide > 0f && Time.time - _raisedAt > autoHide) _raised = false;
            // The view is lowered here, but _raiseAlpha still fades it out over the following
            // frames.
            if (_raised && !HudAllowed()) _raised = false;      // menus / minimap close it

            // Rising at 4 per second takes 0.25 s, falling at 2.5 per second takes 0.4 s.
            _raiseAlpha = Mathf.MoveTowards(_raiseAlpha, _raised ? 1f : 0f,
                Time.deltaTime * (_raised ? 4f : 2.5f));

            // The needle: a damped spring toward the heading target, plus noise whose amplitude
            // is driven by the player's own motion. Standing still the needle is almost still;
            // running, it swings the most.
            if (_raiseAlpha > 0f && Player.m_localPlayer != null)
            {
                float target = TargetNeedleAngle();
                // DeltaAngle takes the short way round: a needle at 350 with a target at 10 gives
                // an error of 20, not -340.
                float err = Mathf.DeltaAngle(_needleAngle, target);
                var pl = Player.m_localPlayer;
                Vector3 vel = pl.GetVelocity(); vel.y = 0f;
                float speed = vel.magnitude;
                bool running = pl.IsRunning() && speed > 1f;
                // Example: at speed 1.45, intensity is (1.45 - 0.2) / 2.5 = 0.5, so walking gives
                // agitate = 0.175; running above speed 1 forces agitate to 1.
                float intensity = Mathf.Clamp01((speed - 0.2f) / 2.5f);
                // The speed test keeps the running flag from shaking the needle while the player
                // stands still.
                float agitate = running ? 1f : intensity * 0.35f;

                // spring toward the target
                float damping = Mathf.Lerp(3.2f, 1.2f, agitate);
                // A spring of 40 per second squared with velocity damping; with an error of 90,
                // zero velocity and a 0.016 s frame, the velocity gains 57.6 degrees per second.
                _needleVel += (err * 40f - _needleVel * damping) * Time.deltaTime;
                // motion noise
                if (agitate > 0.001f)
                {
                    // Perlin values minus 0.5 lie roughly in -0.5..0.5; running samples them
                    // faster, so the wobble is quicker as well as larger.
                    float n1 = Mathf.PerlinNoise(Time.time * (running ? 9f : 3.5f), 0.37f) - 0.5f;
                    float n2 = Mathf.PerlinNoise(0.71f, Time.time * (running ? 14f : 5f)) - 0.5f;
                    _needleVel += (n1 * 420f + n2 * 260f) * agitate * Time.deltaTime * 10f;
                }
                // Wrapping here keeps the angle bounded however many turns the spring and noise
                // add.
                _needleAngle = Mathf.Repeat(_needleAngle + _needleVel * Time.deltaTime, 360f);
            }

            if (Time.time < _nextStarCheck) return;
            // The label is cleared right after the throttle, so any failed condition below blanks
            // it and DrawStarLabel then hides it.
            _nextStarCheck = Time.time + 0.15f;

            _starLabel = string.Empty;
            if (!StarNavPlugin.CompassShowStarNames.Value) return;
            if (StarField.Instance == null || !ShouldShow()) return;
            var cam = StarField.MainCamera;
            if (cam == null) return;
            // Below 0.2 visibility no star is named.
            if (StarField.Instance.Visibility < 0.2f) return;      // not a night sky, no naming

            // A miss leaves _starLabel empty; on a hit the out value is used in the info line.
            StarRecord? star = StarField.Instance.FindStarNear(cam.transform.forward, 2f, out float altitude);
            if (star.HasValue)
            {
                _starLabel = "✦ " + star.Value.Name;
                float h = Astronomy.HeadingDeg(cam.transform.forward);
                // The star whose Hip is 11767 gets fixed text; every other star gets the out value
                // and the cardinal word for the camera heading.
                _starInfoText = star.Value.Hip == 11767
                    ? "the Pole Star — true north"
                    : $"{altitude:0}° up, toward {CardinalName(h)}";
            }
        }

        private void DrawHalo(float cx, float cy, float size, float a)
        {
            Player p = Player.m_localPlayer;
            // With no item raised yet there is no quality to compare, so no halo.
            if (p == null || _raisedItem == null) return;

            // Only glows when the raised compass's quality reaches the tier of the biome
            // the player is in.
            Heightmap.Biome biome = p.GetCurrentBiome();
            int tier = BossAltars.TierFor(biome);
            // Example: in a biome of tier 2, a quality 1 compass shows nothing and quality 2 or
            // more glows; a tier of 0 never glows.
            if (tier == 0 || _raisedItem.m_quality < tier) return;     // below the tier it stands at here

            if (_haloLobeTex == null) _haloLobeTex = CompassItem.LoadPng("StarNav.compass_halo_lobe.png");
            if (_haloRingTex == null) _haloRingTex = CompassItem.LoadPng("StarNav.compass_halo_ring.png");
            // If either texture fails to load, the halo is skipped rather than half drawn.
            if (_haloLobeTex == null || _haloRingTex == null) return;

            float now = Time.time;
            // Slow breathing of the halo's brightness.
            float breath = 0.78f + 0.22f * Mathf.PerlinNoise(now * 0.9f, 0.17f);

            // Final alpha is the configured strength times the raise fade times the breathing
            // factor (0.78 to 1.0).
            float alpha = StarNavPlugin.HaloStrength.Value * a * breath;

            // The halo is 1.38 times the face size, centred on the same point, so it shows around
            // the face's rim.
            float halo = size * 1.38f;
            Rect r = new Rect(cx - halo * 0.5f, cy - halo * 0.5f, halo, halo);
            // The halo points toward the nearest altar for the current biome.
            Vector3? bossTarget = BossAltars.Nearest(biome, p.transform.position);
            if (!bossTarget.HasValue) return;
            var cam = StarField.MainCamera;
            Transform fwdRef = cam != null ? cam.transform : p.transform;
            Vector3 toA = bossTarget.Value - p.transform.position;
            toA.y = 0f;
            // Signed difference in -180..180 between view heading and altar heading; facing
            // heading 0 with the altar at heading 90 gives 90.
            float relA = Mathf.DeltaAngle(Astronomy.HeadingDeg(fwdRef.forward),
                                          Astronomy.HeadingDeg(toA));
            // Smoothed, with a little noise.
            float noise = (Mathf.PerlinNoise(now * 0.6f, 0.71f) - 0.5f) * 6f;
            // Eases about 4 × deltaTime of the gap each frame, taking the shorter way round, so
            // jumps across ±180 do not spin the lobe.
            _haloAngle = Mathf.LerpAngle(_haloAngle, relA + noise, Time.deltaTime * 4f);
            var oldMatrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(_haloAngle, new Vector2(cx, cy));
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.DrawTexture(r, _haloLobeTex, ScaleMode.StretchToFill, true);
            // Restoring the matrix keeps the face and later draws from inheriting the halo's
            // rotation.
            GUI.matrix = oldMatrix;
            GUI.DrawTexture(r, _haloRingTex, ScaleMode.StretchToFill, true);
        }

        private void DrawRaised()
        {
            // Skips all loading and drawing once the fade is nearly gone.
            if (_raiseAlpha <= 0.01f) return;
            if (_faceTex == null) _faceTex = CompassItem.LoadPng("StarNav.compass_face.png");
            if (_needleTex == null) _needleTex = CompassItem.LoadPng("StarNav.compass_needle.png");
            if (_faceTex == null || _needleTex == null) return;

            float size = StarNavPlugin.CompassSize.Value;
            // SmoothStep eases both the alpha and the slide so the motion starts and ends gently.
            float a = Mathf.SmoothStep(0f, 1f, _raiseAlpha);
            // Example: size 200, height 1080; fully raised cy = 1080 - 110 = 970, at a=0 cy =
            // 1090, so the face starts mostly below the screen edge.
            float cx = Screen.width * 0.5f + size * 0.35f;
            // Right of centre near the bottom of the screen, sliding up as it is raised.
            float cy = Screen.height - size * 0.55f + (1f - a) * size * 0.6f;
            Rect r = new Rect(cx - size * 0.5f, cy - size * 0.5f, size, size);

            Color oldColor = GUI.color;
            // Halo behind the face, then the face, then the needle.
            DrawHalo(cx, cy, size, a);
            GUI.color = new Color(1f, 1f, 1f, a);
            GUI.DrawTexture(r, _faceTex, ScaleMode.StretchToFill, true);

            var oldMatrix = GUI.matrix;
            // Face and needle share one rect, so rotating around its centre spins the needle in
            // place.
            GUIUtility.RotateAroundPivot(_needleAngle, new Vector2(cx, cy));
            GUI.DrawTexture(r, _needleTex, ScaleMode.StretchToFill, true);
            GUI.matrix = oldMatrix;

            if (StarNavPlugin.CompassShowDegrees.Value)
            {
                var camD = StarField.MainCamera;
                float h = Astronomy.HeadingDeg((camD != null ? camD.transform : Player.m_localPlayer.transform).forward);
                GUI.color = new Color(0f, 0f, 0f, 0.45f * a);
                GUI.DrawTexture(new Rect(cx - 30f, r.yMax - size * 0.08f, 60f, 22f), _white);
                GUI.color = new Color(1f, 0.95f, 0.85f, a);
                GUI.Label(new Rect(cx - 40f, r.yMax - size * 0.08f, 80f, 22f),
                    $"{Mathf.RoundToInt(h) % 360:000}°", _degrees);
            }
            // Restores the caller's colour so the strip and label draws that follow start from it.
            GUI.color = oldColor;
        }

        public static string CardinalName(float heading)
        {
            string[] names = { "north", "north-northeast", "northeast", "east-northeast", "east", "east-southeast",
                "southeast", "south-southeast", "south", "south-southwest", "southwest", "west-southwest",
                "west", "west-northwest", "northwest", "north-northwest" };
            // Sixteen 22.5° sectors: heading 100 gives 4.44, rounded to 4, "east"; 350 gives
            // 15.56, rounded to 16, and % 16 wraps it to "north".
            return names[Mathf.RoundToInt(heading / 22.5f) % 16];
        }

        private void DrawStarLabel()
        {
            _starLabelAlpha = Mathf.MoveTowards(_starLabelAlpha, _starLabel.Length > 0 ? 1f : 0f,
                Time.deltaTime * 6f);
            // The fade shows only on appearance; once the label is cleared it vanishes at once.
            if (_starLabelAlpha <= 0.02f || _starLabel.Length == 0) return;

            // Places the label just below screen centre, under the aim point.
            float cy = Screen.height * 0.5f + 28f;
            GUI.color = new Color(0f, 0f, 0f, 0.35f * _starLabelAlpha);
            GUI.DrawTexture(new Rect(Screen.width * 0.5f - 150f, cy - 2f, 300f, 42f), _white);
            GUI.color = new Color(1f, 0.97f, 0.9f, _starLabelAlpha);
            GUI.Label(new Rect(Screen.width * 0.5f - 150f, cy, 300f, 22f), _starLabel, _starName);
            GUI.color = new Color(0.85f, 0.9f, 1f, 0.85f * _starLabelAlpha);
            GUI.Label(new Rect(Screen.width * 0.5f - 150f, cy + 20f, 300f, 18f), _starInfoText, _starInfo);
            GUI.color = Color.white;
        }

        private void OnGUI()
        {
            // Repaint comes once per frame, so the deltaTime steps in DrawHalo and DrawStarLabel
            // advance once per frame and not once per GUI event.
            if (Event.current.type != EventType.Repaint) return;
            // Keep drawing while the raised view fades out, even if the HUD is no longer allowed.
            if (!HudAllowed() && _raiseAlpha <= 0.01f) return;
            EnsureStyles();
            DrawRaised();
            // With the strip hidden, the star label still draws under the raised view.
            if (!ShouldShowStrip()) { DrawStarLabel(); return; }

            var cam = StarField.MainCamera;
            float heading = Astronomy.HeadingDeg((cam != null ? cam.transform : Player.m_localPlayer.transform).forward);

            float width = StarNavPlugin.CompassWidth.Value;
            float height = 40f;
            float x0 = (Screen.width - width) * 0.5f;
            float y0 = StarNavPlugin.CompassYOffset.Value;
            // Example: width 600 gives 6.67 pixels per degree.
            float pxPerDeg = width / 90f;            // the strip spans a 90° field of view

            // background
            GUI.color = new Color(0f, 0f, 0f, 0.42f);
            GUI.DrawTexture(new Rect(x0, y0, width, height), _white);
            GUI.color = new Color(0.85f, 0.75f, 0.5f, 0.55f);
            GUI.DrawTexture(new Rect(x0, y0, width, 1f), _white);
            GUI.DrawTexture(new Rect(x0, y0 + height - 1f, width, 1f), _white);

            // The group makes the tick coordinates relative to the strip and clips anything past
            // its edges.
            GUI.BeginGroup(new Rect(x0, y0, width, height));

            float headingLeft = heading - 45f;
            // Example: heading 2 gives headingLeft -43 and firstTick -45, and the loop runs to 52,
            // so ticks cover the wrap past north.
            int firstTick = Mathf.FloorToInt(headingLeft / 5f) * 5;
            for (int deg = firstTick; deg <= headingLeft + 90f + 5f; deg += 5)
            {
                float x = (deg - headingLeft) * pxPerDeg;
                // Ticks more than 20 px outside are skipped; the extra 5° in the loop bound covers
                // the right edge.
                if (x < -20f || x > width + 20f) continue;
                // Double modulo maps negative degrees into 0..359, so -45 becomes 315 and picks
                // "NW".
                int norm = ((deg % 360) + 360) % 360;
                bool cardinal = norm % 45 == 0;
                bool major = norm % 15 == 0;
                // Alpha ramps from 0 at either edge to full 40 px in.
                float fade = Mathf.Clamp01(Mathf.Min(x, width - x) / 40f);

                float h = cardinal ? 12f : major ? 8f : 4f;
                GUI.color = new Color(1f, 0.95f, 0.85f, (cardinal ? 0.95f : 0.6f) * fade);
                GUI.DrawTexture(new Rect(x - 0.5f, height - h - 2f, cardinal ? 2f : 1f, h), _white);

                if (cardinal)
                {
                    string label = s_cardinals[norm / 45];
                    // North is tinted red; multiplying by the white alpha colour applies the edge
                    // fade to either tint.
                    GUI.color = (norm == 0 ? new Color(1f, 0.45f, 0.35f) : new Color(1f, 0.95f, 0.85f)) *
                        new Color(1f, 1f, 1f, fade);
                    GUI.Label(new Rect(x - 20f, 1f, 40f, 22f), label, _cardinal);
                }
                else if (major && StarNavPlugin.CompassShowDegrees.Value)
                {
                    GUI.color = new Color(1f, 0.95f, 0.85f, 0.75f * fade);
                    GUI.Label(new Rect(x - 16f, 4f, 32f, 16f), norm.ToString(), _minor);
                }
            }

            // center marker
            GUI.color = new Color(1f, 0.85f, 0.4f, 0.95f);
            // The marker sits at the strip centre, which is the current heading.
            GUI.DrawTexture(new Rect(width * 0.5f - 1f, 0f, 2f, height), _white);

            GUI.EndGroup();

            if (StarNavPlugin.CompassShowDegrees.Value)
            {
                GUI.color = new Color(0f, 0f, 0f, 0.42f);
                GUI.DrawTexture(new Rect(x0 + width * 0.5f - 28f, y0 + height + 2f, 56f, 20f), _white);
                GUI.color = new Color(1f, 0.95f, 0.85f, 0.95f);
                GUI.Label(new Rect(x0 + width * 0.5f - 30f, y0 + height + 2f, 60f, 20f),
                    $"{Mathf.RoundToInt(heading) % 360:000}°", _degrees);
            }

            DrawStarLabel();
            // Resets the colour so IMGUI drawing after this runs untinted.
            GUI.color = Color.white;
        }
    }

    /// <summary>
    /// Spawns the HUD when the game camera wakes; the overlay hides itself when there is
    /// no local player.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "Awake")]
    internal static class GameCamera_Awake_Hud_Patch
    {
        private static void Postfix()
        {
            // Errors are logged, so a failed creation leaves the camera's Awake unaffected.
            try { CompassHud.Create(); }
            catch (Exception e) { StarNavPlugin.Log.LogError("Compass HUD creation failed: " + e); }
        }
    }
}
