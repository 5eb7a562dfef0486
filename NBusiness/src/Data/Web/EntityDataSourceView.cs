using System;
using System.Collections;
using System.Web.UI;

namespace NBusiness.Data.Web
{
    /// <summary>
    /// Fetches the collection of an <see cref="EntityDataSource"/> and returns the asked window of it.
    /// </summary>
    public class EntityDataSourceView : DataSourceView
    {
        private EntityDataSource _owner;

        public EntityDataSourceView(EntityDataSource owner, string viewName)
            : base(owner, viewName)
        {
            _owner = owner;
        }

        public override bool CanPage
        {
            get { return true; }
        }

        public override bool CanRetrieveTotalRowCount
        {
            get { return true; }
        }

        /// <summary>
        /// Returns a collection of the configured type holding the rows from StartRowIndex, at most
        /// MaximumRows of them (all of them when MaximumRows is 0).
        /// </summary>
        protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
        {
            Type type;
            if (!Utilities.Reflection.TryLoadType(_owner.AssemblyName, _owner.TypeName, out type))
            {
                return null;
            }

            IEntityCollection all = (IEntityCollection)Activator.CreateInstance(type);
            all.Fetch();
            if (arguments.RetrieveTotalRowCount)
            {
                arguments.TotalRowCount = all.Count;
            }

            IEntityCollection window = (IEntityCollection)Activator.CreateInstance(type);
            int end = arguments.MaximumRows > 0 ? Math.Min(all.Count, arguments.StartRowIndex + arguments.MaximumRows) : all.Count;
            for (int i = arguments.StartRowIndex; i < end; i++)
            {
                window.Add(all[i]);
            }
            return window;
        }
    }
}
