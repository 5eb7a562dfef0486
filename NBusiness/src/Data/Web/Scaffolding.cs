using System;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
namespace NBusiness.Data.Web
{
    /// <summary>
    /// Provides a flexible interface for generating a display and editor UI based on a <see cref="IEntityCollection">IEntityCollection</see> bound as a data source.
    /// </summary>
    [ComVisible(false)]
    public class Scaffolding : CompositeDataBoundControl
    {
        /// <summary>
        /// Holds the CSS class for the error table.
        /// </summary>
        [Category("Styles"), PersistenceMode(PersistenceMode.Attribute)]
        public string ErrorTableCssClass
        {
            get
            {
                return _errorTableCssClass;
            }
            set
            {
                _errorTableCssClass = value;
            }
        }

        /// <summary>
        /// Holds the border color for the error table.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color ErrorTableBorderColor
        {
            get
            {
                return _errorTableBorderColor;
            }
            set
            {
                _errorTableBorderColor = value;
            }
        }

        /// <summary>
        /// Holds the (default) background color for the error table.&#160; Individual error messages
        /// can be styled using the ErrorTableCssClass property.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color ErrorTableBackgroundColor
        {
            get
            {
                return _errorTableBackgroundColor;
            }
            set
            {
                _errorTableBackgroundColor = value;
            }
        }

        /// <summary>
        /// Holds the CSS class for the navigate row.
        /// </summary>
        [Category("Styles"), PersistenceMode(PersistenceMode.Attribute)]
        public string NavigateCssClass
        {
            get
            {
                return _navigateCssClass;
            }
            set
            {
                _navigateCssClass = value;
            }
        }

        /// <summary>
        /// Holds the border color for the navigate row.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color NavigateBorderColor
        {
            get
            {
                return _navigateBorderColor;
            }
            set
            {
                _navigateBorderColor = value;
            }
        }

        /// <summary>
        /// Holds the (default) background color for the navigate row.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color NavigateBackgroundColor
        {
            get
            {
                return _navigateBackgroundColor;
            }
            set
            {
                _navigateBackgroundColor = value;
            }
        }

        /// <summary>
        /// Holds the CSS class for the header row.
        /// </summary>
        [Category("Styles"), PersistenceMode(PersistenceMode.Attribute)]
        public string HeaderCssClass
        {
            get
            {
                return _headerCssClass;
            }
            set
            {
                _headerCssClass = value;
            }
        }

        /// <summary>
        /// Holds the border color for the header row.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color HeaderBorderColor
        {
            get
            {
                return _headerBorderColor;
            }
            set
            {
                _headerBorderColor = value;
            }
        }

        /// <summary>
        /// Holds the (default) background color for the header row.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color HeaderBackgroundColor
        {
            get
            {
                return _headerBackgroundColor;
            }
            set
            {
                _headerBackgroundColor = value;
            }
        }

        /// <summary>
        /// Holds the CSS class for un-selected object rows.
        /// </summary>
        [Category("Styles"), PersistenceMode(PersistenceMode.Attribute)]
        public string RowCssClass
        {
            get
            {
                return _rowCssClass;
            }
            set
            {
                _rowCssClass = value;
            }
        }

        /// <summary>
        /// Holds the border color for un-selected object rows.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color RowBorderColor
        {
            get
            {
                return _rowBorderColor;
            }
            set
            {
                _rowBorderColor = value;
            }
        }

        /// <summary>
        /// Holds the (default) background color for un-selected object rows.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color RowBackgroundColor
        {
            get
            {
                return _rowBackgroundColor;
            }
            set
            {
                _rowBackgroundColor = value;
            }
        }

        /// <summary>
        /// Holds the CSS class for alternating un-selected object rows.
        /// </summary>
        [Category("Styles"), PersistenceMode(PersistenceMode.Attribute)]
        public string AlternatingRowCssClass
        {
            get
            {
                return _alternatingRowCssClass;
            }
            set
            {
                _alternatingRowCssClass = value;
            }
        }

        /// <summary>
        /// Holds the border color for un-selected object rows.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color AlternatingRowBorderColor
        {
            get
            {
                return _alternatingRowBorderColor;
            }
            set
            {
                _alternatingRowBorderColor = value;
            }
        }

        /// <summary>
        /// Holds the (default) background color for un-selected object rows.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color AlternatingRowBackgroundColor
        {
            get
            {
                return _alternatingRowBackgroundColor;
            }
            set
            {
                _alternatingRowBackgroundColor = value;
            }
        }

        /// <summary>
        /// Holds the CSS class for update/cancel/edit/delete links.
        /// </summary>
        [Category("Styles"), PersistenceMode(PersistenceMode.Attribute)]
        public string CommandButtonCssClass
        {
            get
            {
                return _commandButtonCssClass;
            }
            set
            {
                _commandButtonCssClass = value;
            }
        }

        /// <summary>
        /// Holds the border color for update/cancel/edit/delete links.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color CommandButtonBorderColor
        {
            get
            {
                return _commandButtonBorderColor;
            }
            set
            {
                _commandButtonBorderColor = value;
            }
        }

        /// <summary>
        /// Holds the (default) background color for update/cancel/edit/delete links.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color CommandButtonBackgroundColor
        {
            get
            {
                return _commandButtonBackgroundColor;
            }
            set
            {
                _commandButtonBackgroundColor = value;
            }
        }

        /// <summary>
        /// Holds the CSS class for relationship editing links.
        /// </summary>
        [Category("Styles"), PersistenceMode(PersistenceMode.Attribute)]
        public string RelationshipCssClass
        {
            get
            {
                return _relationshipCssClass;
            }
            set
            {
                _relationshipCssClass = value;
            }
        }

        /// <summary>
        /// Holds the border color for relationship editing links.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color RelationshipBorderColor
        {
            get
            {
                return _relationshipBorderColor;
            }
            set
            {
                _relationshipBorderColor = value;
            }
        }

        /// <summary>
        /// Holds the (default) background color for relationship editing links.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color RelationshipBackgroundColor
        {
            get
            {
                return _relationshipBackgroundColor;
            }
            set
            {
                _relationshipBackgroundColor = value;
            }
        }

        /// <summary>
        /// Holds the CSS class for row being edited.
        /// </summary>
        [Category("Styles"), PersistenceMode(PersistenceMode.Attribute)]
        public string EditRowCssClass
        {
            get
            {
                return _editRowCssClass;
            }
            set
            {
                _editRowCssClass = value;
            }
        }

        /// <summary>
        /// Holds the border color for the row being edited.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color EditRowBorderColor
        {
            get
            {
                return _editRowBorderColor;
            }
            set
            {
                _editRowBorderColor = value;
            }
        }

        /// <summary>
        /// Holds the (default) background color for the row being edited.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color EditRowBackgroundColor
        {
            get
            {
                return _editRowBackgroundColor;
            }
            set
            {
                _editRowBackgroundColor = value;
            }
        }

        /// <summary>
        /// Holds the CSS class for the add row.
        /// </summary>
        [Category("Styles"), PersistenceMode(PersistenceMode.Attribute)]
        public string AddRowCssClass
        {
            get
            {
                return _addRowCssClass;
            }
            set
            {
                _addRowCssClass = value;
            }
        }

        /// <summary>
        /// Holds the border color for the add row.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color AddRowBorderColor
        {
            get
            {
                return _addRowBorderColor;
            }
            set
            {
                _addRowBorderColor = value;
            }
        }

        /// <summary>
        /// Holds the (default) background color for the add row.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color AddRowBackgroundColor
        {
            get
            {
                return _addRowBackgroundColor;
            }
            set
            {
                _addRowBackgroundColor = value;
            }
        }

