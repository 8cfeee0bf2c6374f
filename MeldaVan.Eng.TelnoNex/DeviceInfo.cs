/*
 * Holds one device's identification text, numeric version, PCA and HostPCA values, list index and
 * a selection flag, all as plain settable properties with a parameterless constructor.
 */
using System;

namespace MeldaVan.Eng.TelnoNex
{
    // ******************************************************************
    public class DeviceInfo
    {
        // ******************************************************************
        public string Identification { get; set; }
        public double Version { get; set; }
        public uint PCA { get; set; }
        public uint HostPCA { get; set; }
        public uint Index { get; set; }
        public bool Selected { get; set; }

        // ******************************************************************
        public DeviceInfo() { }
    }
}
