using UnityEngine;

namespace StarNav
{
    /// <summary>
    /// A compass HUD: a top-centre heading strip shown while the compass is worn, and a raised compass with a
    /// swinging needle brought up by a hotkey. The heading comes from the camera's forward vector on the
    /// horizontal plane; the strip fades toward its ends, and everything is hidden while any menu/map/inventory
    /// is up or the HUD is toggled off.
    /// </summary>
    public class CompassHud : MonoBehaviour
    {
        public static CompassHud Instance { get; private set; }

        private static readonly string[] s_cardinals = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

        private Texture2D _white;
        private GUIStyle _cardinal, _minor, _degrees;
        private GUIStyle _starName, _starInfo;
        private float _nextStarCheck;
        private float _starLabelAlpha;
        private string _starLabel = string.Empty;
        private string _starInfoText = string.Empty;
        private Texture2D _faceTex, _needleTex;

        // Raise-to-read state: toggled by a UI hotkey, smoothly eased so it slides in and out.
        private bool _raised;
        private float _raisedAt;
        private float _raiseAlpha;       // 0..1 eased
        private float _needleAngle;      // the needle's current heading
        private float _needleVel;        // deg/sec
        private bool _needleInit;
        private float _nextEquipCheck;

        public bool IsRaised { get { return _raised; } }

