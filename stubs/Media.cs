// Stand-in for UnityEngine's audio, lights, camera, particles, textures, sprites and animation clips (plain; sounds print).
using System;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Imitates Unity's media types as plain data, and sounds print their clip's name instead of
/// playing.
/// </summary>
public enum AudioRolloffMode { Logarithmic, Linear, Custom }
public enum LightType { Spot, Directional, Point }

public class AudioClip : Object
{
    public float length { get; private set; }
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
}

public class AudioSource : Behaviour
{
    public float pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
    public bool loop, playOnAwake = true;
    public AudioRolloffMode rolloffMode;
    /// <summary>
    /// Unlike Unity, which plays the clip scaled by volumeScale, this stub ignores the volume and
    /// only prints the clip's name.
    /// </summary>
    public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Sound(clip);
    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) => Sound(clip);
    static void Sound(AudioClip c) { if (c != null) EngineHost.Print("sound " + c.name); }
}

public class Light : Behaviour { public LightType type = LightType.Point; }

public class Camera : Behaviour { }

public class ParticleSystem : Component
{
    /// <summary>
    /// Empty body, whereas Unity starts emitting particles here.
    /// </summary>
    public void Play(bool withChildren = true) { }
}

public class Texture : Object { public int width, height; }

public class Texture2D : Texture
{
    static Texture2D _white;
    public Texture2D(int width, int height) { this.width = width; this.height = height; }
    public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4) { name = "UnityWhite" };
}

public class Sprite : Object
{
    public Texture2D texture; public Rect rect; public Vector2 pivot;
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
}

public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }

public class AnimationCurve
{
    public Keyframe[] keys;
    public AnimationCurve(params Keyframe[] keys)
    {
        this.keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone();
        Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
    }
    // Linear between keys, clamped at both ends.
    public float Evaluate(float t)
    {
        for (int i = 1; i < keys.Length; i++)
        {
            Keyframe a = keys[i - 1], b = keys[i];
            // Unity shapes each segment with the keyframes' tangents, which this stub lacks.
            if (t < b.time) return t <= a.time ? a.value : Mathf.Lerp(a.value, b.value, (t - a.time) / (b.time - a.time));
        }
        return keys.Length > 0 ? keys[keys.Length - 1].value : 0f;
    }
}

public class AnimationClip : Object
{
    readonly List<(string path, string prop, AnimationCurve curve)> _curves = new List<(string, string, AnimationCurve)>();
    public float length
    {
        get { float l = 0f; foreach (var c in _curves) foreach (Keyframe k in c.curve.keys) l = Mathf.Max(l, k.time); return l; }
    }
    public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
    {
        _curves.RemoveAll(c => c.path == (relativePath ?? "") && c.prop == propertyName);
        if (curve != null) _curves.Add((relativePath ?? "", propertyName, curve));
    }
    // Applies localPosition.* / localEulerAngles.* curves at time to go or its child at the curve's path.
    public void SampleAnimation(GameObject go, float time)
    {
        if (go == null) return;
        var pose = new Dictionary<Transform, Vector3[]>(); // position, euler angles, which of both were set
        foreach (var c in _curves)
        {
            Transform t = c.path == "" ? go.transform : go.transform.Find(c.path);
            if (t == null) continue;
            int i = c.prop.StartsWith("localPosition.") ? 0 : c.prop.StartsWith("localEulerAngles.") ? 1 : -1;
            if (i < 0) continue;
            if (!pose.TryGetValue(t, out Vector3[] v)) pose[t] = v = new[] { t.localPosition, t.localEulerAngles, Vector3.zero };
            float x = c.curve.Evaluate(time);
            char axis = c.prop[c.prop.Length - 1];
            if (axis == 'x') v[i].x = x; else if (axis == 'y') v[i].y = x; else v[i].z = x;
            v[2] += i == 0 ? Vector3.right : Vector3.up;
        }
        foreach (var kv in pose)
        {
            if (kv.Value[2].x > 0f) kv.Key.localPosition = kv.Value[0];
            if (kv.Value[2].y > 0f) kv.Key.localEulerAngles = kv.Value[1];
        }
    }
}
