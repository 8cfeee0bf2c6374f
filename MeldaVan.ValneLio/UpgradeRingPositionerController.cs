/*
 * Sets up a Ring Positioner Controller upgrade on the controller-module base, with its device name
 * and 115200 baud, and runs OnLoad; all upgrade steps come from the base class.
 */
using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class UpgradeRingPositionerController : UpgradeEtherControllerModule
    {
        #region Construction

        public UpgradeRingPositionerController(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading) :
            base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "Ring Positioner Controller";
            _SerialBaudRate = 115200;
            OnLoad();
        }
        #endregion
    }
}
