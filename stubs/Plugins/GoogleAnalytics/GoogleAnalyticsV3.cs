// Stand-in for the Google Analytics V3 plug-in: the component the inspector links; nothing is sent.
using UnityEngine;

public class GoogleAnalyticsV3 : MonoBehaviour
{
}
