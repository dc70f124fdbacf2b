/*
 * Shows a number as badge text, and hides the badge for zero or negative values.
 */
using UnityEngine;
using UnityEngine.UI;

public class Badge : MonoBehaviour {
    public Text badge;
    public void SetBadgeNumber(int number) {
        if (number <= 0) {
            gameObject.SetActive(false);
            return;
        }
        gameObject.SetActive(true);
        badge.text = number + string.Empty;
    }
}
