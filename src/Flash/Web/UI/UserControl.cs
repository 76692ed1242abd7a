/*
 * Server-side user control driven by Flash remoting events instead of the page lifecycle.
 * ListenEvent dispatches one named event to this control and to nested controls sharing its
 * RemoteID. The create event builds each control's listener collection and calls OnCreate and
 * OnLoad; other events invoke the handlers registered under that name; newly added children are
 * then created, and each control gets OnRender. Between calls, FlashState flattens the control
 * tree's view state into nested Pairs, and each control's listeners are kept in its view state as
 * handler method names and rebound by reflection when the state is loaded back. Listener and value
 * keys are prefixed with FormID, which a control inherits from the nearest container that has one.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Reflection;
using Extensions.Web.UI;

namespace Flash.Web.UI
{
    public class UserControl : Extensions.Web.UI.UserControl
    {
        public class FlashListenCollection
        {
            /// <summary>
            /// The field-like event FlashListen.Listen keeps its delegate in a private field of the
            /// same name; reading that field gives the handlers to save.
            /// </summary>
            private static FieldInfo listenFieldInfo = typeof(FlashListen).GetField("Listen", BindingFlags.NonPublic | BindingFlags.Instance);
            private Dictionary<string, FlashListen> _events;
            private UserControl _control;

            public FlashListen this[string name]
            {
                get
                {
                    // The indexer creates an entry on first use and prefixes the name through
                    // GetListenName. GetListen and Contains take the name as given, so event names
                    // sent by the client must already carry the FormID prefix.
                    if (!_events.ContainsKey(_control.GetListenName(name)) || _events[_control.GetListenName(name)] == null)
                    {
                        _events[_control.GetListenName(name)] = new FlashListen();
                    }
                    return _events[_control.GetListenName(name)];
                }
            }

            public FlashListenCollection(UserControl control)
            {
                _events = new Dictionary<string, FlashListen>();
                _control = control;
            }

            internal FlashListen GetListen(string name)
            {
                return _events[name];
            }

            internal bool Contains(string name)
            {
                return _events.ContainsKey(name) && _events[name] != null;
            }

            internal Pair[] SaveListenState()
            {
                Pair[] returnValue = null;
                // Returns null when there are no entries; otherwise one Pair per entry, holding
                // the prefixed name and the handler method names.
                if (_events.Count > 0)
                {
                    returnValue = new Pair[_events.Count];
                    int count = 0;
                    foreach (KeyValuePair<string, FlashListen> property in _events)
                    {
                        returnValue[count] = new Pair(property.Key, GetListenMethodNames(property.Value));
                        count++;
                    }
                }
                return returnValue;
            }

            private static string[] GetListenMethodNames(FlashListen listen)
            {
                string[] returnValue = null;

                Delegate del = (System.Delegate)listenFieldInfo.GetValue(listen);
                if (del != null)
                {
                    Delegate[] invocationList = del.GetInvocationList();
                    returnValue = new string[invocationList.Length];
                    for (int i = 0; i < invocationList.Length; i++)
                    {

                        // Only the method name is kept; LoadListenState binds it to the control
                        // itself, so a handler is restored only if it is an instance method found
                        // on the control's type.
                        returnValue[i] = invocationList[i].Method.Name;
                    }
                }
                return returnValue;
            }

            internal void LoadListenState(Pair[] savedState)
            {
                if (savedState != null)
                {
                    foreach (Pair pair in savedState)
                    {
                        // Entries without handlers are skipped; Add expects a fresh collection, as
                        // LoadChildViewState provides.
                        if (pair.Second != null)
                        {
                            string[] methodNames = (string[])pair.Second;

                            _events.Add(pair.First.ToString(), new FlashListen());

                            foreach (string methodName in methodNames)
                            {
                                // A name not found on the control's type is dropped without error,
                                // and the entry keeps only the handlers that were found.
                                MethodInfo method = _control.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                                if (method != null)
                                {
                                    _events[pair.First.ToString()].Listen += (OnListen)Delegate.CreateDelegate(typeof(OnListen), _control, method);
                                }
                            }

                        }
                    }
                }
            }
        }

        public class FlashListen
        {
            public event OnListen Listen;

            internal void ExecuteListen(FlashEventArgs e)
            {
                if (Listen != null)
                {
                    Listen(e);
                }
            }
        }

        public class FlashEventArgs : EventArgs
        {
            public class FlashValue
            {
                private Dictionary<string, object> _value;
                private UserControl _control;

                public FlashValue(UserControl control, Dictionary<string, object> value)
                {
                    _value = value;
                    _control = control;
                }

                public object this[string key]
                {
                    get
                    {
                        // Example: with FormID 'f1', key 'title' reads the entry 'f1$title', and a
                        // missing key gives null. Writes go into the same dictionary that
                        // ListenEvent returns to the client.
                        string name = _control.GetListenName(key);
                        if (_value.ContainsKey(name))
                        {
                            return _value[name];
                        }
                        else
                        {
                            return null;
                        }
                    }
                    set
                    {
                        _value[_control.GetListenName(key)] = value;
                    }
                }
            }

            private FlashValue _value;
            private string _name;

            public string Name
            {
                get
                {
                    return _name;
                }
            }

            public FlashValue Value
            {
                get
                {
                    return _value;
                }
            }

            public FlashEventArgs(UserControl control, string name, Dictionary<string, object> value)
            {
                _name = name;
                _value = new FlashValue(control, value);
            }
        }

        public delegate void OnListen(FlashEventArgs e);
        /// <summary>
        /// Null until the create event or LoadChildViewState builds it.
        /// </summary>
        protected FlashListenCollection Listen; 

        public string RemoteID
        {
            get
            {
                // Shares the page-key view-state entry of the base class, so GetPageGuidKey and
                // GuidSession use the remote ID as their key.
                return ViewState["__VIEWSTATEGUID"] != null ? ViewState["__VIEWSTATEGUID"].ToString() : "";
            }
        }

        public string FormID
        {
            get
            {
                return ViewState["FormID"] != null ? ViewState["FormID"].ToString() : "";
            }
            set
            {
                ViewState["FormID"] = value;
            }
        }

        internal Pair FlashState
        {
            get
            {
                // Each read builds a fresh tree of Pairs; each write rebuilds the listeners and
                // calls OnLoad across the tree.
                return SaveFlashViewState(this);
            }
            set
            {
                LoadFlashViewState(this, value);
            }
        }

        internal void SetRemoteID(string value)
        {
            this.ViewState["__VIEWSTATEGUID"] = value;
        }

        internal Dictionary<string, object> ListenEvent(string name, Dictionary<string, object> value)
        {
            // Children handle the event before this control does, deepest first.
            ChildControlListen(this, name, value); //Child Control Listen

            FlashEventArgs e = new FlashEventArgs(this, name, value);

            switch (name)
            {
                case FlashRemoting.Create:
                    Listen = new FlashListenCollection(this);
                    Create(e);
                    break;
                default:
                    // For any name other than the create event, Listen must already have been
                    // restored through FlashState.
                    if (Listen.Contains(name))
                    {
                        Listen.GetListen(name).ExecuteListen(e);
                    }
                    break;
            }

            // Runs after the handlers so that controls they added are created before rendering.
            ChildControlCreate(this, value); //Child Control Create
            ChildControlRender(this, name, value); //Child Control Render
            OnRender(e);

            return value;
        }

        protected void ChildControlListen(System.Web.UI.Control control, string name, Dictionary<string, object> value)
        {
            // Iterates over a copy so that handlers can add or remove controls without breaking
            // the loop.
            foreach (Control child_control in new System.Collections.ArrayList(control.Controls))
            {
                ChildControlListen(child_control, name, value);
                if (child_control is UserControl)
                {
                    UserControl flashChildControl = (UserControl)child_control;
                    // Only children that already carry the root's RemoteID, such as those created
                    // in an earlier call and restored with FlashState, get the event; the others
                    // are left to ChildControlCreate.
                    if (flashChildControl.RemoteID == RemoteID)
                    {
                        FlashEventArgs e = new FlashEventArgs(flashChildControl, name, value);
                        switch (name)
                        {
                            case FlashRemoting.Create:
                                flashChildControl.Listen = new FlashListenCollection(flashChildControl);
                                flashChildControl.Create(e);
                                break;
                            default:
                                if (flashChildControl.Listen != null && flashChildControl.Listen.Contains(name))
                                {
                                    flashChildControl.Listen.GetListen(name).ExecuteListen(e);
                                }
                                break;
                        }
                    }
                }
            }
        }

        protected void ChildControlCreate(System.Web.UI.Control control, Dictionary<string, object> value)
        {
            foreach (Control child_control in control.Controls)
            {
                if (child_control is UserControl)
                {
                    UserControl flashChildControl = (UserControl)child_control;
                    // A child that does not yet carry the root's RemoteID is given it and created.
                    // Each parent is handled before its children, so its FormID is settled before
                    // they look it up.
                    if (flashChildControl.RemoteID != RemoteID)
                    {
                        flashChildControl.SetRemoteID(RemoteID);
                        FlashEventArgs e = new FlashEventArgs(flashChildControl, FlashRemoting.Create, value);
                        flashChildControl.Listen = new FlashListenCollection(flashChildControl);
                        flashChildControl.Create(e);
                    }
                }
                ChildControlCreate(child_control, value);
            }
        }

        protected void ChildControlRender(System.Web.UI.Control control, string name, Dictionary<string, object> value)
        {
            foreach (Control child_control in control.Controls)
            {
                // Children render before their parent; a child still lacking the RemoteID at this
                // point is created before it renders.
                ChildControlRender(child_control, name, value);
                if (child_control is UserControl)
                {
                    UserControl flashChildControl = (UserControl)child_control;
                    if (flashChildControl.RemoteID == RemoteID)
                    {
                        FlashEventArgs e = new FlashEventArgs(flashChildControl, name, value);
                        flashChildControl.OnRender(e);
                    }
                    else
                    {
                        flashChildControl.SetRemoteID(RemoteID);
                        FlashEventArgs e = new FlashEventArgs(flashChildControl, FlashRemoting.Create, value);
                        flashChildControl.Listen = new FlashListenCollection(flashChildControl);
                        flashChildControl.Create(e);

                        e = new FlashEventArgs(flashChildControl, name, value);
                        flashChildControl.OnRender(e);
                    }
                }
            }
        }

        private static string FindContainerFormID(Control control)
        {
            Control namingControl = control;
            string foundControl = "";

            // Climbs the naming containers until it finds a Flash UserControl with a non-empty
            // FormID or reaches the page. A control that is itself the page, or a null container,
            // gives an empty string.
            if (control != control.Page)
            {
                do
                {
                    namingControl = namingControl.NamingContainer;
                    if (namingControl == null)
                    {
                        return "";
                    }

                    if (namingControl is UserControl)
                    {
                        foundControl = ((UserControl)namingControl).FormID;
                    }
                }
                while ((foundControl == "") && (namingControl != control.Page));
                return foundControl;
            }

            return "";
        }

        private void Create(FlashEventArgs e)
        {
            // Keeps an explicitly set FormID; otherwise inherits the nearest container's.
            if (FormID == "")
            {
                FormID = FindContainerFormID(this);
            }
            OnCreate(e);
            OnLoad(new EventArgs());
        }

        protected virtual void OnCreate(FlashEventArgs e)
        { }

        /// <summary>
        /// The empty override means the base class's data-source and transaction loading and the
        /// Load event do not run; OnLoad runs only when Create or LoadChildViewState calls it.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        { }

        protected virtual void OnRender(FlashEventArgs e)
        { }

        private static Pair SaveFlashViewState(Control control)
        {
            // Example: a root with two leaf children gives Pair(rootState, [Pair(child1State,
            // null), Pair(child2State, null)]); the state of a control without an ID is null.
            object savedState = SaveControlViewState(control);
            Pair[] pairs = null;
            if (control.HasControls())
            {
                pairs = new Pair[control.Controls.Count];
                for (int i = 0; i < control.Controls.Count; i++)
                {
                    pairs[i] = SaveFlashViewState(control.Controls[i]);
                }
            }
            return new Pair(savedState, pairs);
        }

        private static void LoadFlashViewState(Control control, Pair state)
        {
            LoadControlViewState(control, state.First);
            LoadChildViewState(control, state);
        }

        private static void LoadChildViewState(Control control, Pair state)
        {
            UserControl userControl = null;
            if (control is UserControl)
            {
                userControl = (UserControl)control;
                userControl.Listen = new FlashListenCollection(userControl);
                // Listeners are rebuilt from ViewState["ListenState"], which the caller has
                // already loaded.
                userControl.LoadListenState();
            }
            if (state.Second != null && control.HasControls())
            {
                Pair[] childstates = (Pair[])state.Second;
                // Assumes the children now present match the saved ones in count and order, as
                // they do when the same control path is loaded again.
                for (int j = 0; j < control.Controls.Count; j++)
                {
                    LoadControlViewState(control.Controls[j], childstates[j].First);
                }

                // The view state of all direct children is loaded before this control's OnLoad,
                // and OnLoad runs before the recursion into the children, so parents load before
                // their children.
                if (userControl != null)
                {
                    userControl.OnLoad(new EventArgs());
                }

                for (int j = 0; j < control.Controls.Count; j++)
                {
                    LoadChildViewState(control.Controls[j], childstates[j]);
                }
            }
            else
            {
                if (userControl != null)
                {
                    userControl.OnLoad(new EventArgs());
                }
            }
        }

        private static void TrackControlViewState(Control control)
        {
            PropertyInfo info = control.GetType().GetProperty("ViewState", BindingFlags.NonPublic | BindingFlags.Instance);
            StateBag bag = (StateBag)info.GetValue(control, null);
            // Marking every entry dirty makes SaveViewState, which saves only dirty entries,
            // include every entry.
            bag.SetDirty(true);
        }

        private static object SaveControlViewState(Control control)
        {
            // Controls without an ID save null, which LoadControlViewState skips.
            if (!string.IsNullOrEmpty(control.ID))
            {
                if (control is UserControl)
                {
                    UserControl userControl = (UserControl)control;
                    // Listener names are written into view state first so that they are saved with
                    // it.
                    userControl.SaveListenState();
                }

                TrackControlViewState(control);
                // SaveViewState and LoadViewState are protected, so both are invoked through
                // reflection.
                MethodInfo method = control.GetType().GetMethod("SaveViewState", BindingFlags.NonPublic | BindingFlags.Instance);
                return method.Invoke(control, null);
            }
            return null;
        }

        private static void LoadControlViewState(Control control, object savedState)
        {
            if (savedState != null)
            {
                MethodInfo info = control.GetType().GetMethod("LoadViewState", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(object) }, null);
                info.Invoke(control, new object[] { savedState });
            }
        }

        public string WholeUrl(string relativeUrl)
        {
            // Joins the current request's scheme and authority with the resolved
            // application-relative path, giving an absolute URL on the same host.
            return HttpContext.Current.Request.Url.Scheme + "://" + HttpContext.Current.Request.Url.Authority + ResolveUrl(relativeUrl);
        }

        private string GetListenName(string name)
        {
            if (FormID != "")
            {
                // Example: FormID 'f1' and name 'save' give 'f1$save'; without a FormID the name
                // is used as is.
                return FormID + "$" + name;
            }
            else
            {
                return name;
            }
        }

        private void SaveListenState()
        {
            ViewState["ListenState"] = Listen.SaveListenState();
        }

        private void LoadListenState()
        {
            Listen.LoadListenState((Pair[])ViewState["ListenState"]);
        }
    }
}