        /// <summary>
        /// Holds the (default) background color only for the pager row.
        /// Colors are overridden by by the pager's CSS class.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color PagerBackgroundColor
        {
            get
            {
                return _pagerBackgroundColor;
            }
            set
            {
                _pagerBackgroundColor = value;
            }
        }

        /// <summary>
        /// Holds the (default) border color only for the pager row.
        /// Colors are overridden by by the pager's CSS class.
        /// </summary>
        [Category("Colors"), PersistenceMode(PersistenceMode.Attribute)]
        public System.Drawing.Color PagerBorderColor
        {
            get
            {
                return _pagerBorderColor;
            }
            set
            {
                _pagerBorderColor = value;
            }
        }

        /// <summary>
        /// Holds the CSS class for the pager row.
        /// </summary>
        [Category("Styles"), PersistenceMode(PersistenceMode.Attribute)]
        public string PagerCssClass
        {
            get
            {
                return _pagerCssClass;
            }
            set
            {
                _pagerCssClass = value;
            }
        }

        #region Colors

        /// <summary>
        /// Provides the scaffolding with a drill-down path that represents
        /// the traversal of entity relationships to the current bound collection.
        /// </summary>
        public string ReflectionPath
        {
            get
            {
                // ViewState keys carry the control ID so that two scaffoldings on one page keep
                // separate state. Values stored this way must be serializable by ViewState.
                return (string)ViewState[ID + "_ReflectionTrail"];
            }
            set
            {
                ViewState[ID + "_ReflectionTrail"] = value;
            }
        }

        /// <summary>
        /// Holds the entity being edited.
        /// </summary>
        public EntityBase EditItem
        {
            get
            {
                // The entity being edited travels in ViewState between postbacks. BuildRows finds
                // its row by Equals, not by reference.
                return (EntityBase)ViewState[ID + "_EditItem"];
            }
            set
            {
                ViewState[ID + "_EditItem"] = value;
            }
        }

        /// <summary>
        /// Holds the current item in the base navigation path.
        /// </summary>
        public IEntityCollection BaseItem
        {
            get
            {
                return (IEntityCollection)ViewState[ID + "_BaseItem"];
            }
            set
            {
                ViewState[ID + "_BaseItem"] = value;
            }
        }

        /// <summary>
        /// These defaults apply only where the matching CssClass is empty. Setting a CSS class
        /// makes the colour properties of that part unused.
        /// </summary>
        Color _errorTableBorderColor = Color.FromArgb(216, 9, 9),
            _errorTableBackgroundColor = Color.FromArgb(253, 186, 186),
            _navigateBorderColor = DeepBlue,
            _navigateBackgroundColor = Cream,
            _headerBorderColor = NightBlue,
            _headerBackgroundColor = PaleBlue,
            _rowBorderColor = Cream,
            _rowBackgroundColor = Cream,
            _alternatingRowBorderColor = MidBlue,
            _alternatingRowBackgroundColor = MidBlue,
            _commandButtonBorderColor = NightBlue,
            _commandButtonBackgroundColor = Cream,
            _relationshipBorderColor = NightBlue,
            _relationshipBackgroundColor = Cream,
            _editRowBorderColor = Color.Black,
            _editRowBackgroundColor = PaleBlue,
            _addRowBorderColor = NightBlue,
            _addRowBackgroundColor = PaleBlue,
            _pagerBorderColor = Color.Black;

        string _errorTableCssClass,
            _navigateCssClass,
            _headerCssClass,
            _rowCssClass,
            _alternatingRowCssClass,
            _commandButtonCssClass,
            _relationshipCssClass,
            _editRowCssClass,
            _addRowCssClass;

        /// <summary>
        /// No default is set here, so the pager panel gets an empty colour unless one is assigned.
        /// </summary>
        Color _pagerBackgroundColor;
        string _pagerCssClass;

        /// <summary>
        /// These are shared default colours, reused across several parts of the table.
        /// </summary>
        static Color MidBlue = System.Drawing.Color.FromArgb(0x5c, 0x93, 0xce);
        static Color DeepBlue = System.Drawing.Color.FromArgb(0x03, 0x34, 0x66);
        static Color Cream = System.Drawing.Color.FromArgb(0xf0, 0xf0, 0xe0);
        static Color NightBlue = System.Drawing.Color.FromArgb(0x15, 0x1f, 0x44);
        static Color PaleBlue = System.Drawing.Color.FromArgb(0x90, 0xaa, 0xd1);

        #endregion

        /// <summary>
        /// These rules are set by a failed add or update and shown by BuildErrorTable on the next
        /// rebuild. They are never cleared here.
        /// </summary>
        private Collection<ValidationRule> _brokenRules;

        /// <summary>
        /// Returns the entity target type of the current base collection.
        /// This is used by the scaffolding as the base path finding type used to iterate any reflection paths.
        /// </summary>
        private Type BaseEntityType
        {
            get
            {
                // The type comes from the EntityDataSource's assembly and type names. Any other
                // kind of data source leaves this null.
                EntityDataSource dataSource = GetDataSource() as EntityDataSource;
                Type baseType = null;
                if(dataSource != null)
                {
                    string assemblyName = dataSource.AssemblyName,
                        typeName = dataSource.TypeName;

                    Utilities.Reflection.TryLoadType(assemblyName, typeName, out baseType);
                }

                return baseType;
            }
        }

        /// <summary>
        /// Returns the collection being presented by the scaffolding.
        /// This collection is either the controls BaseItem collection (if no reflection path)
        /// or the reflected member of the last entity in reflection path (if any).
        /// </summary>
        private IEntityCollection CurrentEntities
        {
            get
            {
                IEntityCollection currentEntities = BaseItem;
                EntityBase currentEntity = null;
                // With no path the base collection is returned, and PageCount keeps whatever the
                // last bind stored.
                if(ReflectionPath != null)
                {
                    // The path is a dot-separated chain built by editRelative_Command. For
                    // "[3].Orders[1].Lines", "[3]" takes entity 3 of the base collection,
                    // "Orders[1]" reads that entity's Orders collection and takes its entity 1,
                    // and "Lines" reads that entity's Lines collection as the result.
                    string[] reflectionPath = ReflectionPath.Split(new char[] { '.' });
                    foreach(string reflectionPathElement in reflectionPath)
                    {
                        // An element that starts with "[" is a bare index into the collection
                        // reached so far. It selects an entity and leaves the collection
                        // unchanged.
                        if(reflectionPathElement.StartsWith("["))
                        {
                            int indexer = Convert.ToInt32(reflectionPathElement.Trim(new char[] { '[', ']' }));
                            currentEntity = currentEntities[indexer];
                        }
                        else if(reflectionPathElement.Contains("["))
                        {
                            // An element such as "Orders[1]" is a relationship property on the
                            // current entity followed by an index into the collection it returns.
                            string[] relationshipPath = reflectionPathElement.Split(new char[] { '[' });
                            string relationship = relationshipPath[0];
                            int indexer = Convert.ToInt32(relationshipPath[1].Trim(new char[] { '[', ']' }));

                            // The property is looked up by name on the runtime type of the current
                            // entity. The name must be a public collection property that exists,
                            // or GetValue fails.
                            PropertyInfo propertyInfo = currentEntity.GetType().GetProperty(relationship);
                            currentEntities = (IEntityCollection)propertyInfo.GetValue(currentEntity, null);
                            currentEntity = currentEntities[indexer];
                        }
                        else
                        {
                            // An element with no brackets is the last step. It only moves to the
                            // related collection, and currentEntity is left at the previous
                            // entity.
                            PropertyInfo propertyInfo = currentEntity.GetType().GetProperty(reflectionPathElement);
                            currentEntities = (IEntityCollection)propertyInfo.GetValue(currentEntity, null);
                        }

                        // The walk stops at the first null collection or entity, and what was
                        // reached so far is returned.
                        if(currentEntities == null || currentEntity == null)
                        {
                            break;
                        }
                    }

                    // PageCount is recalculated from the drilled-in collection because the data
                    // source only counts the base collection. For example, 7 items at PageSize 5
                    // gives 1 + 1 = 2.
                    PageCount = currentEntities.Count / PageSize + (currentEntities.Count % PageSize == 0 ? 0 : 1);
                }

                return currentEntities;
            }
        }

