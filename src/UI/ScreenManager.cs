using System.Collections;
using System.Collections.Generic;
using Core.Utils;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// A stack of screen instances under the canvas: only the top one is active. The back key is
    /// passed on as GeneralEvents.SystemBackPressed.
    /// </summary>
    public class ScreenManager : MonoSingleton<ScreenManager>
    {
        [SerializeField]
        private Canvas m_canvas;

        private List<Screen> m_screens = new List<Screen>();

        public Canvas GetCanvas()
        {
            if (m_canvas == null)
            {
                m_canvas = GetComponent<Canvas>();
                if (m_canvas == null)
                {
                    m_canvas = gameObject.AddComponent<Canvas>();
                }
            }

            return m_canvas;
        }

        public Screen GetCurrentScreen()
        {
            return m_screens.Count > 0 ? m_screens[m_screens.Count - 1] : null;
        }

        public int GetScreenStackCount()
        {
            return m_screens.Count;
        }

        /// <summary>
        /// Puts a copy of the prefab on top and disables the screen below. With transition the new
        /// screen is told TransitionedIn a frame later, once its intro has had its frame; without,
        /// at once.
        /// </summary>
        public Screen PushScreen(Screen prefab, bool transition = true)
        {
            Screen below = GetCurrentScreen();
            if (below != null)
            {
                below.gameObject.SetActive(false);
            }

            Screen screen = Instantiate(prefab, GetCanvas().transform);
            m_screens.Add(screen);

            if (transition)
            {
                StartCoroutine(TransitionIn(screen));
            }
            else
            {
                screen.TransitionedIn();
            }

            return screen;
        }

        public void PopScreen()
        {
            RemoveTopScreen();

            Screen below = GetCurrentScreen();
            if (below != null)
            {
                below.gameObject.SetActive(true);
                below.TransitionedIn();
            }
        }

        public Screen ReplaceScreen(Screen prefab, bool transition = true)
        {
            RemoveTopScreen();
            return PushScreen(prefab, transition);
        }

        private void RemoveTopScreen()
        {
            Screen top = GetCurrentScreen();
            if (m_screens.Count > 0)
            {
                m_screens.RemoveAt(m_screens.Count - 1);
            }

            if (top != null)
            {
                Destroy(top.gameObject);
            }
        }

        private IEnumerator TransitionIn(Screen screen)
        {
            yield return null;

            // Skipped when the screen has already left the top of the stack.
            if (screen != null && screen == GetCurrentScreen())
            {
                screen.TransitionedIn();
            }
        }

        protected override void Update()
        {
            base.Update();

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                GeneralEvents.SendSystemBackPressedEvent();
            }
        }
    }
}
