using System;
using System.Collections;
using UnityEngine;

namespace Core.Utils
{
    /// <summary>
    /// Reads back the part of the screen a canvas rect covers, once the frame has been drawn.
    /// </summary>
    public class SnapShot : MonoSingleton<SnapShot>
    {
        public static void TakeCanvasSnapshot(RectTransform rect, Action<Texture2D> onTaken)
        {
            Instance.StartCoroutine(Instance.Capture(rect, onTaken));
        }

        private IEnumerator Capture(RectTransform rect, Action<Texture2D> onTaken)
        {
            yield return new WaitForEndOfFrame();

            // A screen-space canvas's world units are screen pixels.
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            int width = Mathf.Max(1, Mathf.RoundToInt(corners[2].x - corners[0].x));
            int height = Mathf.Max(1, Mathf.RoundToInt(corners[2].y - corners[0].y));
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGB24, false);
            texture.ReadPixels(new Rect(corners[0].x, corners[0].y, width, height), 0, 0);
            texture.Apply();
            onTaken(texture);
        }
    }
}
