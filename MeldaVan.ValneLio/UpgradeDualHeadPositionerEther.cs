/*
 * Sets up the base communication upgrade module for the dual head positioner. The parameterless
 * constructor always throws, so only the three-argument constructor yields an instance. That
 * constructor passes the page and callbacks to the base, names the device, sets 115200 baud and
 * then calls OnLoad.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class UpgradeDualHeadPositionerEther : UpgradeEtherCommunicationModule
    {
        /// <summary>
        /// Hide Default constructor.
        /// </summary>
        public UpgradeDualHeadPositionerEther()
            : base()
        {
            throw new Exception("UpgradeDualHeadPositionerEther()");
        }

        public UpgradeDualHeadPositionerEther(
                    UpgradePage owner,
                    ShowProgressDelegate showProgress,
                    DoneUpgradeDelegate doneUpgrading
                    )
            : base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "Dual Head Positioner";
            _SerialBaudRate = 115200;
            OnLoad();
        }
    }
}
