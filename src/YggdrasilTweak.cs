/*
 * Finds renderers whose shared material uses a shader named "Custom/Yggdrasil…" and keeps them
 * shown, dimmed or hidden as config says. Scanning runs a few times early on, then stops; a new
 * find or a change of mode or dim level re-applies the look. Each material's first-seen colour is
 * stored so dimming always scales from it and Keep restores it.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace StarNav
{
public class YggdrasilTweak : MonoBehaviour
{
    public static YggdrasilTweak Instance { get; private set; }
    private readonly List<Renderer> _renderers = new List<Renderer>();
    private readonly Dictionary<Material, Color> _originalColors = new Dictionary<Material, Color>();
    /// <summary>
    /// Game time of the first scan.
    /// </summary>
    private float _nextScan = 1.5f;
    private int _scans;
    private StarNavPlugin.YggdrasilMode _applied = StarNavPlugin.YggdrasilMode.Keep;
    private float _appliedDim = -1f;

    public static void Create()
    {
        if (Instance != null)
        {
            return;
        }
        new GameObject("StarNav_Yggdrasil").AddComponent<YggdrasilTweak>();
    }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        Apply(StarNavPlugin.YggdrasilMode.Keep, 1f); // restore the original look
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void LateUpdate()
    {
        StarNavPlugin.YggdrasilMode mode = StarNavPlugin.Yggdrasil.Value;
        float dim = StarNavPlugin.YggdrasilDim.Value;

        // Scan for Yggdrasil renderers a few times; stay cheap after that.
        if (Time.time >= _nextScan && _scans < 6)
        {
            _scans++;
            // The first scans are 4 s apart, later ones 20 s. At most six scans run; once
            // renderers are known, the next scan sets _scans to 99, so that scan is the last.
            _nextScan = Time.time + (_scans < 3 ? 4f : 20f);
            if (_renderers.Count > 0)
            {
                _scans = 99;
            }
            bool found = false;
            foreach (Renderer r in Resources.FindObjectsOfTypeAll<Renderer>())
            {
                if (r == null || _renderers.Contains(r))
                {
                    continue;
                }
                Material m = r.sharedMaterial;
                if (m == null || m.shader == null || !m.shader.name.StartsWith("Custom/Yggdrasil", System.StringComparison.Ordinal))
                {
                    continue;
                }
                _renderers.Add(r);
                found = true;
            }
            if (found)
            {
                // Resetting to Keep forces Apply below for any other mode; in Keep mode new
                // renderers are left as they are.
                _applied = StarNavPlugin.YggdrasilMode.Keep; // force re-apply on new instances
                _appliedDim = -1f;
            }
        }

        if (mode != _applied || (mode == StarNavPlugin.YggdrasilMode.Dim && !Mathf.Approximately(dim, _appliedDim)))
        {
            Apply(mode, dim);
            _applied = mode;
            _appliedDim = dim;
        }

        // Hiding is enforced every frame, in case something turns a renderer back on.
        if (mode == StarNavPlugin.YggdrasilMode.Hide)
        {
            foreach (Renderer r in _renderers)
            {
                if (r != null && (r.enabled || !r.forceRenderingOff))
                {
                    r.enabled = false;
                    r.forceRenderingOff = true;
                }
            }
        }
    }

    private void Apply(StarNavPlugin.YggdrasilMode mode, float dim)
    {
        foreach (Renderer r in _renderers)
        {
            if (r == null)
            {
                continue;
            }
            bool hide = mode == StarNavPlugin.YggdrasilMode.Hide;
            r.enabled = !hide;
            r.forceRenderingOff = hide;
            // renderer.materials gives per-renderer material instances, so colours are stored and
            // changed per instance.
            foreach (Material m in r.materials)
            {
                if (m == null || !m.HasProperty("_Color"))
                {
                    continue;
                }
                if (!_originalColors.TryGetValue(m, out Color original))
                {
                    original = m.color;
                    _originalColors[m] = original;
                }
                // Dim scales RGB by dim and keeps alpha; any other mode restores the stored
                // colour.
                float k = mode == StarNavPlugin.YggdrasilMode.Dim ? dim : 1f;
                m.color = new Color(original.r * k, original.g * k, original.b * k, original.a);
            }
        }
    }
}
}
