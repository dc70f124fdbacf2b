/*
 * Lets a settings button reopen the login panel: tapping it logs the tap and enables the panel on
 * the assigned LoginViewController, if one is set.
 */
using UnityEngine;

namespace Vuforia
{
    public class RightPanel : MonoBehaviour
    {
        #region PUBLIC MEMBER VARIABLES

        public LoginViewController mLogin;

        #endregion PUBLIC_MEMBER_VARIABLES

        #region PUBLIC_METHODS

        public void SettingsButtonTapped()
        {
            Debug.Log("Settings button tapped");
            if (mLogin != null) {
                mLogin.SetLoginPanelEnabled(true);
            }
        }
        #endregion PUBLIC_METHODS

    }
}
