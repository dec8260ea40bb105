// Stands in for UnityEngine: components whose Awake, Update and coroutines a host's frames run,
// and the audio types that the plug-in hands around. Nothing is rendered and no sound plays.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        private readonly List<IEnumerator> _coroutines = new List<IEnumerator>();

        // As in Unity, the routine runs to its first yield at once.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                _coroutines.Add(routine);
            }
        }

        internal void ResumeCoroutines()
        {
            _coroutines.RemoveAll(routine => !routine.MoveNext());
        }

        internal void Call(string method)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class GameObject
    {
        private readonly List<MonoBehaviour> _components = new List<MonoBehaviour>();

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            _components.Add(component);
            component.Call("Awake");
            return component;
        }

        // Unity's order: every Update first, so a load that has not finished is still pending
        // there, then every unfinished coroutine once.
        public void RunFrame()
        {
            foreach (MonoBehaviour component in _components)
            {
                component.Call("Update");
            }

            foreach (MonoBehaviour component in _components)
            {
                component.ResumeCoroutines();
            }
        }
    }

    public class AudioClip
    {
        public string name;
    }

    public class AudioSource
    {
        public AudioClip clip;
        public bool loop;
    }

    public enum AudioType
    {
        MPEG,
        OGGVORBIS,
        WAV
    }

    public static class Random
    {
        private static System.Random _generator = new System.Random();

        public static void InitState(int seed)
        {
            _generator = new System.Random(seed);
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            return _generator.Next(minInclusive, maxExclusive);
        }
    }
}