        // Created once the game camera (and so the Hud) exists.
        public static void Create()
        {
            if (Instance != null) return;
            GameObject go = new GameObject("StarNav_CompassHud");
            go.AddComponent<CompassHud>();
        }

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        private void EnsureStyles()
        {
            if (_white != null) return;
            _white = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            _white.SetPixel(0, 0, Color.white);
            _white.Apply();

            _cardinal = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18, fontStyle = FontStyle.Bold };
            _minor = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            _degrees = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 15, fontStyle = FontStyle.Bold };
            _starName = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 17, fontStyle = FontStyle.Bold };
            _starInfo = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            GUIStyle[] normals = { _cardinal, _minor, _degrees, _starName, _starInfo };
            foreach (GUIStyle z in normals) z.normal.textColor = Color.white;
        }

        private static bool HudAllowed()
        {
            if (!StarNavPlugin.CompassEnabled.Value) return false;
            if (Player.m_localPlayer == null || Hud.instance == null) return false;
            if (Hud.IsUserHidden()) return false;
            if (Minimap.IsOpen()) return false;
            if (Menu.IsVisible() || InventoryGui.IsVisible()) return false;
            return true;
        }

        // The top-centre strip is only shown while wearing the compass in its equipment slot.
        // When the wearing-strip behaviour is off, the compass is kept unequipped and the raise hotkey is used alone.
        private static bool ShouldShowStrip() { return HudAllowed() && StarNavPlugin.CompassStrip.Value && CompassItem.IsEquipped(); }
        private bool ShouldShowRaised() { return HudAllowed() && _raised; }
        private static bool ShouldShow() { return ShouldShowStrip() || (Instance != null && Instance.ShouldShowRaised()); }

        /// <summary>Raise (or lower) the raised compass — triggered by the UI hotkey. Auto-lowers after CompassShowSeconds.</summary>
        public void ToggleRaised()
        {
            if (_raised && Time.time - _raisedAt > 0.3f) { _raised = false; return; }
            _raised = true;
            _raisedAt = Time.time;
            if (!_needleInit)
            {
                // Start the needle at a random pose and let it wind up on the way to north.
                _needleAngle = TargetNeedleAngle() + Random.Range(-60f, 60f);
                _needleInit = true;
            }
            _needleVel += Random.Range(140f, 260f) * (Random.value < 0.5f ? -1f : 1f);   // a sharp flick each time — the swing settles as it damps
        }

        /// <summary>Angle the needle should settle at: the negative of the view's compass heading.</summary>
        private static float TargetNeedleAngle()
        {
            Camera cam = StarField.MainCamera;
            Transform t = cam != null ? cam.transform : Player.m_localPlayer.transform;
            return -Astronomy.HeadingDeg(t.forward);
        }

        private void Update()
        {
            float dt = Time.deltaTime;

            // Keep the compass out of the utility slot unless the strip behaviour is on.
            if (Time.time >= _nextEquipCheck)
            {
                _nextEquipCheck = Time.time + 1f;
                Player p = Player.m_localPlayer;
                if (p != null && !StarNavPlugin.CompassStrip.Value)
                {
                    Inventory inv = p.GetInventory();
                    if (inv != null)
                    {
                        foreach (ItemDrop.ItemData item in inv.GetAllItems())
                        {
                            if (item.m_equipped && item.m_shared != null && item.m_shared.m_name == "$item_starnav_compass")
                                p.UnequipItem(item, false);
                        }
                    }
                }
            }

            // Raised-compass: auto-lower, and always lower while a menu/map/inventory is up.
            float showFor = StarNavPlugin.CompassShowSeconds.Value;
            if (_raised && showFor > 0f && Time.time - _raisedAt > showFor) _raised = false;
            if (_raised && !HudAllowed()) _raised = false;
            _raiseAlpha = Mathf.MoveTowards(_raiseAlpha, _raised ? 1f : 0f, dt * (_raised ? 4f : 2.5f));

            if (_raiseAlpha > 0f && Player.m_localPlayer != null)
            {
                float target = TargetNeedleAngle();
                float err = Mathf.DeltaAngle(_needleAngle, target);

                // Needle motion:
                //   standing still -> heavily damped, settling slowly toward north;
                //   walking        -> lighter damping and a little agitation that grows with speed;
                //   running        -> the most agitation.
                Player pl = Player.m_localPlayer;
                Vector3 vel = pl.GetVelocity(); vel.y = 0f;
                float speed = vel.magnitude;
                bool running = pl.IsRunning() && speed > 1f;
                float moving = Mathf.Clamp01((speed - 0.2f) / 2.5f);                 // ~0 standstill, 1 running
                float agitate = running ? 1f : moving * 0.35f;                       // agitation: modest while walking, strongest at a run
                float damping = Mathf.Lerp(3.2f, 1.2f, agitate);                     // heaviest when still -> light when moving
                _needleVel += (err * 40f - _needleVel * damping) * dt;
                // A light noise layer on top while you are moving so it reads as wobbling.
                if (agitate > 0.001f)
                {
                    float nz1 = Mathf.PerlinNoise(Time.time * (running ? 9f : 3.5f), 0.37f) - 0.5f;
                    float nz2 = Mathf.PerlinNoise(0.71f, Time.time * (running ? 14f : 5f)) - 0.5f;
                    _needleVel += (nz1 * 420f + nz2 * 260f) * agitate * dt * 10f;
                }
                _needleAngle = Mathf.Repeat(_needleAngle + _needleVel * dt, 360f);
            }

            if (Time.time < _nextStarCheck) return;
            _nextStarCheck = Time.time + 0.15f;

            _starLabel = string.Empty;
            if (!StarNavPlugin.CompassShowStarNames.Value || StarField.Instance == null || !ShouldShow()) return;
            Camera cam = StarField.MainCamera;
            if (cam == null) return;
            StarField sf = StarField.Instance;
            if (sf.Visibility < 0.2f) return;
            float altitude;
            StarRecord? near = sf.FindStarNear(cam.transform.forward, 2f, out altitude);
            if (near == null) return;
            StarRecord s = near.Value;
            _starLabel = "✦ " + s.Name;
            float heading = Astronomy.HeadingDeg(cam.transform.forward);
            _starInfoText = s.Hip == 11767 ? "the Pole Star — true north" : string.Format("{0:0}° up, toward {1}", altitude, CardinalName(heading));
        }

        private static string CardinalName(float heading)
        {
            string[] names = { "north", "north-northeast", "northeast", "east-northeast", "east", "east-southeast", "southeast", "south-southeast", "south", "south-southwest", "southwest", "west-southwest", "west", "west-northwest", "northwest", "north-northwest" };
            return names[Mathf.RoundToInt(heading / 22.5f) % 16];
        }

        private void DrawStarLabel()
        {
            _starLabelAlpha = Mathf.MoveTowards(_starLabelAlpha, _starLabel.Length > 0 ? 1f : 0f, Time.deltaTime * 6f);
            if (_starLabelAlpha <= 0.02f || _starLabel.Length == 0) return;
            float cy = Screen.height * 0.5f + 28f;   // a little below the crosshair
            GUI.color = new Color(0f, 0f, 0f, 0.35f * _starLabelAlpha);
            GUI.DrawTexture(new Rect(Screen.width * 0.5f - 150f, cy - 2f, 300f, 42f), _white);
            GUI.color = new Color(1f, 0.97f, 0.9f, _starLabelAlpha);
            GUI.Label(new Rect(Screen.width * 0.5f - 150f, cy, 300f, 22f), _starLabel, _starName);
            GUI.color = new Color(0.85f, 0.9f, 1f, 0.85f * _starLabelAlpha);
            GUI.Label(new Rect(Screen.width * 0.5f - 150f, cy + 20f, 300f, 18f), _starInfoText, _starInfo);
            GUI.color = Color.white;
        }

        private void DrawRaised()
        {
            if (_raiseAlpha <= 0.01f) return;
            if (_faceTex == null) _faceTex = CompassItem.LoadPng("StarNav.compass_face.png");
            if (_needleTex == null) _needleTex = CompassItem.LoadPng("StarNav.compass_needle.png");
            if (_faceTex == null || _needleTex == null) return;

            float size = StarNavPlugin.CompassSize.Value;
            float t = Mathf.SmoothStep(0f, 1f, _raiseAlpha);
            float cx = Screen.width * 0.5f + size * 0.35f;   // nudged slightly right
            float cy = Screen.height - size * 0.55f + (1f - t) * size * 0.6f;   // rides up into view from the bottom
            Rect r = new Rect(cx - size * 0.5f, cy - size * 0.5f, size, size);

            Color prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, t);
            // Glass face, drawn as-is.
            GUI.DrawTexture(r, _faceTex, ScaleMode.StretchToFill, true);
            // Needle rotated about the compass centre.
            Matrix4x4 prevMatrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(_needleAngle, new Vector2(cx, cy));
            GUI.DrawTexture(r, _needleTex, ScaleMode.StretchToFill, true);
            GUI.matrix = prevMatrix;

            // Optional degree readout just below the glass.
            if (StarNavPlugin.CompassShowDegrees.Value)
            {
                Camera cam = StarField.MainCamera;
                float heading = Astronomy.HeadingDeg((cam != null ? cam.transform : Player.m_localPlayer.transform).forward);
                GUI.color = new Color(0f, 0f, 0f, 0.45f * t);
                GUI.DrawTexture(new Rect(cx - 30f, r.yMax - size * 0.08f, 60f, 22f), _white);
                GUI.color = new Color(1f, 0.95f, 0.85f, t);
                GUI.Label(new Rect(cx - 40f, r.yMax - size * 0.08f, 80f, 22f), string.Format("{0:000}°", Mathf.RoundToInt(heading) % 360), _degrees);
            }
            GUI.color = prev;
        }

        private void OnGUI()
        {
            if (Event.current.type != EventType.Repaint) return;
            // Raised compass can persist past a transient menu (drawn while eased out to hide it), so don't require HudAllowed for the raised drawing itself.
            if (!HudAllowed() && _raiseAlpha <= 0.01f) return;
            EnsureStyles();
            DrawRaised();
            if (!ShouldShowStrip()) { DrawStarLabel(); return; }

            Camera cam = StarField.MainCamera;
            Transform t = cam != null ? cam.transform : Player.m_localPlayer.transform;
            float heading = Astronomy.HeadingDeg(t.forward);

            float w = StarNavPlugin.CompassWidth.Value;
            float h = 40f;
            float x0 = (Screen.width - w) * 0.5f;
            float y0 = StarNavPlugin.CompassYOffset.Value;
            float fwd = 45f;                 // degrees of compass shown either side of centre (90° total)
            float scale = w / (fwd * 2f);    // pixels per degree

            // Dark backing plate with thin gold lines along top and bottom.
            GUI.color = new Color(0f, 0f, 0f, 0.42f);
            GUI.DrawTexture(new Rect(x0, y0, w, h), _white);
            GUI.color = new Color(0.85f, 0.75f, 0.5f, 0.55f);
            GUI.DrawTexture(new Rect(x0, y0, w, 1f), _white);
            GUI.DrawTexture(new Rect(x0, y0 + h - 1f, w, 1f), _white);

            // Tick marks and cardinal labels; everything fades toward the ends of the strip.
            GUI.BeginGroup(new Rect(x0, y0, w, h));
            float start = heading - fwd;
            int first = Mathf.FloorToInt(start / 5f) * 5;
            for (int deg = first; deg <= start + fwd * 2f + 5f; deg += 5)
            {
                float x = (deg - start) * scale;
                if (x < -20f || x > w + 20f) continue;
                int norm = ((deg % 360) + 360) % 360;
                bool cardinal = norm % 45 == 0;
                bool major = norm % 15 == 0;
                float edgeFade = Mathf.Clamp01(Mathf.Min(x, w - x) / 40f);   // fade toward the ends of the strip
                float tickH = cardinal ? 12f : (major ? 8f : 4f);
                GUI.color = new Color(1f, 0.95f, 0.85f, (cardinal ? 0.95f : 0.6f) * edgeFade);
                GUI.DrawTexture(new Rect(x - 0.5f, h - tickH - 2f, cardinal ? 2f : 1f, tickH), _white);
                if (cardinal)
                {
                    string label = s_cardinals[norm / 45];
                    GUI.color = ((norm == 0 ? new Color(1f, 0.45f, 0.35f) : new Color(1f, 0.95f, 0.85f))) * new Color(1f, 1f, 1f, edgeFade);
                    GUI.Label(new Rect(x - 20f, 1f, 40f, 22f), label, _cardinal);
                }
                else if (major && StarNavPlugin.CompassShowDegrees.Value)
                {
                    GUI.color = new Color(1f, 0.95f, 0.85f, 0.75f * edgeFade);
                    GUI.Label(new Rect(x - 16f, 4f, 32f, 16f), norm.ToString(), _minor);
                }
            }
            // Centre pointer (gold).
            GUI.color = new Color(1f, 0.85f, 0.4f, 0.95f);
            GUI.DrawTexture(new Rect(w * 0.5f - 1f, 0f, 2f, h), _white);
            GUI.EndGroup();

            // Numeric readout under the strip.
            if (StarNavPlugin.CompassShowDegrees.Value)
            {
                GUI.color = new Color(0f, 0f, 0f, 0.42f);
                GUI.DrawTexture(new Rect(x0 + w * 0.5f - 28f, y0 + h + 2f, 56f, 20f), _white);
                GUI.color = new Color(1f, 0.95f, 0.85f, 0.95f);
                GUI.Label(new Rect(x0 + w * 0.5f - 30f, y0 + h + 2f, 60f, 20f), string.Format("{0:000}°", Mathf.RoundToInt(heading) % 360), _degrees);
            }

            DrawStarLabel();   // name of the star under the crosshair also while the strip is shown
            GUI.color = Color.white;
        }

    }
}
