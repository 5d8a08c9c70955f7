// Stand-in for OLE's running object table (RegisterActiveObject, RevokeActiveObject,
// GetActiveObject in oleaut32), which does not exist under Mono: one table of objects by CLSID
// for this process.
using System;
using System.Collections.Generic;

namespace RaldaLia
{
    internal static class ROT
    {
        private const uint S_OK = 0;
        private const uint E_INVALIDARG = 0x80070057;
        private const uint MK_E_UNAVAILABLE = 0x800401E3;

        private static readonly object tableLock = new object();
        private static readonly Dictionary<uint, KeyValuePair<Guid, object>> table = new Dictionary<uint, KeyValuePair<Guid, object>>();
        private static uint lastRegister = 0;

        public static uint RegisterActiveObject(object punk, ref Guid rclsid, uint dwFlags, out uint pdwRegister)
        {
            lock (tableLock)
            {
                pdwRegister = ++lastRegister;
                table[pdwRegister] = new KeyValuePair<Guid, object>(rclsid, punk);
            }
            return S_OK;
        }

        public static uint RevokeActiveObject(uint dwRegister, object pvReserved)
        {
            lock (tableLock)
            {
                return table.Remove(dwRegister) ? S_OK : E_INVALIDARG;
            }
        }

        /// <summary>
        /// Gives the object registered last under the CLSID, or null when there is none.
        /// </summary>
        public static uint GetActiveObject(ref Guid rclsid, ref uint pvReserved, out object ppunk)
        {
            ppunk = null;
            lock (tableLock)
            {
                uint found = 0;
                foreach (KeyValuePair<uint, KeyValuePair<Guid, object>> entry in table)
                {
                    if (entry.Value.Key == rclsid && entry.Key > found)
                    {
                        found = entry.Key;
                        ppunk = entry.Value.Value;
                    }
                }
            }
            return ppunk != null ? S_OK : MK_E_UNAVAILABLE;
        }
    }
}
