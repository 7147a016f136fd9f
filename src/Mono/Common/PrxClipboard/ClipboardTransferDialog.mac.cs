/*
 * Gathers clipboard file errors into one alert, adding each file's name and error text to the
 * informative text until a cap, then ending with one overflow notice.
 */
using System;
using AppKit;
using Foundation;

using Proxy.Mono.Utility.PrxCom;

namespace Proxy.Mono.Common.PrxClipboard
{
    public class ClipboardAlerts : NSAlert
    {
        const int MAX_ALERTS = 5;

        public int nAlerts_ = 0;

        public ClipboardAlerts()
        {
            this.MessageText = "Clipboard Errors";
            this.InformativeText = "";
        }

        public void AddFileAlert(string Filename, int Error)
        {
            // Calls with nAlerts_ 0–4 add messages, the call at 5 adds the overflow notice, and
            // later calls do nothing.
            if (nAlerts_ <= MAX_ALERTS)
            {
                string errText = "";
                try
                {
                    errText = HRESULT.GetProxyErrorString(Error);
                }
                catch (Exception) { }

                // An empty or failed lookup falls back to hex, so 255 shows "Error 000000FF".
                string msg = string.Format("{0}\r\n{1}", Filename, (errText?.Length > 0 ? errText : string.Format("Error {0:X8}", Error)));

                // A blank line separates entries but does not come before the first one.
                if (nAlerts_ > 0)
                {
                    this.InformativeText += "\r\n\r\n";
                }

                if (nAlerts_ == MAX_ALERTS)
                {
                    this.InformativeText += "Additional errors occurred.";
                }
                else
                {
                    this.InformativeText += msg;
                }

                nAlerts_++;
            }
        }
    }
}
