// ReSharper disable StringLiteralTypo

namespace MeldaVan.ValneLio
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Performs update of the MeldaVan 2-Axis Controller.
    /// </summary>
    //-----------------------------------------------------------------------------
    internal class Upgrade2AxisController : UpgradeEtherControllerModule
    {
        /// <summary>
        /// Passes the page and both callbacks to UpgradeEtherControllerModule, then sets a 115200
        /// baud rate and the device name before calling OnLoad, so the controller is contacted
        /// while the object is being built.
        /// </summary>
        public Upgrade2AxisController(UpgradePage owner, Eng.TelnoNex.ShowProgressDelegate showProgress, Eng.TelnoNex.DoneUpgradeDelegate doneUpgrading) :
        base(owner, showProgress, doneUpgrading)
        {
            BaudRate = 115200;
            DeviceName = "2-Axis Controller";
            OnLoad();
        }
    }
}
