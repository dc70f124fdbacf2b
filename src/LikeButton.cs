using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Only swaps the Image's sprite; it keeps no liked state, so callers must track it.
/// </summary>
public class LikeButton : MonoBehaviour
{
    public Image likeButton;
    public Sprite like;
    public Sprite unlike;
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
    
    public void Like()
    {
        likeButton.sprite = like;
    }

    public void UnLike()
    {
        likeButton.sprite = unlike;
    }
}
