using System;

namespace WelreLio.Core
{
    public class ProUpgradeNoticeException : Exception
    {
        public WelreLio.Core.Model.ProUpgradeReason Reason { get; private set; }

        public ProUpgradeNoticeException(WelreLio.Core.Model.ProUpgradeReason reason)
        {
            this.Reason = reason;
        }
    }
}
