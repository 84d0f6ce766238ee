// Stand-in for the Unity engine (UnityEngine): the player loop and the clock. The example and the
// tests call Engine.Step once per frame; nothing runs by itself.
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        // One frame: the clock, Start, Update, LateUpdate, each camera's onPreCull, OnGUI (Repaint),
        // then the objects destroyed during the frame go.
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (var b in MonoBehaviour.Receivers(null))
                if (!b.m_started && b.m_on) { b.m_started = true; b.Send(Msg.Start); }
            Run(Msg.Update);
            Run(Msg.LateUpdate);
            foreach (var cam in Camera.s_all.Where(c => c && c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray())
                try { Camera.onPreCull?.Invoke(cam); }
                catch (System.Exception e) { System.Console.Error.WriteLine("Exception in Camera.onPreCull: " + e); }
            GUI.BeginFrame();
            Run(Msg.OnGUI);
            Object.DestroyPending();
        }

        static void Run(Msg m)
        {
            foreach (var b in MonoBehaviour.Receivers(m))
                if (b.m_on && b.m_started) b.Send(m);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            realtimeSinceStartup += dt;
            frameCount++;
        }
    }
}
