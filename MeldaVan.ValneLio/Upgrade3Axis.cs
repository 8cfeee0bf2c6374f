/*
 * Adapts UpgradeEtherCommunicationModule to the 3-Axis Positioner. Only the three-argument
 * constructor gives a usable object: it sets the device name after the base constructor has run
 * and then calls OnLoad, so the device is probed during construction.
 */
using MeldaVan.Eng.TelnoNex;
// ReSharper disable StringLiteralTypo

namespace MeldaVan.ValneLio
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Performs update of the MeldaVan 3-Axis Positioner.
    /// </summary>
    //-----------------------------------------------------------------------------
    public class Upgrade3Axis : UpgradeEtherCommunicationModule
    {
        /// <summary>
        /// Always throws, so no usable instance comes from this constructor.
        /// </summary>
        public Upgrade3Axis()
        {
            throw new System.Exception("Upgrade3Axis()");
        }
        //---------------------------------------------------------------------
        /// <summary>
        /// Constructs a new Upgrade3Axis object.
        /// </summary>
        //---------------------------------------------------------------------
        public Upgrade3Axis(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading) :
        base(owner, showProgress, doneUpgrading)
        {
            // Unlike the 2-Axis classes, no baud rate is assigned here, so whatever the base
            // constructor leaves in place applies.
            DeviceName = "3-Axis Positioner";
            OnLoad();
        }
    }
}
