/*
 * Sets up the 2005-SAP Controller upgrade module at 9600 baud, then calls OnLoad.
 */
using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class Upgrade2005Controller : UpgradeEtherControllerModule
    {
        public Upgrade2005Controller(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
          : base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "2005-SAP Controller";
            _SerialBaudRate = 9600;
            // Runs last, so the name and rate are already set.
            OnLoad();
        }
    }
}
