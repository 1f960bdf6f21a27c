using MelviRix.DataProvider;

namespace MelviRix.Device
{
    public struct UETime
    {
        private DataRawTime rawTime;
    }
}
