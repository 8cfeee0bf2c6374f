using MeldaVan.Eng.TelnoNex;
// ReSharper disable StringLiteralTypo

namespace MeldaVan.ValneLio
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Performs update of the MeldaVan Demo Chamber Controller.
    /// </summary>
    //-----------------------------------------------------------------------------
    public class UpgradeDemoController : UpgradeEtherControllerModule
    {
        //---------------------------------------------------------------------
        /// <summary>
        /// Constructs a new UpgradeDemoController object.
        /// </summary>
        //---------------------------------------------------------------------
        public UpgradeDemoController(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading) :
        base(owner, showProgress, doneUpgrading)
        {
            // Keeps the base class's serial defaults. OnLoad runs last, once the name is set.
            DeviceName = "Demo Chamber Controller";
            OnLoad();
        }
    }
}
