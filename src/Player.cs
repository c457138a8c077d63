/*
 * Declares the Player form's debug shell, which receives intercom messages, and the proxy that
 * carries calls between the Flash movie and the form.
 */
#pragma warning disable 1591

using System.Windows.Forms;
using System.Net.Sockets;
using Flash.External;
using AxShockwaveFlashObjects;
using InstantSoftphone;

namespace PlayerNM
{
    public partial class Player : Form
    {
        #region SIP CITOFONO

        // Sip Intercom Var
        private ConnectionDebug cntDebugShell;

        #endregion

        /// <summary>
        /// Set in loadFlash; InitializeSipVariablesSipek binds proxy.Call, so it must run only
        /// after loadFlash.
        /// </summary>
        private Flash.External.ExternalInterfaceProxy proxy;

    }
}
#pragma warning restore 1591
