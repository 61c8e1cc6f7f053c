/*
 * Progress report whose Cancel and Pause flags can be set by an event handler and read back by
 * whoever raised the event. The percentage and user state are fixed at construction.
 */
using System;
using System.Runtime.InteropServices;

namespace Syromex.UpgradeWrap.Tasks
{
    [ComVisible(false)]
    [Serializable]
    public class CancelableProgressChangedEventArgs : IProgressChangedEventArgs
    {
        private int progressPercentage;
        private object userState;
        private bool cancel;
        private bool pause;

        public CancelableProgressChangedEventArgs(int progressPercentage, object userState)
        {
            this.progressPercentage = progressPercentage;
            this.userState = userState;
        }

        public int ProgressPercentage { get { return progressPercentage; } }
        public object UserState { get { return userState; } }

        public bool Cancel { get { return cancel; } set { cancel = value; } }
        public bool Pause { get { return pause; } set { pause = value; } }
    }
}
