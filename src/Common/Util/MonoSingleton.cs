/*
 * Returns the first component of type T found in the scene, or creates a GameObject named after T
 * that carries a new one.
 */
using UnityEngine;

namespace Common.Util
{
    /// <summary>
    /// 场景里唯一的组件：找到已有的，没有就新建一个
    /// </summary>
    public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour, new()
    {
        public static T GetInstance()
        {
            // Nothing is cached, so each call searches the scene again, and a later call after the
            // component is gone creates a fresh one.
            T instance = FindObjectOfType<T>();
            if (instance == null)
            {
                instance = new GameObject(typeof(T).Name).AddComponent<T>();
            }
            return instance;
        }
    }
}
