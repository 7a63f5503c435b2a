using UnityEngine;

namespace Example
{
    /// <summary>
    /// What a scene wires to a popup's close button: its onClick hides the popup's GameObject.
    /// </summary>
    public class CloseButton : MonoBehaviour
    {
        public GameObject m_popup;

        public void OnClick()
        {
            m_popup.SetActive(false);
        }
    }
}