        /// <summary>
        /// Gets the current type of entities being edited by navigating
        /// the type of the base collection using the provided drill-down path.
        /// </summary>
        /// <returns>A type that can be instanstiated and inserted into the current base collection</returns>
        private Type CurrentEntityType
        {
            get
            {
                // The type walk mirrors the path walk in CurrentEntities, but it runs on types
                // only, so it works even when there are no entities.
                Type retval = BaseEntityType;
                if(retval != null && ReflectionPath != null)
                {
                    string[] reflectionPath = ReflectionPath.Split(new char[] { '.' });
                    foreach(string reflectionPathElement in reflectionPath)
                    {
                        if(reflectionPathElement.StartsWith("["))
                        {
                            // A bare index is only meaningful on a collection type, so anything
                            // else raises a ScaffoldingException.
                            if(!typeof(IEntityCollection).IsAssignableFrom(retval))
                            {
                                throw new ScaffoldingException(NBusiness.Properties.Resources.ScaffoldingReflectionNotACollection);
                            }

                            // The entity type is taken from the first generic argument of the
                            // collection's base type. This relies on entity collections deriving
                            // from a generic base that has the entity type as its first argument.
                            retval = retval.BaseType.GetGenericArguments()[0];
                        }
                        else if(reflectionPathElement.Contains("["))
                        {
                            string relationship = reflectionPathElement.Substring(0, reflectionPathElement.IndexOf('['));
                            PropertyInfo propertyInfo = retval.GetProperty(relationship);
                            retval = propertyInfo.PropertyType;

                            // A relationship property that returns a collection is unwrapped at
                            // once to its entity type, so the next path element is looked up on
                            // the entity.
                            if(typeof(IEntityCollection).IsAssignableFrom(retval.BaseType))
                            {
                                retval = retval.BaseType.GetGenericArguments()[0];
                            }
                        }
                        else
                        {
                            PropertyInfo propertyInfo = retval.GetProperty(reflectionPathElement);
                            retval = propertyInfo.PropertyType;
                        }
                    }
                }

                // At this point we may have navigated to the base root itself or a target.
                // If the last element of the reflection path is a collection we need
                // to get the generic type of the collection. Without an EntityDataSource
                // there is no type.
                if(retval != null && typeof(IEntityCollection).IsAssignableFrom(retval.BaseType))
                {
                    retval = retval.BaseType.GetGenericArguments()[0];
                }

                return retval;
            }
        }

        #region Scaffolding Properties

        /// <summary>
        /// Get/set AllowPaging.
        /// </summary>
        [Category("Paging"), DefaultValue(false), PersistenceMode(PersistenceMode.Attribute)]
        public bool AllowPaging
        {
            get
            {
                return _allowPaging;
            }
            set
            {
                _allowPaging = value;
            }
        }
        bool _allowPaging = false;

        /// <summary>
        /// Get/set PageSize.
        /// </summary>
        [Category("Paging"), DefaultValue(10), PersistenceMode(PersistenceMode.Attribute)]
        public int PageSize
        {
            get
            {
                return _pageSize;
            }
            set
            {
                _pageSize = value;
            }
        }
        int _pageSize = 10;

        /// <summary>
        /// The maximum number of pager elements visible at one time
        /// </summary>
        [Category("Paging"), DefaultValue(8), PersistenceMode(PersistenceMode.Attribute)]
        public int PageWindow
        {
            get
            {
                return _pageWindow;
            }
            set
            {
                _pageWindow = value;
            }
        }
        /// <summary>
        /// The field starts at 8, as DefaultValue says. The designer compares against 8 when it
        /// decides whether to persist the attribute.
        /// </summary>
        int _pageWindow = 8;

        /// <summary>
        /// The offset from the beginning of the collection. e.g. PageIndex = 0;
        /// </summary>
        [Category("Paging"), DefaultValue(0), Browsable(false)]
        public int PageIndex
        {
            get
            {
                // Defaults to the first page when ViewState has no value yet.
                return (ViewState[ID + "_PageIndex"] != null ? (int)ViewState[ID + "_PageIndex"] : 0);
            }
            set
            {
                ViewState[ID + "_PageIndex"] = value;
            }
        }

        /// <summary>
        /// The total number of pages.
        /// </summary>
        [Browsable(false)]
        public int PageCount
        {
            get
            {
                // Defaults to 1 page until a bind or a navigation stores a count. With 1 page
                // BuildPageRow draws nothing.
                return (ViewState[ID + "_PageCount"] != null ? (int)ViewState[ID + "_PageCount"] : 1);
            }
            protected set
            {
                ViewState[ID + "_PageCount"] = value;
            }
        }

        #endregion

        #region Data Binding Methods

        /// <summary>
        /// Builds the select arguments so a paging-capable data source returns one page of rows.
        /// With PageSize 10 and PageIndex 2 it asks for rows 20 to 29, and it also asks for the
        /// total row count so PageCount can be worked out.
        /// </summary>
        protected override DataSourceSelectArguments CreateDataSourceSelectArguments()
        {
            // This CreateDataSourceSelectArguments() was created to provide row windows to the scaffolding
            // return a DataSourceSelectArguments instance
            DataSourceSelectArguments arguments = new DataSourceSelectArguments();
            DataSourceView view = GetData();

            // Paging arguments are only sent when the control allows paging and the view can page.
            // Otherwise the source returns the whole collection and BuildRows pages it in memory.
            bool needItems = AllowPaging && view.CanPage;
            if(needItems)
            {
                arguments.RetrieveTotalRowCount = true;
                arguments.MaximumRows = PageSize;
                // Inside a drill-down PageIndex pages the related collection, so the source is
                // asked again for the base page that the path's first index points into.
                object basePageIndex = ViewState[ID + "_BasePageIndex"];
                arguments.StartRowIndex = PageSize * (String.IsNullOrEmpty(ReflectionPath) || basePageIndex == null ? PageIndex : (int)basePageIndex);
            }

            return arguments;
        }
        
