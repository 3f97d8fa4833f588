/*
 * Declares the host lookups that token resolution calls: event and device details by ref, a ref
 * from a name, global variables, and host-side variable substitution in text.
 */
using System;

namespace HSPI_IxneTec
{
    /// <summary>
    /// The host-side lookups that message tokens resolve against.
    /// </summary>
    internal interface ITokenHost
    {
        string EventName(int eventRef);

        string EventGroup(int eventRef);

        DateTime? EventLastTriggered(int eventRef);

        int RefByName(string name);

        string DeviceName(int devRef);

        string DeviceStatus(int devRef);

        string DeviceValue(int devRef);

        string GlobalVar(string name);

        string HomeSeerReplace(string text);
    }
}
