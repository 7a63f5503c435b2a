/*
 * Singleton wrapper around one loading spinner. Awake loads the spinner prefab, places it under
 * the screen manager's canvas and hides it. Each request sent or received is then forwarded to the
 * widget's pending counter.
 */
using Core.Debugging;
using Core.Utils;
using UnityEngine;

namespace UI
{
    public class FullScreenLoading : MonoSingleton<FullScreenLoading>
    {
        private LoadingSpinnerWidget m_spinnerWidget;

        //
        //
        // SETUP
        //
        //

        public FullScreenLoading() { }
        protected override void Init() { }

        protected override void Awake()
        {
            base.Awake();
            GameObject prefab = Resources.Load(LoadingSpinnerWidget.PREFAB_NAME) as GameObject;
            GameObject spinner = Instantiate(prefab, MonoSingleton<ScreenManager>.Instance.GetCanvas().transform);

            m_spinnerWidget = spinner.GetComponent<LoadingSpinnerWidget>();
            m_spinnerWidget.gameObject.SetActive(false);
        }

        //
        //
        // LOADING STATE
        //
        //

        public void RequestSent()
        {
            // Activating the object shows it at once and lets the widget's Update run. Moving it
            // last draws it above the canvas's other children.
            m_spinnerWidget.gameObject.SetActive(true);
            m_spinnerWidget.RequestSent();
            m_spinnerWidget.transform.SetAsLastSibling();
        }

        public void RequestReceived()
        {
            bool removeSpinner = m_spinnerWidget.RequestReceived();

            // The spinner is hidden only when the widget reports that its pending count is exactly
            // zero.
            if (removeSpinner)
                m_spinnerWidget.gameObject.SetActive(false);
        }

    }
}