        /// <summary>
        /// Builds the child controls of the scaffolding and returns the number of items in the current collection.
        /// </summary>
        /// <param name="dataSource">An IEntityCollection collection to set as the BaseItem for this control.</param>
        /// <param name="dataBinding"></param>
        protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
        {
            // Only a data-binding pass with an IEntityCollection replaces BaseItem. Postback
            // rebuilds keep the collection held in ViewState.
            if(dataBinding && dataSource != null && dataSource is IEntityCollection)
            {
                BaseItem = dataSource as IEntityCollection;
                DataSourceView view = GetData();
                if(AllowPaging && view.CanPage)
                {
                    // PageCount is a ceiling division of the total row count. For example, 23 rows
                    // at PageSize 10 gives 2 + 1 = 3 pages. PageSize must not be zero here.
                    // PageIndex stays: the data source has returned the window of that page.
                    PageCount = SelectArguments.TotalRowCount / PageSize + (SelectArguments.TotalRowCount % PageSize == 0 ? 0 : 1);
                }
                else if(AllowPaging)
                {
                    // A source that cannot page returns the whole collection, which BuildRows pages.
                    PageCount = BaseItem.Count / PageSize + (BaseItem.Count % PageSize == 0 ? 0 : 1);
                }

            }

            int rowCount = 0;
            // In the designer only a placeholder label is added, and the entity-driven build below
            // is skipped.
            if(this.DesignMode)
            {
                // The rest of this method causes a hardly detectable exception during design time
                // Even though the control runs fine and in production.
                Label label = new Label();
                label.Text = "Design time...";
                label.BorderColor = NightBlue;
                label.BackColor = Cream;

                Controls.Add(label);
            }
            else
            {
                // Order matters. The error table and the navigation row are added to Controls
                // before the data table, so they render above it, and the pager is added after it.
                BuildErrorTable();
                BuildNavigationRow();

                Table table = new Table();

                // Get the entity type of the current navigation position
                Type currentEntityType = CurrentEntityType;

                // Headers come from the type at the current navigation position rather than from
                // the rows. Columns still appear when the collection is empty.
                BuildColumnHeaders(table, currentEntityType);
                rowCount = BuildRows(table);
                BuildAddRow(currentEntityType, table);
                
                Controls.Add(table);
                
                if(AllowPaging)
                {
                    BuildPageRow(currentEntityType);
                }
            }

            return rowCount;
        }

        #endregion

        #region DataBuilder Helpers

        /// <summary>
        /// Builds an error table representing the current entity's broken rules
        /// at the most recent active panel (it's headder)
        /// </summary>
        private void BuildErrorTable()
        {
            if(_brokenRules != null && _brokenRules.Count > 0)
            {
                Table errorTable = new Table();
                if(!String.IsNullOrEmpty(ErrorTableCssClass))
                {
                    errorTable.CssClass = ErrorTableCssClass;
                }
                else
                {
                    errorTable.BorderColor = System.Drawing.Color.Red;
                    errorTable.BackColor = System.Drawing.Color.LightPink;
                    errorTable.BorderWidth = new Unit("1px");
                    errorTable.BorderStyle = BorderStyle.Solid;
                    errorTable.Width = new Unit("100%");
                }

                foreach(ValidationRule rule in _brokenRules)
                {
                    TableRow row = new TableRow();
                    TableCell cell = new TableCell();
                    Label label = new Label();
                    label.Text = HttpUtility.HtmlEncode("* " + rule.ErrorMessage + " : " + rule.Field);
                    cell.Controls.Add(label);
                    row.Cells.Add(cell);
                    errorTable.Rows.Add(row);
                }

                // Put above the rest. Built after them, by a failed add or update, it leaves their
                // control IDs as the next postback rebuilds them.
                Controls.AddAt(0, errorTable);
            }
        }

        /// <summary>
        /// Create a row that contains information about the navigation path and a link to navigate
        /// back.
        /// </summary>
        private void BuildNavigationRow()
        {
            if(!String.IsNullOrEmpty(ReflectionPath))
            {
                Panel panel = new Panel();
                Table table = new Table();
                panel.Controls.Add(table);

                Controls.Add(panel);

                if(!String.IsNullOrEmpty(NavigateCssClass))
                {
                    panel.CssClass = NavigateCssClass;
                }
                else
                {
                    panel.Width = new Unit("100%");
                    panel.BorderColor = NavigateBorderColor;
                    panel.BackColor = NavigateBackgroundColor;
                    panel.BorderStyle = BorderStyle.Solid;
                    panel.BorderWidth = new Unit("1px");
                    // Left align this section to keep our navigation in the same spot when the height changes
                    panel.HorizontalAlign = HorizontalAlign.Left;
                }

                TableRow row = new TableRow();

                TableCell cellOne = new TableCell();
                cellOne.BorderStyle = BorderStyle.None;
                Label labelOne = new Label();
                labelOne.Text = NBusiness.Properties.Resources.ScaffoldingNavigationText;

                TableCell cellTwo = new TableCell();
                cellTwo.BorderStyle = BorderStyle.None;
                Label labelTwo = new Label();
                labelTwo.Text = HttpUtility.HtmlEncode(ReflectionPath);

                TableCell cellThree = new TableCell();
                cellThree.BorderStyle = BorderStyle.None;
                LinkButton linkButton = new LinkButton();
                linkButton.Text = NBusiness.Properties.Resources.ScaffoldingNavigateBack;
                linkButton.Click += new EventHandler(navigateBack_Click);
                cellThree.Controls.Add(linkButton);

                cellTwo.Controls.Add(labelTwo);
                cellOne.Controls.Add(labelOne);
                row.Cells.Add(cellOne);
                row.Cells.Add(cellTwo);
                row.Cells.Add(cellThree);
                table.Rows.Add(row);
            }
        }

        /// <summary>
        /// Create a header row based on the "easy" public properties of the current object
        /// </summary>
        /// <param name="table"></param>
        /// <param name="currentEntityType"></param>
        private void BuildColumnHeaders(Table table, Type currentEntityType)
        {
            TableRow row = new TableRow();

            if(!String.IsNullOrEmpty(HeaderCssClass))
            {
                row.CssClass = HeaderCssClass;
            }
            else
            {
                table.BorderWidth = new Unit("1px");
                table.Width = new Unit("100%");

                row.BorderColor = HeaderBorderColor;
                row.BackColor = HeaderBackgroundColor;
                row.BorderStyle = BorderStyle.Solid;
                row.BorderWidth = new Unit("1px");
            }
            
            // An unknown type leaves the header row empty.
            foreach(PropertyInfo prop in currentEntityType == null ? new PropertyInfo[0] : currentEntityType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                object[] bindableAttributes = prop.GetCustomAttributes(typeof(BindableAttribute), false);
                if(bindableAttributes.Length > 0 && (bindableAttributes[0] as BindableAttribute).Bindable)
                {
                    TableCell cell = new TableCell();
                    cell.BorderStyle = BorderStyle.None;
                    cell.BorderWidth = new Unit("0px");
                    Label cellLabel = new Label();
                    cellLabel.Text = prop.Name;
                    cell.Controls.Add(cellLabel);
                    row.Cells.Add(cell);
                }
            }

            table.Rows.Add(row);
        }

