/*
 * Defines the upgrade handler for the Saturn module controller. It passes the page and callbacks
 * to the controller-module base, sets its display name and a 115200 serial baud rate, and runs
 * OnLoad during construction.
 */
using System;
using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    //============================================================================
    //============================================================================
    //============================================================================
    public class UpgradeSaturn : UpgradeEtherControllerModule
    {
        public UpgradeSaturn()
        {
            // Always throws, so only the three-argument constructor creates a usable instance.
            throw new Exception("UpgradeSaturn()");
        }

        public UpgradeSaturn(UpgradePage owner,
                               ShowProgressDelegate showProgress,
                               DoneUpgradeDelegate doneUpgrading)
            : base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "Examplesoft Module Controller - Saturn";
            _SerialBaudRate = 115200;
            OnLoad();
        }
    }
}
