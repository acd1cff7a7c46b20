// Stand-in for the engine (UnityEngine): components with the engine's part of creating and
// destroying them, Random.Range, and scene loading that raises sceneLoaded.
using System;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public static T Create<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            component.SendMessage("Awake");
            return component;
        }

        /// <summary>
        /// Runs OnDestroy at once; Unity destroys after the current frame.
        /// </summary>
        public static void Destroy(MonoBehaviour component) => component.SendMessage("OnDestroy");

        private void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public static class Random
    {
        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
    }

    public enum LoadSceneMode { Single }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Raises sceneLoaded at once; Unity loads scenes the next frame.
        /// </summary>
        public static void LoadScene(string sceneName) =>
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
