/*
 * Base user control that adds settings kept in view state, data-source binding hooks, deferred
 * SqlDataSource transactions, session storage scoped to a page key, and tracked background
 * threads. On load it finds the control named by DataSourceID through the enclosing naming
 * containers, selects its DataMember view and hands a DataView's table to ExtensionsDataBind. It
 * then asks subclasses, through ExtensionsTransaction, for data sources whose commands should be
 * deferred; on unload TransactionExtensions.Complete runs those commands. GetPageGuidKey supplies
 * the key that both GuidSession and the thread registry prefix onto their session and
 * application-state keys.
 */
using System;
using System.Data;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;

namespace Extensions.Web.UI
{
    public class UserControl : System.Web.UI.UserControl
    {
        /// <summary>
        /// Created in the constructor and bound to this control, so its keys follow this control's
        /// page key.
        /// </summary>
        private readonly GuidSession StateGuidSession;

        public bool ReadOnly
        {
            set
            {
                this.ViewState["ReadOnly"] = value;
            }
            get
            {
                // Falls back to false when nothing was stored; DataSourceID and DataMember
                // likewise fall back to an empty string.
                return this.ViewState["ReadOnly"] != null ? (bool)this.ViewState["ReadOnly"] : false;
            }
        }

        public string DataSourceID
        {
            set
            {
                this.ViewState["DataSourceID"] = value;
            }
            get
            {
                return this.ViewState["DataSourceID"] != null ? this.ViewState["DataSourceID"].ToString() : "";
            }
        }

        public string DataMember
        {
            set
            {
                this.ViewState["DataMember"] = value;
            }
            get
            {
                return this.ViewState["DataMember"] != null ? this.ViewState["DataMember"].ToString() : "";
            }
        }

        /// <summary>
        /// Set by TransactionLoad once at least one data source is registered; because it is kept
        /// in view state, it stays set on postbacks.
        /// </summary>
        private bool IsTransaction
        {
            set
            {
                this.ViewState["IsTransaction"] = value;
            }
            get
            {
                return this.ViewState["IsTransaction"] != null ? (bool)this.ViewState["IsTransaction"] : false;
            }
        }

        public GuidSession StateSession
        {
            get
            {
                return StateGuidSession;
            }
        }

        private readonly TransactionExtensions Transaction = new TransactionExtensions();

        public UserControl()
        {
            StateGuidSession = new GuidSession(this);
        }

        protected override void OnInit(EventArgs e)
        {
            try
            {
                // Copies the posted page key into view state so that GetPageGuidKey finds it; the
                // empty catch lets init continue when reading the posted value throws.
                this.ViewState["__VIEWSTATEGUID"] = this.Page.Request.Form["__VIEWSTATEGUID"];
            }
            catch { }
            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Sources must be registered by TransactionLoad before their Inserting, Updating or
            // Deleting events fire, or their commands execute right away instead of being
            // deferred.
            base.OnLoad(e);
            ExtensionsLoad();
            TransactionLoad();
        }

        protected override void OnUnload(EventArgs e)
        {
            // Deferred commands run here, at the end of the control's life; an exception from
            // Complete propagates out of OnUnload, and base.OnUnload is then skipped.
            ExtensionsTransactionComplete();
            base.OnUnload(e);
        }

        public void ExtensionsTransactionComplete()
        {
            if (IsTransaction)
            {
                Transaction.Complete();
            }
        }

        /// <summary>
        /// Bind
        /// </summary>
        public override void DataBind()
        {
            // Binding errors of these two types are swallowed so that ExtensionsLoad still runs
            // and binds from the data source.
            try
            {
                base.DataBind();
            }
            catch (System.Reflection.TargetInvocationException) { }
            catch (HttpException) { }

            ExtensionsLoad();
        }

