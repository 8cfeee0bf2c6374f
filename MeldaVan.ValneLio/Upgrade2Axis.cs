/*
 * Adapts the shared upgrade flow of UpgradeEtherCommunicationModule to the 2-Axis Positioner. Only
 * the three-argument constructor gives a usable object: it passes the page and callbacks to the
 * base, sets a 115200 baud rate and the device name, and then calls OnLoad, so the device is
 * probed during construction.
 */
using System;
// ReSharper disable StringLiteralTypo

namespace MeldaVan.ValneLio
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Performs update of the MeldaVan 2-Axis Positioner.
    /// </summary>
    //-----------------------------------------------------------------------------
    internal class Upgrade2Axis : UpgradeEtherCommunicationModule
    {
        /// <summary>
        /// This parameterless constructor always throws, so every instance has to come from the
        /// three-argument constructor.
        /// </summary>
        public Upgrade2Axis()
        {
            throw new Exception("Upgrade2AxisEther()");
        }
        //---------------------------------------------------------------------
        /// <summary>
        /// Constructs a new Upgrade2Axis object.
        /// </summary>
        //---------------------------------------------------------------------
        public Upgrade2Axis(UpgradePage owner, Eng.TelnoNex.ShowProgressDelegate showProgress, Eng.TelnoNex.DoneUpgradeDelegate doneUpgrading) :
        base(owner, showProgress, doneUpgrading)
        {
            // The base constructor has already run at this point, so these assignments take the
            // place of anything it set, and they are in place before OnLoad runs.
            BaudRate = 115200;
            DeviceName = "2-Axis Positioner";
            OnLoad();
        }
    }
}
