/*
 * Declares two upgrade classes for the ITRP calibration fixture, one on the communication-module
 * base and one on the controller-module base. Each sets only the device name and 115200 baud
 * before running OnLoad; all upgrade logic comes from the base classes.
 */
using System;
using MeldaVan.Eng.TelnoNex;

namespace MeldaVan.ValneLio
{
    public class UpgradeITRPCalFixture : UpgradeEtherCommunicationModule
    {
        #region Construction

        /// <summary>
        /// The parameterless constructor throws, so only the three-argument form can create an
        /// instance.
        /// </summary>
        public UpgradeITRPCalFixture() { throw new Exception("UpgradeITRPCalFixture()"); }
        public UpgradeITRPCalFixture(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading) :
            base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "ITRP Calibration Fixture";
            _SerialBaudRate = 115200;
            OnLoad();
        }
        #endregion
    }

    public class UpgradeITRPCalFixtureController : UpgradeEtherControllerModule
    {
        #region Construction

        public UpgradeITRPCalFixtureController(UpgradePage owner, ShowProgressDelegate showProgress, DoneUpgradeDelegate doneUpgrading) :
            base(owner, showProgress, doneUpgrading)
        {
            DeviceName = "ITRP Calibration Fixture Control";
            _SerialBaudRate = 115200;
            OnLoad();
        }
        #endregion
    }
}
