// Stand-in for the engine (UnityEngine), which cannot be had here: objects that can be destroyed,
// game objects with components, coroutines, audio clips and a source that reports what it plays,
// and real time. There is no frame loop: the host's part runs a frame with SendMessage("Update").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661
    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        public static void Destroy(Object target)
        {
            if (!target) return;
            target.destroyed = true;
            target.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        /// <summary>
        /// A destroyed object tests false and compares equal to null, as in the engine.
        /// </summary>
        public static implicit operator bool(Object target) { return (object)target != null && !target.destroyed; }

        public static bool operator ==(Object left, Object right) { return left || right ? ReferenceEquals(left, right) : true; }

        public static bool operator !=(Object left, Object right) { return !(left == right); }
    }
#pragma warning restore CS0660, CS0661

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            component.Call("Awake");
            component.Call("Start");
            return component;
        }

        public T GetComponent<T>() { return GetComponents<T>().FirstOrDefault(); }

        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        /// <summary>
        /// Runs the named method on each component that declares it.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray()) if (component) component.Call(methodName);
        }

        internal override void OnDestroyed()
        {
            foreach (Component component in components.ToArray()) Destroy(component);
        }

        internal void Remove(Component component) { components.Remove(component); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        internal override void OnDestroyed()
        {
            gameObject.Remove(this);
            Call("OnDestroy");
        }

        internal void Call(string methodName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, flags, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null); return; }
            }
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Runs the coroutine through to its end at once; what it yields is not waited for.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext()) { }
        }
    }

    public enum AudioType { WAV, OGGVORBIS }

    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }

        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples, Math.Min(data.Length, this.data.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>
    /// There is no sound device: each one-shot is written to the console and kept in Played.
    /// </summary>
    public sealed class AudioSource : Component
    {
        public bool playOnAwake = true, ignoreListenerPause;
        public float spatialBlend = 1f;
        public readonly List<(AudioClip Clip, float Volume)> Played = new List<(AudioClip, float)>();

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            Played.Add((clip, volumeScale));
            Console.WriteLine("[Sound] " + clip.name + ": " + clip.samples + " samples at " + clip.frequency + " Hz, volume " + volumeScale.ToString(CultureInfo.InvariantCulture));
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
    }
}
