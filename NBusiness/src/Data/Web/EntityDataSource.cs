using System;
using System.Collections;
using System.ComponentModel;
using System.Web.UI;
using NBusiness.Data.Web.Design;

namespace NBusiness.Data.Web
{
    /// <summary>
    /// A data source control that fetches the entity collection named by TypeName from the
    /// assembly named by AssemblyName.
    /// </summary>
    [Designer(typeof(EntityDataSourceDesigner))]
    public class EntityDataSource : DataSourceControl
    {
        private EntityDataSourceView _view;

        /// <summary>
        /// The assembly that holds the collection type.
        /// </summary>
        public string AssemblyName
        {
            get { return (string)ViewState["AssemblyName"] ?? String.Empty; }
            set { ViewState["AssemblyName"] = value; }
        }

        /// <summary>
        /// The full name of the entity collection type.
        /// </summary>
        public string TypeName
        {
            get { return (string)ViewState["TypeName"] ?? String.Empty; }
            set { ViewState["TypeName"] = value; }
        }

        protected override DataSourceView GetView(string viewName)
        {
            if (_view == null)
            {
                _view = new EntityDataSourceView(this, viewName);
            }
            return _view;
        }

        protected override ICollection GetViewNames()
        {
            return new string[] { "Default" };
        }
    }
}
