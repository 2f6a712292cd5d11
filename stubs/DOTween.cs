// Stand-in for DOTween (DG.Tweening). It is NOT the real library: it has only the members that the
// game's scripts call, written from those callers. Tweens play by themselves and advance once per
// frame (UnityEngine.Engine.Updated) by Time.deltaTime; a fresh engine (Engine.Resetting) drops them.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease { Linear, OutQuad, OutExpo }
    public enum PathType { CatmullRom }
    public enum PathMode { Full3D }
    public enum ShakeRandomnessMode { Full, Harmonic }

    /// <summary>A tween or a sequence. Time runs from 0 to its duration, then it completes once.</summary>
    public abstract class Tween
    {
        internal Ease ease = Ease.OutQuad;          // DOTween's default ease
        internal TweenCallback onComplete;
        internal Sequence parent;                   // set once the tween is put into a sequence
        internal float elapsed;
        internal bool started, completed, killed;

        internal abstract float Duration { get; }
        internal virtual bool TargetGone => false;
        internal abstract void Startup();           // captures start values when the tween starts playing
        internal abstract void Apply(float time);

        /// <summary>Moves the tween to time t: starts it on the first call, completes it at its end.
        /// A destroyed target or a throwing setter kills it silently (the exception is logged).</summary>
        internal void Goto(float t)
        {
            if (killed || completed) return;
            if (TargetGone) { killed = true; return; }
            t = Math.Clamp(t, 0f, Duration);
            try
            {
                if (!started) { started = true; Startup(); }
                Apply(t);
            }
            catch (Exception e) { Debug.LogException(e); killed = true; return; }
            elapsed = t;
            if (t >= Duration) { completed = true; Fire(onComplete); }
        }

        internal static void Fire(TweenCallback callback)
        {
            if (callback == null) return;
            try { callback(); } catch (Exception e) { Debug.LogException(e); }
        }

        internal static float Evaluate(Ease ease, float p)
        {
            switch (ease)
            {
                case Ease.Linear: return p;
                case Ease.OutExpo: return p >= 1f ? 1f : 1f - (float)Math.Pow(2, -10 * p);
                default: return 1f - (1f - p) * (1f - p); // OutQuad
            }
        }
    }

    /// <summary>A tween of one value: <c>set</c> receives the eased progress 0..1.</summary>
    public class Tweener : Tween
    {
        readonly UnityEngine.Object target;
        readonly float duration;
        readonly Action startup;
        readonly Action<float> set;

        internal Tweener(UnityEngine.Object target, float duration, Action startup, Action<float> set)
        {
            this.target = target; this.duration = Math.Max(0f, duration); this.startup = startup; this.set = set;
            TweenManager.Add(this);
        }

        internal override float Duration => duration;
        internal override bool TargetGone => !(target is null) && target == null; // Unity's ==: a destroyed object is null
        internal override void Startup() => startup();
        internal override void Apply(float time) => set(Evaluate(ease, duration > 0 ? time / duration : 1f));
    }

    public sealed class Sequence : Tween
    {
        readonly List<(float at, Tween tween)> items = new List<(float at, Tween tween)>(); // sorted by start
        float inner;                                // the (eased) time the items have been brought to

        internal Sequence() { ease = Ease.Linear; TweenManager.Add(this); }

        internal override float Duration
        {
            get { float d = 0; foreach (var (at, t) in items) d = Math.Max(d, at + t.Duration); return d; }
        }

        public Sequence Append(Tween t) => Insert(Duration, t);
        public Sequence AppendCallback(TweenCallback callback) => Append(new Tweener(null, 0, () => { }, p => { }).OnComplete(callback));

        public Sequence Insert(float atPosition, Tween t)
        {
            if (t == null || t == this) return this;
            TweenManager.Remove(t);                 // it no longer plays on its own
            t.parent = this;
            int k = items.Count;
            while (k > 0 && items[k - 1].at > atPosition) k--;
            items.Insert(k, (atPosition, t));
            return this;
        }

        internal override void Startup() { }

        internal override void Apply(float time)
        {
            float d = Duration;
            float target = d > 0 ? Evaluate(ease, time / d) * d : 0f;
            // Step through every start and end inside (inner, target], so that items act in time
            // order: an earlier item's OnComplete runs before a later one starts.
            while (true)
            {
                float next = target;
                foreach (var (at, t) in items)
                {
                    if (at > inner && at < next) next = at;
                    float end = at + t.Duration;
                    if (end > inner && end < next) next = end;
                }
                foreach (var (at, t) in items.ToArray())
                    if (at <= next) t.Goto(next - at);
                inner = next;
                if (next >= target) break;
            }
        }
    }

    public static class DOTween
    {
        public static Sequence Sequence() => new Sequence();
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            if (t != null) t.ease = ease;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            if (t != null) t.onComplete = action;
            return t;
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform t, Vector3 endValue, float duration)
        {
            Vector3 from = default;
            return new Tweener(t, duration, () => from = t.position,
                p => t.position = Vector3.LerpUnclamped(from, endValue, p));
        }

        public static Tweener DOMoveX(this Transform t, float endValue, float duration)
        {
            float from = 0;
            return new Tweener(t, duration, () => from = t.position.x, p =>
            {
                Vector3 v = t.position;
                v.x = from + (endValue - from) * p;
                t.position = v;
            });
        }

        public static Tweener DOLocalMove(this Transform t, Vector3 endValue, float duration)
        {
            Vector3 from = default;
            return new Tweener(t, duration, () => from = t.localPosition,
                p => t.localPosition = Vector3.LerpUnclamped(from, endValue, p));
        }

        /// <summary>Lerps the local euler angles as numbers (271 to 450 turns +179 on x).</summary>
        public static Tweener DOLocalRotate(this Transform t, Vector3 endValue, float duration)
        {
            Vector3 from = default;
            return new Tweener(t, duration, () => from = t.localEulerAngles,
                p => t.localEulerAngles = Vector3.LerpUnclamped(from, endValue, p));
        }

        /// <summary>Moves from the current position through the waypoints along a Catmull-Rom curve, at
        /// constant speed (arc length measured with <c>resolution</c> samples per segment). A first
        /// waypoint equal to the current position is not repeated.</summary>
        public static Tweener DOPath(this Transform t, Vector3[] path, float duration, PathType pathType,
            PathMode pathMode, int resolution)
        {
            List<Vector3> pts = null;
            var us = new List<float>();             // curve parameter of each sample
            var lens = new List<float>();           // arc length up to each sample
            return new Tweener(t, duration, () =>
            {
                pts = new List<Vector3> { t.position };
                foreach (Vector3 w in path) if (w != pts[pts.Count - 1]) pts.Add(w);
                us.Clear(); lens.Clear();
                us.Add(0); lens.Add(0);
                int res = Math.Max(1, resolution);
                Vector3 last = pts[0];
                for (int i = 1; i <= (pts.Count - 1) * res; i++)
                {
                    float u = i / (float)res;
                    Vector3 q = CatmullRom(pts, u);
                    us.Add(u); lens.Add(lens[lens.Count - 1] + (float)Math.Sqrt(Sq(q - last)));
                    last = q;
                }
            }, p =>
            {
                if (pts.Count < 2) { t.position = pts[0]; return; }
                float dist = p * lens[lens.Count - 1];
                int j = 1;
                while (j < lens.Count - 1 && lens[j] < dist) j++;
                float span = lens[j] - lens[j - 1];
                float f = span > 0 ? (dist - lens[j - 1]) / span : 1f;
                t.position = CatmullRom(pts, us[j - 1] + (us[j] - us[j - 1]) * f);
            });
        }

        /// <summary>Shakes localPosition: about vibrato×duration swings of up to <c>strength</c>
        /// (smaller with fadeOut; randomness/180 is how much each swing may shrink; Harmonic
        /// alternates sides), then back to exactly where it began.</summary>
        public static Tweener DOShakePosition(this Transform t, float duration, Vector3 strength, int vibrato,
            float randomness, bool snapping, bool fadeOut, ShakeRandomnessMode randomnessMode)
        {
            Vector3 from = default;
            Vector3[] pts = null;                   // offsets: 0, swing 1..n, 0
            return new Tweener(t, duration, () =>
            {
                from = t.localPosition;
                int n = Math.Max(1, (int)Math.Round(vibrato * duration));
                float k = Mathf.Clamp01(randomness / 180f);
                pts = new Vector3[n + 2];
                for (int i = 0; i < n; i++)
                {
                    float decay = fadeOut ? (n - i) / (float)n : 1f;
                    float side = i % 2 == 0 ? 1f : -1f;
                    float C(float s)
                    {
                        float sign = randomnessMode == ShakeRandomnessMode.Harmonic ? side
                            : (UnityEngine.Random.Range(0f, 1f) < 0.5f ? 1f : -1f);
                        float v = sign * s * decay * (1f - k * UnityEngine.Random.Range(0f, 1f));
                        return snapping ? (float)Math.Round(v) : v;
                    }
                    pts[i + 1] = new Vector3(C(strength.x), C(strength.y), C(strength.z));
                }
            }, p =>
            {
                float x = p * (pts.Length - 1);
                int seg = Math.Min((int)x, pts.Length - 2);
                t.localPosition = from + Vector3.LerpUnclamped(pts[seg], pts[seg + 1], x - seg);
            });
        }

        public static Tweener DOColor(this Image image, Color endValue, float duration)
        {
            Color from = default;
            return new Tweener(image, duration, () => from = image.color,
                p => image.color = Color.Lerp(from, endValue, p));
        }

        static float Sq(Vector3 v) => v.x * v.x + v.y * v.y + v.z * v.z;

        // u runs from 0 (first point) to Count-1 (last); the ends are extended by mirroring.
        static Vector3 CatmullRom(List<Vector3> pts, float u)
        {
            int n = pts.Count, i = Math.Min((int)u, n - 2);
            float s = u - i, s2 = s * s, s3 = s2 * s;
            Vector3 p1 = pts[i], p2 = pts[i + 1];
            Vector3 p0 = i > 0 ? pts[i - 1] : p1 + (p1 - p2);
            Vector3 p3 = i + 2 < n ? pts[i + 2] : p2 + (p2 - p1);
            return (p1 * 2f + (p2 - p0) * s + (p0 * 2f - p1 * 5f + p2 * 4f - p3) * s2
                + (p1 * 3f - p0 - p2 * 3f + p3) * s3) * 0.5f;
        }
    }

    /// <summary>Plays the free tweens (those not in a sequence) once per engine frame.</summary>
    static class TweenManager
    {
        static readonly List<Tween> tweens = new List<Tween>();

        static TweenManager()
        {
            Engine.Updated += Update;
            Engine.Resetting += () => tweens.Clear();
        }

        internal static void Add(Tween t) => tweens.Add(t);
        internal static void Remove(Tween t) => tweens.Remove(t);

        // Tweens made during this update (e.g. in a callback) start on the next one.
        static void Update()
        {
            float dt = Time.deltaTime;
            foreach (Tween t in tweens.ToArray())
                if (t.parent == null) t.Goto(t.elapsed + dt);
            tweens.RemoveAll(t => t.killed || t.completed || t.parent != null);
        }
    }
}
