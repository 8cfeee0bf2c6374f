/*
 * Declares two upgrade handlers for a probe spinner, one built on the communication-module base
 * and one on the controller-module base. Each constructor passes the page and callbacks to its
 * base, sets the display name and a 115200 serial baud rate, then calls OnLoad immediately.
 */
using System;
using System.Windows;

using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    //==============================================================
    //==============================================================
    //==============================================================
    public class UpgradeProbeSpinnerPositioner : UpgradeEtherCommunicationModule
    {
        public UpgradeProbeSpinnerPositioner()
        {
            // Always throws, so only the three-argument constructor yields a usable instance.
            throw new Exception("UpgradeProbeSpinnerPositionerEther()");
        }

        /// <summary>
        /// Construction itself runs OnLoad, so creating an instance starts the load step with the
        /// given page and callbacks.
        /// </summary>
        public UpgradeProbeSpinnerPositioner(UpgradePage owner,
                                                    ShowProgressDelegate showProgress,
                                                    DoneUpgradeDelegate doneUpgrading)
            : base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "Probe Spinner";
            _SerialBaudRate = 115200;
            OnLoad();
        }
    }

    //==============================================================
    //==============================================================
    //==============================================================
    public class UpgradeProbeSpinnerPositionerController : UpgradeEtherControllerModule
    {
        /// <summary>
        /// Same setup as the module handler but on the controller base, with its own display name.
        /// </summary>
        public UpgradeProbeSpinnerPositionerController(UpgradePage owner,
                                                        ShowProgressDelegate showProgress,
                                                        DoneUpgradeDelegate doneUpgrading)
            : base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "Probe Spinner Controller";
            _SerialBaudRate = 115200;
            OnLoad();
        }

    }
}
