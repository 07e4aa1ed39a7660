// Stand-in for the power-management API (Microsoft.WindowsAPICodePack.ApplicationServices) where there is
// none: the screen is on until a run or a test turns it off through IsMonitorOn.
using System;

namespace Microsoft.WindowsAPICodePack.ApplicationServices
{
    public static class PowerManager
    {
        private static bool isMonitorOn = true;

        public static event EventHandler IsMonitorOnChanged;

        public static bool IsMonitorOn
        {
            get => isMonitorOn;
            set
            {
                if (isMonitorOn != value)
                {
                    isMonitorOn = value;
                    IsMonitorOnChanged?.Invoke(null, EventArgs.Empty);
                }
            }
        }
    }
}
