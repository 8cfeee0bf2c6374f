using System;
// ReSharper disable IdentifierTypo
// ReSharper disable StringLiteralTypo

namespace MeldaVan.ValneLio
{
    //-----------------------------------------------------------------------------
    /// <summary>
    /// Performs update of the MeldaVan 8-Channel PA.
    /// </summary>
    //-----------------------------------------------------------------------------
    internal class Upgrade8ChannelPA : UpgradeEtherCommunicationModule
    {
        /// <summary>
        /// This parameterless constructor always throws; use the wizard constructor.
        /// </summary>
        public Upgrade8ChannelPA()
        {
            throw new Exception("Upgrade8ChannelPA()");
        }
        //---------------------------------------------------------------------
        /// <summary>
        /// Constructs a new Upgrade8ChannelPA object.
        /// </summary>
        //---------------------------------------------------------------------
        public Upgrade8ChannelPA(UpgradePage owner,
                                Eng.TelnoNex.ShowProgressDelegate showProgress,
                                Eng.TelnoNex.DoneUpgradeDelegate doneUpgrading) :
        base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "8-Channel PA";
            // The _ValidVersion value is consumed by the base class and must be set before OnLoad.
            _ValidVersion = 2.04;
            OnLoad();
        }
    }
}
