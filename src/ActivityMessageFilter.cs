using System;
using System.Windows.Forms;

namespace MelnoZo
{
    /// <summary>
    /// Reports keyboard and mouse input as user activity and lets every message through.
    /// </summary>
    internal sealed class ActivityMessageFilter : IMessageFilter
    {
        private const int WM_KEYFIRST = 0x0100;
        private const int WM_KEYLAST = 0x0109;
        private const int WM_MOUSEFIRST = 0x0200;
        private const int WM_MOUSELAST = 0x020E;

        public event Action OnUserActivity;

        public bool PreFilterMessage(ref Message m)
        {
            if ((m.Msg >= WM_KEYFIRST && m.Msg <= WM_KEYLAST) || (m.Msg >= WM_MOUSEFIRST && m.Msg <= WM_MOUSELAST))
            {
                Action handler = OnUserActivity;
                if (handler != null)
                {
                    handler();
                }
            }
            return false;
        }
    }
}
