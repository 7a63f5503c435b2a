using UnityEngine;

namespace Core.Utils
{
    /// <summary>
    /// MonoBehaviour whose Unity messages subclasses override, calling base first.
    /// </summary>
    public class BaseBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void Start() { }
        protected virtual void Update() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
    }
}
