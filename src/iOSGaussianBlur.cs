/*
 * Declares BlurEffectCallback, a delegate that takes one Texture2D and returns nothing.
 */
using UnityEngine;

public delegate void BlurEffectCallback(Texture2D texture);
