/*
 * Sets up the 2005-SAP Control upgrade module at 9600 baud, then calls OnLoad.
 */
using System;
using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class Upgrade2005 : UpgradeEtherCommunicationModule
    {
        public Upgrade2005()
        {
            // Building one without arguments always throws, so every instance needs the page and
            // both callbacks.
            throw new Exception("Upgrade2005Ether()");
        }
        public Upgrade2005(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
          : base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "2005-SAP Control";
            _SerialBaudRate = 9600;
            OnLoad();
        }

    }
}