        protected virtual void ExtensionsLoad()
        {
            if (DataSourceID != "")
            {
                // Looks the ID up through the enclosing naming containers rather than only among
                // this control's children.
                Control _control = DataBoundControlHelperFindControl(this, DataSourceID);
                if (_control != null && _control is IDataSource)
                {
                    IDataSource ids = (IDataSource)_control;

                    // The selected data is delivered to PerformDataBinding through the callback
                    // rather than returned.
                    ids.GetView(DataMember).Select(DataSourceSelectArguments.Empty, new DataSourceViewSelectCallback(PerformDataBinding));
                }
            }
        }

        protected virtual void PerformDataBinding(System.Collections.IEnumerable data)
        {
            if (data != null)
            {
                // Only DataView results are passed on; other enumerables and null are ignored.
                if (data is DataView)
                {
                    DataTable table = ((DataView)data).Table;
                    ExtensionsDataBind(table);
                }
            }
        }

        /// <summary>
        /// Override point that receives the selected table; empty by default.
        /// </summary>
        protected virtual void ExtensionsDataBind(DataTable table)
        { }

        protected void TransactionLoad()
        {
            List<SqlDataSource> SqlDataSourceCollection = new List<SqlDataSource>();
            // Subclasses add the SqlDataSource controls whose insert, update and delete commands
            // should be deferred; an empty list leaves IsTransaction unchanged.
            ExtensionsTransaction(SqlDataSourceCollection);
            if (SqlDataSourceCollection.Count > 0)
            {
                for (int i = 0; i < SqlDataSourceCollection.Count; i++)
                {
                    Transaction.AddKeep(SqlDataSourceCollection[i]);
                }
                IsTransaction = true;
            }
        }

        protected virtual void ExtensionsTransaction(List<SqlDataSource> SqlDataSourceCollection)
        { }

        public string GetPageGuidKey()
        {
            // A key already in view state wins. Otherwise a new GUID is made only when the page
            // uses CachePage.PageStateAdapter, and that adapter is told the key. Any other page
            // throws, so GuidSession and the thread methods need one of the two.
            if (this.ViewState["__VIEWSTATEGUID"] != null && this.ViewState["__VIEWSTATEGUID"].ToString() != "")
            {
                return this.ViewState["__VIEWSTATEGUID"].ToString();
            }
            else if (this.Page.PageAdapter is CachePage.PageStateAdapter)
            {
                string _GuidKey = Guid.NewGuid().ToString();
                this.ViewState["__VIEWSTATEGUID"] = _GuidKey;

                var _PageStateAdapter = (CachePage.PageStateAdapter)this.Page.PageAdapter;
                _PageStateAdapter.SetDefaultGuidKey(_GuidKey);

                return _GuidKey;
            }
            else
            {
                throw new InvalidOperationException("GuidKey/StateSession needed for GuidCachePageStatePersister (ViewState Saved).");
            }
        }

        public class GuidSession
        {
            private readonly UserControl UC;

            internal GuidSession(UserControl uc)
            {
                UC = uc;
            }

            private HttpSessionState Session
            {
                get
                {
                    if (UC.Session != null)
                    {
                        return UC.Session;
                    }
                    else
                    {
                        return HttpContext.Current.Session;
                    }
                }
            }

            public object this[string name]
            {
                get
                {
                    // Keys are scoped by page key; for example, key 'abc' and name 'Filter' read
                    // the session entry 'abc_ss_Filter'.
                    return Session[UC.GetPageGuidKey() + "_ss_" + name];
                }
                set
                {
                    Session[UC.GetPageGuidKey() + "_ss_" + name] = value;
                }
            }
        }

        #region Page Multi-Thread
        public delegate void PageThread();

        /// <summary>
        /// The Thread property setter stores the new thread in application state under the page key
        /// and name before the thread starts, so PageThreadIsAlive can find it at once.
        /// </summary>
        public void PageMultiThreadStart(PageThread target, string IsAliveStateSessionName)
        {
            PageThreadParameter threadParameter = new PageThreadParameter(this);
            threadParameter.IsAliveStateSessionName = IsAliveStateSessionName;
            threadParameter.Target = target;
            threadParameter.Thread = new System.Threading.Thread(new ParameterizedThreadStart(PageThread_Process));
            threadParameter.Thread.Start(threadParameter);
        }

