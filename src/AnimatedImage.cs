/*
 * Plays a sprite sequence once on a UI Image and then calls a finish hook. Subclasses supply the
 * frames through LoadSprites, because the base version leaves the array null.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class AnimatedImage : MonoBehaviour
{
    protected Sprite[] sprites;        
    protected Image image;
    
	void Awake () {
        OnAwake();
	}

    protected virtual void OnAwake()
    {
        LoadSprites();
        image = GetComponent<Image>();
    }

    protected virtual void LoadSprites()
    {
       
    }
	
	void Start () {
        StartCoroutine(PlayAnimation(0.125f));
	}

    protected IEnumerator PlayAnimation(float interval)
    {
        if (sprites != null)
        {
            int count = sprites.Length;            
            if (image != null)
            {
                for (int i = 0; i < count; i++)
                {
                    // Each frame is preceded by one wait and the last frame is followed by
                    // another. Four sprites at 0.125 s therefore appear at 0.125 to 0.5 s, and the
                    // finish hook runs at 0.625 s.
                    yield return new WaitForSeconds(interval);
                    image.sprite = sprites[i];
                }
                yield return new WaitForSeconds(interval);
                OnFinishPlayAnimation();                
            }
        }      
    }

    protected virtual void OnFinishPlayAnimation()
    { 
        
    }   
}
