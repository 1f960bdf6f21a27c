/*
 * Holds a single private DataRawTime value inside the UETime struct.
 */
using MelviRix.Data.Provider;

namespace MelviRix.Device
{
    public struct UETime
    {
        private DataRawTime rawTime;
    }
}