        /// <summary>
        /// Creates a table containing the available editable properties of an entity and traverses
        /// any available relationships to those entities.
        /// </summary>
        /// <param name="table"></param>
        private int BuildRows(Table table)
        {
            IEntityCollection currentEntities = CurrentEntities;

            if(currentEntities.Count > 0)
            {
                int startAt = 0;
                int countTo = currentEntities.Count;
                // In-memory paging applies only when the collection holds more than one page.
                // A shorter list, such as a page window from the data source, is shown whole from index 0.
                if(AllowPaging && countTo > PageSize)
                {
                    // For example, PageIndex 2 with PageSize 10 shows items 20 to 29. The loop's
                    // second bound stops early on a partial last page.
                    startAt = PageIndex * PageSize;
                    countTo = PageSize;
                }
                
                for(int j = startAt; j < startAt + countTo && j < currentEntities.Count; j++)
                {
                    EntityBase entity = currentEntities[j];
                    // Determine if we need a row in the table to be an editable one
                    bool editRow = EditItem != null && entity.Equals(EditItem);

                    TableRow row = new TableRow();
                    // Alternation uses the absolute index j, not the row's position on the page. A
                    // page that starts at an odd offset therefore opens with the alternate style,
                    // if PageSize is odd.
                    if(j % 2 == 1)
                    {
                        if(!String.IsNullOrEmpty(AlternatingRowCssClass))
                        {
                            row.CssClass = AlternatingRowCssClass;
                        }
                        else
                        {
                            row.BackColor = AlternatingRowBackgroundColor;
                            row.BorderWidth = new Unit("0px");
                        }
                    }
                    else
                    {
                        if(!String.IsNullOrEmpty(RowCssClass))
                        {
                            row.CssClass = RowCssClass;
                        }
                        else
                        {
                            row.BackColor = RowBackgroundColor;
                            row.BorderWidth = new Unit("0px");
                        }
                    }
                    // Edit styling is applied after the normal or alternate styling, so it
                    // replaces their CSS class or background.
                    if(editRow)
                    {
                        if(!String.IsNullOrEmpty(EditRowCssClass))
                        {
                            row.CssClass = EditRowCssClass;
                        }
                        else
                        {
                            row.BackColor = EditRowBackgroundColor;
                            row.BorderColor = EditRowBorderColor;
                            row.BorderStyle = BorderStyle.Solid;
                            row.BorderWidth = new Unit("1px");
                        }
                    }

                    Dictionary<string, string> keys = new Dictionary<string, string>();
                    List<LinkButton> relationshipCommands = new List<LinkButton>();

                    foreach(PropertyInfo prop in entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        object[] bindableAttribute = prop.GetCustomAttributes(typeof(BindableAttribute), false);
                        if(bindableAttribute.Length > 0 && (bindableAttribute[0] as BindableAttribute).Bindable)
                        {
                            object[] attrs = prop.GetCustomAttributes(typeof(DataObjectFieldAttribute), false);
                            bool isPrimaryKey = attrs.Length > 0 && (attrs[0] as DataObjectFieldAttribute).PrimaryKey;

                            TableCell cell = new TableCell();
                            cell.BorderStyle = BorderStyle.None;
                            cell.BorderWidth = new Unit("0px");
                            object value = prop.GetValue(entity, null);

                            Control control = null;
                            // Only non-key columns of the row being edited become text boxes. Key
                            // columns stay as labels so the identity used in command arguments
                            // cannot change.
                            if(!isPrimaryKey && editRow)
                            {
                                // value.ToString() needs a non-null property value. A bindable
                                // property that returns null cannot be rendered here.
                                control = new TextBox();
                                (control as TextBox).Text = value.ToString();
                            }
                            else
                            {
                                // Display text is HTML-encoded, and the edit box above is not. A
                                // TextBox encodes its own value when it renders.
                                control = new Label();
                                (control as Label).Text = HttpUtility.HtmlEncode(value.ToString());
                            }

                            cell.Controls.Add(control);
                            row.Cells.Add(cell);

                            if(isPrimaryKey)
                            {
                                // The key values are collected for the command arguments built
                                // below. Each key property name appears only once, so Add does not
                                // collide.
                                keys.Add(prop.Name, value.ToString());
                            }
                        }
                        else if(typeof(IEntityCollection).IsAssignableFrom(prop.PropertyType))
                        {
                            TableCell cell = new TableCell();
                            if(!String.IsNullOrEmpty(RelationshipCssClass))
                            {
                                cell.CssClass = RelationshipCssClass;
                            }
                            else
                            {
                                cell.BackColor = RelationshipBackgroundColor;
                                cell.BorderColor = RelationshipBorderColor;
                                cell.BorderStyle = BorderStyle.Solid;
                                cell.BorderWidth = new Unit(1);
                            }

                            // This uses the same generic-base convention as CurrentEntityType to
                            // find the related entity type.
                            Type genericType = prop.PropertyType.BaseType.GetGenericArguments()[0];
                            // A drill-down link is offered only when the related type can be
                            // fetched. Otherwise the name is shown as plain text.
                            if(EntityBase.CanFetchEntity(genericType))
                            {
                                LinkButton relationshipCommand = new LinkButton();
                                relationshipCommand.Text = prop.Name;
                                relationshipCommand.CommandName = "relative";
                                relationshipCommand.CommandArgument = prop.Name;
                                relationshipCommand.Command += new CommandEventHandler(editRelative_Command);
                                relationshipCommands.Add(relationshipCommand);
                                cell.Controls.Add(relationshipCommand);
                            }
                            else
                            {
                                Label label = new Label();
                                label.Text = prop.Name;

                                cell.Controls.Add(label);
                            }

                            row.Cells.Add(cell);
                        }
                    }

                    // Keys are joined as name=value pairs with "&". For example, Id 5 and Code A
                    // give "Id=5&Code=A" and a row ID of "5_A". ParseCommandArgument splits this
                    // format back apart, so key values must not contain "&" or "=".
                    StringBuilder keyBuilder = new StringBuilder();
                    foreach(string key in keys.Keys)
                    {
                        if(keyBuilder.Length > 0)
                        {
                            keyBuilder.Append("&");
                            row.ID += "_";
                        }

                        keyBuilder.Append(key + "=" + keys[key]);
                        row.ID += keys[key];
                    }

                    // The relationship links get their arguments only now, because the keys are
                    // complete only after every property has been visited. For example,
                    // "Id=5&r=Orders".
                    foreach(LinkButton relationshipCommand in relationshipCommands)
                    {
                        relationshipCommand.CommandArgument = keyBuilder.ToString() + "&r=" + relationshipCommand.CommandArgument;
                    }

                    // Update and Cancel replace Edit and Delete only on the row being edited. A
                    // row that can no longer be updated falls back to the normal buttons.
                    if(editRow && entity.CanUpdate())
                    {
                        TableCell updateCell = new TableCell();
                        if(!String.IsNullOrEmpty(CommandButtonCssClass))
                        {
                            updateCell.CssClass = CommandButtonCssClass;
                        }
                        else
                        {
                            updateCell.BorderStyle = BorderStyle.Solid;
                            updateCell.BorderColor = CommandButtonBorderColor;
                            updateCell.BackColor = CommandButtonBackgroundColor;
                            updateCell.BorderWidth = new Unit(1);
                        }
                        LinkButton updateButton = new LinkButton();
                        updateButton.Command += new CommandEventHandler(updateButton_Command);
                        updateButton.Text = NBusiness.Properties.Resources.ScaffoldingUpdate;
                        updateButton.CommandArgument = keyBuilder.ToString();
                        updateButton.CommandName = "update";
                        updateCell.Controls.Add(updateButton);
                        row.Cells.Add(updateCell);

                        TableCell cancelCell = new TableCell();
                        if(!String.IsNullOrEmpty(CommandButtonCssClass))
                        {
                            cancelCell.CssClass = CommandButtonCssClass;
                        }
                        else
                        {
                            cancelCell.BorderStyle = BorderStyle.Solid;
                            cancelCell.BorderColor = CommandButtonBorderColor;
                            cancelCell.BackColor = CommandButtonBackgroundColor;
                            cancelCell.BorderWidth = new Unit(1);
                        }
                        LinkButton cancelButton = new LinkButton();
                        cancelButton.Command += new CommandEventHandler(cancelButton_Command);
                        cancelButton.Text = NBusiness.Properties.Resources.ScaffoldingCancel;
                        cancelButton.CommandArgument = keyBuilder.ToString();
                        cancelButton.CommandName = "cancel";
                        cancelCell.Controls.Add(cancelButton);
                        row.Cells.Add(cancelCell);
                    }
                    else
                    {
                        TableCell editCell = new TableCell();
                        if(!String.IsNullOrEmpty(CommandButtonCssClass))
                        {
                            editCell.CssClass = CommandButtonCssClass;
                        }
                        else
                        {
                            editCell.BorderStyle = BorderStyle.Solid;
                            editCell.BorderColor = CommandButtonBorderColor;
                            editCell.BackColor = CommandButtonBackgroundColor;
                            editCell.BorderWidth = new Unit(1);
                        }
                        // When updating is not allowed, the word is still shown as a plain label
                        // so the column stays aligned.
                        if(entity.CanUpdate())
                        {
                            LinkButton editButton = new LinkButton();
                            editButton.Command += new CommandEventHandler(editButton_Command);
                            editButton.Text = NBusiness.Properties.Resources.ScaffoldingEdit;
                            editButton.CommandArgument = keyBuilder.ToString();
                            editButton.CommandName = "edit";
                            editCell.Controls.Add(editButton);
                            editCell.BorderWidth = new Unit(1);
                        }
                        else
                        {
                            Label editLabel = new Label();
                            editLabel.Text = NBusiness.Properties.Resources.ScaffoldingEdit;
                            editCell.Controls.Add(editLabel);
                        }
                        row.Cells.Add(editCell);

                        TableCell deleteCell = new TableCell();
                        if(!String.IsNullOrEmpty(CommandButtonCssClass))
                        {
                            deleteCell.CssClass = CommandButtonCssClass;
                        }
                        else
                        {
                            deleteCell.BorderStyle = BorderStyle.Solid;
                            deleteCell.BorderColor = CommandButtonBorderColor;
                            deleteCell.BackColor = CommandButtonBackgroundColor;
                            deleteCell.BorderWidth = new Unit(1);
                        }
                        if(entity.CanDelete())
                        {
                            LinkButton deleteButton = new LinkButton();
                            deleteButton.Command += new CommandEventHandler(deleteButton_Command);
                            deleteButton.Text = NBusiness.Properties.Resources.ScaffoldingDelete;
                            deleteButton.CommandArgument = keyBuilder.ToString();
                            deleteButton.CommandName = "delete";
                            // The confirm text comes from resources and is placed inside a
                            // single-quoted script string. A quote in that text would end the
                            // string early.
                            deleteButton.OnClientClick = String.Format("return confirm('{0}');", NBusiness.Properties.Resources.ScaffoldingConfirmDelete);
                            deleteCell.Controls.Add(deleteButton);
                        }
                        else
                        {
                            Label deleteLabel = new Label();
                            deleteLabel.Text = NBusiness.Properties.Resources.ScaffoldingDelete;
                            deleteCell.Controls.Add(deleteLabel);
                        }
                        row.Cells.Add(deleteCell);
                    }
                    

                    table.Rows.Add(row);
                }
            }
            else
            {
                // An empty collection gets a single "no data" row in place of entity rows, and the
                // return value is 0.
                TableRow row = new TableRow();
                if(!String.IsNullOrEmpty(RowCssClass))
                {
                    row.CssClass = RowCssClass;
                }
                else
                {
                    row.BorderColor = RowBorderColor;
                    row.BackColor = RowBackgroundColor;
                    table.Width = new Unit("100%");
                }
                TableCell cell = new TableCell();
                Label label = new Label();
                label.Text = NBusiness.Properties.Resources.ScaffoldingNoData;
                cell.Controls.Add(label);
                row.Cells.Add(cell);
                table.Rows.Add(row);
            }

            // Returns the size of the whole current collection, not the number of rows on this
            // page.
            return currentEntities.Count;
        }

