/*
 * Adapts UpgradeEtherCommunicationModule to the Demo Chamber. The three-argument constructor hands
 * the page and callbacks to the base, sets the device name and calls OnLoad, so the chamber is
 * probed as soon as the object exists.
 */
using MeldaVan.Eng.TelnoNex;
// ReSharper disable StringLiteralTypo

namespace MeldaVan.ValneLio
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Performs update of the MeldaVan Demo Chamber.
    /// </summary>
    //-----------------------------------------------------------------------------
    public class UpgradeDemoChamber : UpgradeEtherCommunicationModule
    {
        //---------------------------------------------------------------------
        public UpgradeDemoChamber()
        {
            // Always throws, so every instance has to come from the three-argument constructor
            // below.
            throw new System.Exception("UpgradeDemoChamberEther()");
        }
        /// <summary>
        /// Constructs a new UpgradeDemoChamber object.
        /// </summary>
        //---------------------------------------------------------------------
        public UpgradeDemoChamber(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading) :
        base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "Demo Chamber";
            OnLoad();
        }
    }
}
