/*
 * Shows another game's promo tile. Configure stores the store-page address that a press opens and,
 * when an image address is given, downloads the image in a coroutine and swaps in a sprite.
 */
using System.Collections;
using UnityEngine;

public class OtherGameCell : MonoBehaviour
{
    [SerializeField]
    private UnityEngine.UI.Image m_image;
    [SerializeField]
    private string m_clickURL;

    private void Start()
    {

    }

    //
    //
    // SETUP
    //
    //

    public void Configure(TensServerObjects.GameSettings.OtherGameInfo info)
    {
        m_clickURL = info.androidStorePageURL;

        // With no image address, the tile keeps its current sprite.
        if (string.IsNullOrEmpty(info.imageURL))
            return;            
        
        StartCoroutine(ImageFromURLCoroutine(info.imageURL));
    }

    //
    // 
    // IMAGE FETCH
    //
    //
    private IEnumerator ImageFromURLCoroutine(string url)
    {
        WWW www = new WWW(url);
        yield return www;
        // A failed download keeps the tile's sprite.
        if (!string.IsNullOrEmpty(www.error))
            yield break;
        // The sprite spans the whole downloaded texture, with its pivot at the centre.
        m_image.sprite = Sprite.Create(www.texture, new Rect(0.0f, 0.0f, www.texture.width, www.texture.height), new Vector2(0.5f, 0.5f));
    }

    //
    //
    // INTERACTION
    //
    //
    public void OnPressed()
    {
        Application.OpenURL(m_clickURL);
    }
}
