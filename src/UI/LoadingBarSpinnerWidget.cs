using Core.Utils;
using UnityEngine;

namespace UI
{
    /// <summary>
    /// A loading bar for a wait of unknown length: from the starting percentage it fills quickly at
    /// first, then ever more slowly, never quite reaching the end, while its spinner turns.
    /// </summary>
    public class LoadingBarSpinnerWidget : BaseBehaviour
    {
        [SerializeField]
        private RectTransform m_bar;

        [SerializeField]
        private Transform m_spinner;

        [SerializeField]
        private float m_fillRate = 0.5f;

        [SerializeField]
        private float m_spinDegreesPerSecond = 360f;

        private float m_progress;

        public void StartProgress(int percent)
        {
            m_progress = Mathf.Clamp(percent, 0, 100) / 100f;
            ShowProgress();
        }

        protected override void Update()
        {
            base.Update();

            // Closes a share of the remaining gap each second.
            m_progress += (1f - m_progress) * Mathf.Min(1f, m_fillRate * Time.deltaTime);
            ShowProgress();

            m_spinner.localEulerAngles += new Vector3(0f, 0f, -m_spinDegreesPerSecond * Time.deltaTime);
        }

        private void ShowProgress()
        {
            m_bar.localScale = new Vector3(m_progress, 1f, 1f);
        }
    }
}