        /// <summary>
        /// Create a row containing widgets for adding a new entity based on the public "editable" values of the entity
        /// </summary>
        /// <param name="currentEntityType"></param>
        /// <param name="table"></param>
        private void BuildAddRow(Type currentEntityType, Table table)
        {
            TableRow addRow = new TableRow();

            if(!String.IsNullOrEmpty(AddRowCssClass))
            {
                addRow.CssClass = AddRowCssClass;
            }
            else
            {
                addRow.BorderStyle = BorderStyle.Solid;
                addRow.BorderWidth = new Unit(1);
                addRow.BorderColor = AddRowBorderColor;
                addRow.BackColor = AddRowBackgroundColor;
                addRow.Width = new Unit("100%");
            }

            // The add row offers inputs only when the type is known and inserts are allowed.
            // Otherwise it shows a message cell.
            if(currentEntityType != null && EntityBase.CanInsertEntity(currentEntityType))
            {
                foreach(PropertyInfo prop in currentEntityType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    object[] bindableAttributes = prop.GetCustomAttributes(typeof(BindableAttribute), false);
                    if(bindableAttributes.Length > 0 && (bindableAttributes[0] as BindableAttribute).Bindable)
                    {
                        object[] attrs = prop.GetCustomAttributes(typeof(DataObjectFieldAttribute), false);
                        bool isPrimaryKey = attrs.Length > 0 && (attrs[0] as DataObjectFieldAttribute).PrimaryKey;

                        TableCell cell = new TableCell();
                        cell.BorderWidth = new Unit("0px");
                        Control control = null;
                        // Key columns get an empty label so the add row keeps the same cell
                        // positions as the header and entity rows.
                        if(isPrimaryKey)
                        {
                            control = new Label();
                        }
                        else // isPrimaryKey == false
                        {
                            control = new TextBox();
                        }
                        cell.Controls.Add(control);
                        addRow.Cells.Add(cell);
                    }
                }

                TableCell buttonCell = new TableCell();
                if(!String.IsNullOrEmpty(CommandButtonCssClass))
                {
                    buttonCell.CssClass = CommandButtonCssClass;
                }
                else
                {
                    buttonCell.BackColor = CommandButtonBackgroundColor;
                    buttonCell.BorderColor = CommandButtonBorderColor;
                    buttonCell.BorderWidth = new Unit("1px");
                }
                LinkButton addButton = new LinkButton();
                addButton.Text = NBusiness.Properties.Resources.ScaffoldingAdd;
                addButton.Click += new EventHandler(add_Click);
                buttonCell.Controls.Add(addButton);
                addRow.Cells.Add(buttonCell);
            }
            else
            {
                TableCell buttonCell = new TableCell();
                if(!String.IsNullOrEmpty(CommandButtonCssClass))
                {
                    buttonCell.CssClass = CommandButtonCssClass;
                }
                else
                {
                    buttonCell.BackColor = CommandButtonBackgroundColor;
                    buttonCell.BorderColor = CommandButtonBorderColor;
                    buttonCell.BorderWidth = new Unit("1px");
                }
                Label buttonLabel = new Label();
                buttonLabel.Text = NBusiness.Properties.Resources.ScaffoldingUnableToInsertData;
                buttonCell.Controls.Add(buttonLabel);
                addRow.Cells.Add(buttonCell);
            }

            table.Rows.Add(addRow);

            // BuildAddRow adds the table to Controls here, and CreateChildControls adds the same
            // table again afterwards.
            Controls.Add(table);
        }

