using UnityEngine;

namespace Core.Utils
{
    /// <summary>
    /// One live instance per T: a T (or subclass) already in the scene, else a new GameObject
    /// holding one. A subclass reaches the shared instance as its own type through
    /// GetTypedInstance, so TensSaveManager.Instance and SaveDataManager.Instance are one object.
    /// </summary>
    public class MonoSingleton<T> : BaseBehaviour where T : MonoSingleton<T>
    {
        private static T s_instance;

        private bool m_initialised = false;

        public static T Instance
        {
            get { return GetTypedInstance<T>(); }
        }

        protected static TDerived GetTypedInstance<TDerived>() where TDerived : T
        {
            if (s_instance == null)
            {
                s_instance = FindObjectOfType<TDerived>();

                if (s_instance == null)
                {
                    GameObject holder = new GameObject(typeof(TDerived).Name);
                    DontDestroyOnLoad(holder);
                    s_instance = holder.AddComponent<TDerived>();
                }
            }

            s_instance.InitOnce();
            return s_instance as TDerived;
        }

        /// <summary>
        /// Runs once per instance, before the work of Awake, or earlier if Instance is asked for first.
        /// </summary>
        protected virtual void Init() { }

        private void InitOnce()
        {
            if (!m_initialised)
            {
                // Set first, so an Instance call made from inside Init does not run it again.
                m_initialised = true;
                Init();
            }
        }

        protected override void Awake()
        {
            base.Awake();

            if (s_instance == null)
            {
                s_instance = (T)this;
            }

            InitOnce();
        }
    }
}
