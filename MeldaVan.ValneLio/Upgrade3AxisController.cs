using MeldaVan.Eng.TelnoNex;
// ReSharper disable StringLiteralTypo

namespace MeldaVan.ValneLio
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Performs update of the MeldaVan 3-Axis Controller.
    /// </summary>
    //-----------------------------------------------------------------------------
    public class Upgrade3AxisController : UpgradeEtherControllerModule
    {
        //---------------------------------------------------------------------
        /// <summary>
        /// Constructs a new Upgrade3AxisController object.
        /// </summary>
        //---------------------------------------------------------------------
        public Upgrade3AxisController(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading) :
        base(owner, showProgress, doneUpgrading)
        {
            // Keeps the base class's default serial settings. OnLoad runs last, once the name is
            // set.
            DeviceName = "3-Axis Controller";
            OnLoad();
        }
    }
}
