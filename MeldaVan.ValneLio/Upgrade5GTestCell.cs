using MeldaVan.Eng.TelnoNex;
// ReSharper disable StringLiteralTypo

namespace MeldaVan.ValneLio
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Performs update of the MeldaVan 2-Axis Positioner 5G Test Cell.
    /// </summary>
    //-----------------------------------------------------------------------------
    public class Upgrade5GTestCell : UpgradeEtherCommunicationModule
    {
        /// <summary>
        /// This parameterless constructor always throws, so objects must come from the wizard
        /// constructor.
        /// </summary>
        public Upgrade5GTestCell()
        {
            throw new System.Exception("Upgrade5GTestCell()");
        }
        //---------------------------------------------------------------------
        /// <summary>
        /// Constructs a new Upgrade5GTestCell object.
        /// </summary>
        //---------------------------------------------------------------------
        public Upgrade5GTestCell(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading) :
        base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "2-Axis Positioner 5G Test Cell";
            // Uses _SerialBaudRate, unlike the 2-Axis classes that set BaudRate. It is set before
            // OnLoad connects.
            _SerialBaudRate = 115200;
            OnLoad();
        }
    }
}