        public bool PageThreadIsAlive(string IsAliveStateSessionName)
        {
            return PageThreadParameter.PageThreadIsAlive(this, IsAliveStateSessionName);
        }

        private class PageThreadParameter
        {
            private readonly UserControl UC;
            private readonly string _guidKey;
            private readonly HttpApplicationState _Application;
            
            public PageThread Target;
            public string IsAliveStateSessionName;

            private HttpApplicationState Application
            {
                get
                {
                    if (UC.Application != null)
                    {
                        return UC.Application;
                    }
                    else
                    {
                        return _Application;
                    }
                }
            }

            public Thread Thread
            {
                get
                {
                    // The thread is held in application state, not in this object, under the key
                    // from GetThreadKey.
                    return (Thread)Application[GetThreadKey(_guidKey, IsAliveStateSessionName)];
                }
                set
                {
                    Application[GetThreadKey(_guidKey, IsAliveStateSessionName)] = value;
                }
            }

            public PageThreadParameter(UserControl uc)
            {
                UC = uc;
                // The current context's application state is captured here, on the calling thread,
                // so Application can fall back to it whenever UC.Application is null.
                if (UC.Application == null)
                {
                    _Application = HttpContext.Current.Application;
                }
                // The page key is read once, here; GetPageGuidKey throws if the page has no key
                // and no CachePage.PageStateAdapter.
                _guidKey = UC.GetPageGuidKey();
            }

            public void Dispose()
            {
                Application.Remove(GetThreadKey(_guidKey, IsAliveStateSessionName));
            }

            public static bool PageThreadIsAlive(UserControl uc, string IsAliveStateSessionName)
            {
                string guidKey = uc.GetPageGuidKey();

                HttpApplicationState _HttpApplicationState;
                if (uc.Application != null)
                {
                    _HttpApplicationState = uc.Application;
                }
                else
                {
                    _HttpApplicationState = HttpContext.Current.Application;
                }

                // Returns false when no thread is registered under the key, which is also the case
                // once PageThread_Process has removed the entry after finishing.
                if (_HttpApplicationState[GetThreadKey(guidKey, IsAliveStateSessionName)] != null)
                {
                    Thread thread = (Thread)_HttpApplicationState[GetThreadKey(guidKey, IsAliveStateSessionName)];
                    return thread.IsAlive;
                }
                else
                {
                    return false;
                }
            }

            private static string GetThreadKey(string GuidKey, string IsAliveStateSessionName)
            {
                // Example: page key 'abc' and name 'Export' give 'abc_Export_pageThread'.
                return GuidKey + "_" + IsAliveStateSessionName + "_pageThread";
            }
        }

        private void PageThread_Process(object parameter)
        {
            PageThreadParameter threadParameter = (PageThreadParameter)parameter;
            PageThread target = threadParameter.Target;

            if (target != null)
            {
                // Exceptions from the target are swallowed, so the registration is still removed
                // by Dispose below.
                try
                {
                    target();
                }
                catch { }
            }
            threadParameter.Dispose();
        }
        #endregion

        public static Control DataBoundControlHelperFindControl(Control control, string controlID)
        {
            Control namingControl = control;
            Control foundControl = null;

            // When control is the page itself, only its own children are searched. Otherwise each
            // naming container upward is searched in turn, stopping at the first match or at the
            // page. A null container ends the search with null.
            if (control != control.Page)
            {
                do
                {
                    namingControl = namingControl.NamingContainer;
                    if (namingControl == null)
                    {
                        return null;
                    }
                    foundControl = namingControl.FindControl(controlID);
                }
                while ((foundControl == null) && (namingControl != control.Page));
                return foundControl;
            }

            return control.FindControl(controlID);
        }
    }
}
