/*
 * Sets up the base controller upgrade module for the dual head positioner controller. The owner
 * page and the progress and completion callbacks go to the base; then the device name and a 115200
 * serial baud rate are set before OnLoad runs.
 */
using System.Windows;
using System.Windows.Controls;

using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class UpgradeDualHeadPositionerController : UpgradeEtherControllerModule
    {
        public UpgradeDualHeadPositionerController(
                                UpgradePage owner, 
                                ShowProgressDelegate showProgress, 
                                DoneUpgradeDelegate doneUpgrading)
            : base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "Dual Head Positioner Controller";
            _SerialBaudRate = 115200;
            OnLoad();
        }
    }
}
