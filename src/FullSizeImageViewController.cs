/*
 * Shows one network image full screen. When the view appears it downloads imageUrl into the image,
 * with caching controlled by cacheImage, and hides the spinner whether or not a sprite came back.
 * Back and Escape pop the screen, Escape only while the spinner is hidden.
 */
using UnityEngine;

using UnityEngine.UI;
public class FullSizeImageViewController : ViewController
{
    public Image image;
    string _imageUrl;

    public bool cacheImage = true;

    public string imageUrl
    {
        get
        {
            return _imageUrl;
        }
        set
        {
            _imageUrl = value;
        }
    }

    public void BackButtonTapped()
    {
        navigationController.PopGameObject(true);
    }

    public override void ViewDidAppear()
    {
        base.ViewDidAppear();

        // A null or empty URL skips the download and leaves the image as it is.
        if (imageUrl != null && !imageUrl.Equals(string.Empty))
        {
            Spinner.Instance.Show();
            StartCoroutine(Utilities.FetchNetworkImage(imageUrl, (Sprite theSprite) =>
            {
                if (theSprite != null)
                {
                    image.sprite = theSprite;
                }
                Spinner.Instance.Hide();
            }, "/images/pop_images/", cacheImage));
        }
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !Spinner.Instance.IsShowing())
        {
            Main main = Camera.main.GetComponent<Main>();
            main.navigationController.PopGameObject(true);
        }
    }
}