        /// <summary>
        /// Create a row containing paging options
        /// </summary>
        private void BuildPageRow(Type currentEntityType)
        {
            if(PageCount > 1)
            {
                Panel panel = new Panel();
                if(String.IsNullOrEmpty(PagerCssClass))
                {
                    panel.Width = new Unit("100%");
                    panel.BorderWidth = new Unit("1px");
                    panel.BorderColor = PagerBorderColor;
                    panel.BackColor = PagerBackgroundColor;
                }

                Table table = new Table();
                TableRow pagerRow = new TableRow();
                table.Rows.Add(pagerRow);
                panel.Controls.Add(table);

                Controls.Add(panel);

                // This centres a window of pages on the current one. With PageWindow 8 the offset
                // is 4, so PageIndex 6 of 20 shows indexes 2 to 9 (labels 3 to 10). Ellipsis links
                // then lead to index 1 and index 10.
                int elementOffset = PageWindow / 2;

                int pageIndexStart = PageIndex - elementOffset;
                int pageIndexEnd = PageIndex + elementOffset;

                // When the window overflows at both ends, every page is shown.
                if(pageIndexStart < 0 && pageIndexEnd >= PageCount)
                {
                    pageIndexStart = 0;
                    pageIndexEnd = PageCount;
                }
                else if(pageIndexStart < 0)
                {
                    pageIndexStart = 0;
                    // At the start the window is pinned to index 0. For example, PageIndex 1 with
                    // offset 4 gives end 9, so indexes 0 to 8 are shown.
                    pageIndexEnd = elementOffset * 2 + 1;
                }
                else if(pageIndexEnd >= PageCount)
                {
                    pageIndexEnd = PageCount;
                    // At the end the window is pinned to the last page. For example, PageIndex 18
                    // of 20 with offset 4 gives indexes 11 to 19.
                    pageIndexStart = pageIndexEnd - (elementOffset * 2 + 1);
                }

                if(pageIndexStart > 0)
                {
                    TableCell cell = new TableCell();
                    LinkButton button = new LinkButton();
                    button.Text = "...";
                    // The leading ellipsis jumps to the page just before the window.
                    button.CommandArgument = (pageIndexStart - 1).ToString();
                    button.Command += new CommandEventHandler(PageButton_Command);
                    cell.Controls.Add(button);
                    pagerRow.Cells.Add(cell);
                }

                for(int i = 0; i < PageCount; i++)
                {
                    if(i >= pageIndexStart && i < pageIndexEnd)
                    {
                        TableCell pagerCell = new TableCell();

                        // Our pager button
                        if(i == PageIndex)
                        {
                            Label pageLabel = new Label();
                            pageLabel.Text = (i + 1).ToString();
                            pagerCell.Controls.Add(pageLabel);
                        }
                        else
                        {
                            LinkButton pageButton = new LinkButton();
                            pageButton.Text = (i + 1).ToString();
                            pageButton.CommandArgument = i.ToString();
                            pageButton.Command += new CommandEventHandler(PageButton_Command);
                            pagerCell.Controls.Add(pageButton);
                        }

                        pagerRow.Cells.Add(pagerCell);
                    }
                }

                if(pageIndexEnd < PageCount)
                {
                    TableCell endCell = new TableCell();
                    LinkButton endButton = new LinkButton();
                    endButton.Text = "...";
                    // The trailing ellipsis jumps to the first page after the window, because
                    // pageIndexEnd is exclusive.
                    endButton.CommandArgument = pageIndexEnd.ToString();
                    endButton.Command += new CommandEventHandler(PageButton_Command);
                    endCell.Controls.Add(endButton);
                    pagerRow.Cells.Add(endCell);
                }
            }
        }

        #endregion

        #region Button Event Handlers

        /// <summary>
        /// Cancel an edit event
        /// </summary>
        private void cancelButton_Command(object sender, CommandEventArgs e)
        {
            // Clearing the edit item and rebuilding turns the row back into display mode. Values
            // typed into the boxes are discarded.
            EditItem = null;
            CreateChildControls();
        }

        /// <summary>
        /// Update button in a row was pressed, update the entity values and send it to its home base
        /// </summary>
        private void updateButton_Command(object sender, CommandEventArgs e)
        {
            // Find the row
            TableRow row = (sender as LinkButton).Parent.Parent as TableRow;
            // The sender sits inside a cell inside a row, so Parent.Parent is the row that holds
            // the edit boxes.
            if(row != null)
            {
                IEntityCollection currentEntities = CurrentEntities;

                int index = -1;
                // Find the entity in CurrentEntities
                foreach(EntityBase ent in currentEntities)
                {
                    if(ent.Equals(EditItem))
                    {
                        index = currentEntities.IndexOf(ent);
                        break;
                    }
                }

                if(index > -1)
                {
                    // Typed values are copied onto the collection entity before it is validated.
                    // An invalid entity, or one with a value that did not convert, keeps those
                    // values in memory and is not saved.
                    bool converted = DatabindRowToEntity(row, currentEntities[index]);

                    if(converted && currentEntities[index].IsValid)
                    {
                        currentEntities[index].Save();
                        EditItem = null;
                        CreateChildControls();
                    }
                    else
                    {
                        // This stores the broken rules and does not rebuild. The error table is
                        // put above the table that is already built.
                        _brokenRules = currentEntities[index].BrokenRules;
                        BuildErrorTable();
                    }
                }
            }
        }

        /// <summary>
        /// Provide a mechanism for data binding an add row to a 
        /// newly instanced business entity.
        /// </summary>
        /// <param name="row"></param>
        /// <param name="entity"></param>
        /// <returns>True if data binding succeeded</returns>
        private bool DatabindRowToEntity(TableRow row, EntityBase entity)
        {
            bool ret = true;

            // row.Controls[column] is reached by the bindable property's position. This relies on
            // the row holding one cell per bindable property, in the same order, before its other
            // cells.
            PropertyInfo[] properties = entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            int column = 0;
            for(int j = 0; j < properties.Length; j++)
            {
                object[] bindableAttributes = properties[j].GetCustomAttributes(typeof(BindableAttribute), false);
                if(bindableAttributes.Length > 0 && (bindableAttributes[0] as BindableAttribute).Bindable)
                {
                    object[] attrs = properties[j].GetCustomAttributes(typeof(DataObjectFieldAttribute), false);
                    bool isPrimaryKey = attrs.Length > 0 && (attrs[0] as DataObjectFieldAttribute).PrimaryKey;

                    // Key properties are never written from the form.
                    if(isPrimaryKey == false)
                    {
                        string text = null;
                        if(row.Controls[column].Controls[0] is TextBox)
                        {
                            text = (row.Controls[column].Controls[0] as TextBox).Text;
                        }

                        // An empty box leaves the property unchanged rather than clearing it.
                        if(!String.IsNullOrEmpty(text))
                        {
                            Type pType = properties[j].PropertyType;

                            // If the property type is Nullable type get the first underlying type
                            if(pType.IsGenericType && pType.GetGenericTypeDefinition() == typeof(Nullable<>))
                            {
                                pType = pType.GetGenericArguments()[0];
                            }

                            // Conversion errors are caught so one bad field does not abort the
                            // others. Other exception types still propagate.
                            bool converted = true;
                            try
                            {
                                object toSet = Convert.ChangeType(text, pType);
                                properties[j].SetValue(entity, toSet, null);
                            }
                            catch(InvalidCastException)
                            {
                                converted = false;
                            }
                            catch(FormatException)
                            {
                                converted = false;
                            }
                            catch(OverflowException)
                            {
                                converted = false;
                            }

                            if(!converted)
                            {
                                ret = false;
                                // The failing cell is highlighted with the error styling. This
                                // changes the row that is already built, so it shows only if the
                                // row is not rebuilt afterwards.
                                TableCell cell = row.Controls[column] as TableCell;
                                if(!String.IsNullOrEmpty(ErrorTableCssClass))
                                {
                                    cell.CssClass = ErrorTableCssClass;
                                }
                                else
                                {
                                    cell.BackColor = ErrorTableBackgroundColor;
                                    cell.BorderColor = ErrorTableBorderColor;
                                    cell.BorderWidth = new Unit("1px");
                                    cell.BorderStyle = BorderStyle.Solid;
                                }
                            }
                        }
                    }
                    column++;
                }
            }

            return ret;
        }

