/*
 * Sets up the 2006 Column Drive Positioner upgrade module at 115200 baud, then calls OnLoad.
 */
using System;
using System.Windows;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class Upgrade2006ColumnDrive : UpgradeEtherCommunicationModule
    {
        public Upgrade2006ColumnDrive()
        {
            // The parameterless form always throws, so only the three-argument constructor yields
            // an instance.
            throw new Exception("Upgrade2006ColumnDrive()");
        }
        public Upgrade2006ColumnDrive(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading)
          : base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "2006 Column Drive Positioner";
            _SerialBaudRate = 115200;
            OnLoad();
        }

    }
}
