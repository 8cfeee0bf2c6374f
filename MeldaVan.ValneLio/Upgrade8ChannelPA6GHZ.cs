using System;
// ReSharper disable IdentifierTypo
// ReSharper disable StringLiteralTypo

namespace MeldaVan.ValneLio
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Performs update of the MeldaVan 8-Channel PA 6GHZ.
    /// </summary>
    //-----------------------------------------------------------------------------
    internal class Upgrade8ChannelPA6GHZ : UpgradeEtherCommunicationModule
    {
        /// <summary>
        /// This parameterless constructor always throws; use the wizard constructor.
        /// </summary>
        public Upgrade8ChannelPA6GHZ()
        {
            throw new Exception("Upgrade8ChannelPA6GHZ()");
        }
        //---------------------------------------------------------------------
        /// <summary>
        /// Constructs a new Upgrade8ChannelPA6GHZ object.
        /// </summary>
        //---------------------------------------------------------------------
        public Upgrade8ChannelPA6GHZ(UpgradePage owner,
            Eng.TelnoNex.ShowProgressDelegate showProgress,
            Eng.TelnoNex.DoneUpgradeDelegate doneUpgrading) :
        base(owner, showProgress, doneUpgrading)
        {
            // The serial rate must be assigned before OnLoad, which opens the connection.
            _SerialBaudRate = 115200;
            DeviceName = "8-Channel PA 6GHZ";
            OnLoad();
        }
    }
}
