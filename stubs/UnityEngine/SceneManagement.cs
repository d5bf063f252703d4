// Stand-in for the Unity engine: UnityEngine.SceneManagement. Scenes are not files here: the host
// registers a builder per scene name (StandIn.Player.RegisterScene) and loading runs it.
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    internal class SceneData
    {
        public int m_handle;
        public string m_name;
        public bool m_loaded;
        public bool m_unloaded;
    }

    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        internal readonly SceneData m_data;

        internal Scene(SceneData _data)
        {
            m_data = _data;
        }

        public string name { get { return m_data?.m_name; } }
        public int handle { get { return m_data == null ? 0 : m_data.m_handle; } }
        public bool isLoaded { get { return IsValid() && m_data.m_loaded; } }

        public bool IsValid()
        {
            return m_data != null && !m_data.m_unloaded;
        }

        public GameObject[] GetRootGameObjects()
        {
            SceneData lData = m_data;
            return Player.AllGameObjects().Where(o => o.m_scene == lData && o.transform.parent == null).ToArray();
        }

        public static bool operator ==(Scene _a, Scene _b) { return _a.m_data == _b.m_data; }
        public static bool operator !=(Scene _a, Scene _b) { return _a.m_data != _b.m_data; }
        public override bool Equals(object _other) { return _other is Scene s && s == this; }
        public override int GetHashCode() { return handle; }
    }

    public static class SceneManager
    {
        public static int sceneCount { get { return Player.LoadedScenes.Count; } }

        public static Scene GetSceneAt(int _index)
        {
            return new Scene(Player.LoadedScenes[_index]);
        }

        public static Scene GetActiveScene()
        {
            return new Scene(Player.ActiveScene);
        }

        public static Scene GetSceneByName(string _name)
        {
            return new Scene(Player.LoadedScenes.FirstOrDefault(s => s.m_name == _name));
        }

        /// <summary>
        /// As in Unity, the load completes at the start of the next frame.
        /// </summary>
        public static void LoadScene(string _name, LoadSceneMode _mode = LoadSceneMode.Single)
        {
            LoadSceneAsync(_name, _mode);
        }

        public static AsyncOperation LoadSceneAsync(string _name, LoadSceneMode _mode = LoadSceneMode.Single)
        {
            // The scene builder runs whole within one step at the start of the next frame, so the
            // operation goes straight from not done to done. Unity spreads an asynchronous load
            // over several frames.
            return Player.QueueOperation(() => Player.LoadScene(_name, _mode));
        }

        public static AsyncOperation UnloadSceneAsync(Scene _scene)
        {
            return Player.QueueOperation(() => Player.UnloadScene(_scene.m_data));
        }

        public static void MoveGameObjectToScene(GameObject _object, Scene _scene)
        {
            _object.MoveToScene(_scene.m_data);
        }
    }
}
