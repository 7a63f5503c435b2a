/*
 * At Start, splits the screen width evenly among the assigned cameras, left to right; integer
 * division may leave edge pixels uncovered.
 */
using UnityEngine;

public class ScreensAsPanels : MonoBehaviour
{
    [SerializeField]
    private Camera[] cameras;

    private void Start()
    {
        int cameraCount = cameras.Length;
        for (int i = 0; i < cameraCount; i++)
        {
            cameras[i].pixelRect = new Rect(Screen.width / cameraCount * i, 0, Screen.width / cameraCount, Screen.height);
        }
    }
}
