using MeldaVan.Eng.TelnoNex;
// ReSharper disable StringLiteralTypo

namespace MeldaVan.ValneLio
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Performs update of the MeldaVan 2-Axis Controller 5G Test Cell.
    /// </summary>
    //-----------------------------------------------------------------------------
    public class Upgrade5GTestCellController : UpgradeEtherControllerModule
    {
        //---------------------------------------------------------------------
        /// <summary>
        /// Constructs a new Upgrade5GTestCellController object.
        /// </summary>
        //---------------------------------------------------------------------
        public Upgrade5GTestCellController(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading) :
        base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "2-Axis Controller 5G Test Cell";
            // The serial rate is set before OnLoad so that the connection attempt uses 115200.
            _SerialBaudRate = 115200;
            OnLoad();
        }
    }
}
