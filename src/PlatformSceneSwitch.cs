/*
 * Loads the scene named by m_mainScene as soon as this component starts.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class PlatformSceneSwitch : MonoBehaviour
{
	[SerializeField]
	private string m_webGLScene;
	[SerializeField]
	private string m_mainScene;

	private void Start()
	{
		
		SceneManager.LoadScene(m_mainScene);

	}
}