        /// <summary>
        /// Create a new entity, add it to the collection, and save the changes
        /// </summary>
        private void add_Click(object sender, EventArgs e)
        {
            // Get the entity type of the current navigation position
            Type currentEntityType = CurrentEntityType;

            if(currentEntityType != null)
            {
                // This requires the current type to have a public parameterless constructor.
                EntityBase entity = (EntityBase)Activator.CreateInstance(currentEntityType);

                // As with update, the add button's Parent.Parent is the add row that holds the
                // input boxes.
                TableRow row = (sender as Control).Parent.Parent as TableRow;

                if(entity != null && row != null)
                {
                    // Both checks must pass: every field must convert, and the entity's own rules
                    // must hold. Only then is it added and the collection saved.
                    if(DatabindRowToEntity(row, entity) && entity.IsValid)
                    {
                        IEntityCollection currentEntities = CurrentEntities;
                        currentEntities.Add(entity);
                        currentEntities.Save();
                        // Asks for a fresh select on the next bind so the saved entity comes back
                        // from the source.
                        this.RequiresDataBinding = true;
                        CreateChildControls();
                    }
                    else
                    {
                        _brokenRules = entity.BrokenRules;
                        BuildErrorTable();
                    }
                }
            }
        }

        /// <summary>
        /// Delete button was clicked.
        /// Delete, save, rebind.
        /// </summary>
        private void deleteButton_Command(object sender, CommandEventArgs e)
        {
            Dictionary<string, string> keys = ParseCommandArgument(e.CommandArgument.ToString());
            EntityBase entity = FindEntity(keys);
            if(entity != null)
            {
                // The entity is marked deleted and saved first, then taken out of the in-memory
                // collection.
                entity.Delete();
                entity.Save();
                IEntityCollection currentEntities = CurrentEntities;
                currentEntities.Remove(entity);

                this.RequiresDataBinding = true;
                CreateChildControls();
            }
        }

        /// <summary>
        /// Edit button was pressed. Set the EditRow and rebind.
        /// </summary>
        private void editButton_Command(object sender, CommandEventArgs e)
        {
            Dictionary<string, string> keys = ParseCommandArgument(e.CommandArgument.ToString());
            EntityBase entity = FindEntity(keys);
            if(entity != null)
            {
                // Stores the entity, which ViewState carries to the next request, and rebuilds so
                // its row renders as editable.
                EditItem = entity;
                CreateChildControls();
            }
        }

        /// <summary>
        /// Attempts to match an entity within the current collection
        /// against a dictionary of string based property IDs and values
        /// </summary>
        /// <param name="keys"></param>
        /// <returns></returns>
        private EntityBase FindEntity(Dictionary<string, string> keys)
        {
            EntityBase retval = null;

            // An empty key set matches nothing. This covers rows whose entity has no primary key
            // columns.
            if(keys.Count > 0)
            {
                foreach(EntityBase entity in CurrentEntities)
                {
                    bool match = false;
                    foreach(string key in keys.Keys)
                    {
                        PropertyInfo propertyInfo = entity.GetType().GetProperty(key);
                        if(propertyInfo != null)
                        {
                            object value = propertyInfo.GetValue(entity, null);
                            string arg = keys[key];
                            // The string is converted to the runtime type of the property value,
                            // so numeric or other typed keys compare by value. For example, "5"
                            // becomes 5 for an int key.
                            object castValue = Convert.ChangeType(arg, value.GetType());
                            match = value != null && castValue != null && value.Equals(castValue);
                            // Every key must match, so the first that differs rules the entity out.
                            if(!match)
                            {
                                break;
                            }
                        }
                    }
                    // The match test does not stop at the first hit, so if several entities match,
                    // the last one in the collection is returned.
                    if(match)
                    {
                        retval = entity;
                    }
                }
            }

            return retval;
        }
        
        /// <summary>
        /// Parse the Command Argument string
        /// </summary>
        /// <param name="commandArgument"></param>
        /// <returns></returns>
        private Dictionary<string, string> ParseCommandArgument(string commandArgument)
        {
            Dictionary<string, string> keys = new Dictionary<string, string>();

            // Pieces without exactly one "=" are dropped. A repeated key name makes Dictionary.Add
            // throw.
            string[] keyStrings = commandArgument.Split(new char[] { '&' });
            foreach(string keyString in keyStrings)
            {
                string[] kv = keyString.Split(new char[] { '=' });
                if(kv.Length == 2)
                {
                    keys.Add(kv[0], kv[1]);
                }
            }

            return keys;
        }

        /// <summary>
        /// Traverse an entity relationship (IEntityCollection property)
        /// and begin editing a new entity
        /// </summary>
        private void editRelative_Command(object sender, CommandEventArgs e)
        {
            // e.CommandArgument (CA) is of the format;
            // keys + "&r=" + property.Name
            // IF e.CommandArgument A is the property key, B is the key value, C is the collection property it needs to be of the format:
            // A=B&r=C

            // Try to find the parent entity traversed to this point:
            Dictionary<string, string> keys = ParseCommandArgument(e.CommandArgument.ToString());

            // Chop off the "r"
            string relativeName = keys["r"];
            // The "r" entry names the relationship, not a key. It must be removed before matching,
            // or no entity would have a property called "r". A missing "r" throws on the lookup
            // above.
            keys.Remove("r");

            EntityBase entity = FindEntity(keys);

            IEntityCollection currentEntities = CurrentEntities;
            // The index is taken from the whole current collection, not the page. For a paging
            // data source that collection is the window of the base page, which a rebind asks for
            // again, so the path stays correct under paging.
            int indexer = currentEntities.IndexOf(entity);

            if(entity != null)
            {
                if(String.IsNullOrEmpty(ReflectionPath))
                {
                    ViewState[ID + "_BasePageIndex"] = PageIndex;
                }
                // Restart paging
                PageIndex = 0;
                string reflectionPath = ReflectionPath;
                // The new path appends "[index].Relationship". For example, a null path with index
                // 3 and Orders gives "[3].Orders". A null string concatenates as empty.
                ReflectionPath = reflectionPath + "[" + indexer.ToString() + "]." + relativeName;
                CreateChildControls();
            }
        }

        /// <summary>
        /// The "Navigate up" button was pressed, Pop, Clear, Repeat
        /// </summary>
        private void navigateBack_Click(object sender, EventArgs e)
        {
            // If we have a path stack
            if(!String.IsNullOrEmpty(ReflectionPath))
            {
                // This pops the last "[index].Relationship" step. For example,
                // "[3].Orders[1].Lines" becomes "[3].Orders".
                int lastIndexer = ReflectionPath.LastIndexOf('[');
                // An index of 0 means only the first step is left, so the control returns to the
                // base collection and rebinds from the data source.
                if(lastIndexer > 0)
                {
                    // Restart paging
                    PageIndex = 0;
                    ReflectionPath = ReflectionPath.Substring(0, lastIndexer);
                }
                else
                {
                    ReflectionPath = null;
                    this.RequiresDataBinding = true;
                }

                CreateChildControls();
            }
        }

        private void PageButton_Command(object sender, CommandEventArgs e)
        {
            int index;
            if(Int32.TryParse(e.CommandArgument.ToString(), out index))
            {
                // Negative page indexes are ignored. There is no upper bound check here.
                if(index >= 0)
                {
                    PageIndex = index;
            
                    // Only fetch on paging for a page window of the base collection
                    if(CurrentEntities.Count <= PageSize)
                    {
                        this.RequiresDataBinding = true;
                    }
                    CreateChildControls();
                }
            }
        }

        #endregion
    }
}
