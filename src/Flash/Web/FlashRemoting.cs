/*
 * Exposes a FluorineFx remoting service through which a Flash client creates a server-side user
 * control and sends it events, keyed by a remote ID. The control's path and its saved state are
 * kept in the ASP.NET cache under that ID. Each call loads a fresh instance of the control on a
 * new Page and restores its state unless the call is the create event. It then runs the event,
 * saves the state back and returns the event's value dictionary.
 */
using Extensions.Web.UI;
using System;
using System.Collections.Generic;
using FluorineFx;
using System.Web.UI;
using System.Web;

namespace Flash.Web
{
    [RemotingService]
    public class FlashRemoting
    {
        /// <summary>
        /// Event name that marks the first call; Flash.Web.UI.UserControl treats it as the create
        /// event rather than as a listener name.
        /// </summary>
        public const string Create = "$Create";
        /// <summary>
        /// Set at the start of each service method, before ControlPath or Remote reads it.
        /// </summary>
        private string _remoteId;

        private System.Web.Caching.Cache Cache
        {
            get
            {
                return HttpContext.Current.Cache;
            }
        }

        private string ControlPath
        {
            get
            {
                return (string)(Cache["controlPath_" + _remoteId]);
            }
            set
            {
                Cache["controlPath_" + _remoteId] = value;
            }
        }

        private Consignee Remote
        {
            get
            {
                return new Consignee(ControlPath, _remoteId);
            }
        }

        public FlashRemoting()
        {
        }

        public string NewRemoteID()
        {
            return Guid.NewGuid().ToString();
        }

        public Dictionary<string, object> CreateControl(string remoteId, string controlPath)
        {
            _remoteId = remoteId;
            ControlPath = controlPath;
            return Remote.ListenEvent(Create, new Dictionary<string, object>());
        }

        /// <summary>
        /// Relies on CreateControl having stored the control path for the same remote ID.
        /// </summary>
        public Dictionary<string, object> SendEvent(string remoteId, string name, Dictionary<string, object> value)
        {
            _remoteId = remoteId;
            return Remote.ListenEvent(name, value);
        }

        private class Consignee
        {
            private string _controlPath;
            private string _remoteId;

            private System.Web.Caching.Cache Cache
            {
                get
                {
                    return HttpContext.Current.Cache;
                }
            }
            private TimeSpan controlLimit = new TimeSpan(0, 40, 0);

            public Consignee(string controlPath, string remoteId)
            {
                _controlPath = controlPath;
                _remoteId = remoteId;
            }

            public Dictionary<string, object> ListenEvent(string name, Dictionary<string, object> value)
            {
                Page page = new Page();
                Flash.Web.UI.UserControl control = (Flash.Web.UI.UserControl) page.LoadControl(_controlPath);
                control.ID = "Flash_Root";
                control.SetRemoteID(_remoteId);
                if (name != Create)
                {
                    control.FlashState = (Pair)(Cache["FlashState_" + _remoteId]);
                }

                var result = control.ListenEvent(name, value);
                // Through the sliding expiration in controlLimit, the state expires after 40
                // minutes without a call.
                Cache.Insert("FlashState_" + _remoteId, control.FlashState, null, System.Web.Caching.Cache.NoAbsoluteExpiration, controlLimit);
                return result;
            }
        }
    }
}
