/*
 * Calls the supplied callback whenever a message with one of three fixed codes passes through the
 * application message loop, without consuming it.
 */
using System;
using System.Windows.Forms;

namespace App.Dialogs
{
    internal class ActivityFilter : IMessageFilter
    {
        private readonly Action onActivity;

        public ActivityFilter(Action onActivity)
        {
            this.onActivity = onActivity;
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == 512 || m.Msg == 513 || m.Msg == 256)
            {
                onActivity();
            }
            // Returning false lets every message continue to its normal target.
            return false;
        }
    }
}
