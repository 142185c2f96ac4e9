// Stand-in: replaces Win7TaskBar of the Windows-only xDeviceToolsLib (the Windows 7 taskbar
// progress indicator, ITaskbarList3). There is no taskbar here: the last value and state set are
// kept in static properties.
using System;

namespace xDeviceToolsLib
{
    public static class Win7TaskBar
    {
        /// <summary>
        /// TBPFLAG values; "Intermediate" is the library's spelling of TBPF_INDETERMINATE.
        /// </summary>
        public enum ProgressBarState
        {
            NoProgress = 0,
            Intermediate = 0x1,
        }

        private static readonly object _Lock = new object();
        private static ulong _Completed;
        private static ulong _Total;
        private static ProgressBarState _State = ProgressBarState.NoProgress;

        public static ulong ProgressCompleted
        {
            get { lock (Win7TaskBar._Lock) { return Win7TaskBar._Completed; } }
        }

        public static ulong ProgressTotal
        {
            get { lock (Win7TaskBar._Lock) { return Win7TaskBar._Total; } }
        }

        public static ProgressBarState State
        {
            get { lock (Win7TaskBar._Lock) { return Win7TaskBar._State; } }
        }

        public static void SetProgressBarValue(ulong completed, ulong total)
        {
            lock (Win7TaskBar._Lock)
            {
                Win7TaskBar._Completed = completed;
                Win7TaskBar._Total = total;
            }
        }

        public static void SetProgressBarState(ProgressBarState state)
        {
            lock (Win7TaskBar._Lock)
            {
                Win7TaskBar._State = state;
            }
        }
    }
}
