/*
 * Provides design-time support for a DataSourceControl by reading and writing the control's
 * TypeName and AssemblyName properties through reflection, with each PropertyInfo lookup cached
 * after first use. Initialize must run first, because it stores the control that every accessor
 * and Configure rely on. Configure shows a configuration dialog and writes the chosen type back
 * between changing and changed notifications, so the design host sees the edit. GetView builds a
 * single view lazily and returns it for every later request.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.UI;
using System.Web.UI.Design;

namespace NBusiness.Data.Web.Design {
    [ComVisible(false)]
    public class EntityDataSourceDesigner : DataSourceDesigner {
        /// <summary>
        /// Set only in Initialize; the TypeName and AssemblyName accessors and Configure
        /// dereference it without checks.
        /// </summary>
        DataSourceControl _control;
        PropertyInfo _typeNameProperty;
        PropertyInfo _assemblyNameProperty;
        EntityDesignerDataSourceView _view;

        public DataSourceControl Control {
            get {
                return _control;
            }
        }

        internal string TypeName {
            get {
                // The getter and setter share one cached PropertyInfo, so whichever runs first
                // performs the reflection lookup.
                if (_typeNameProperty == null)
                    _typeNameProperty = _control.GetType().GetProperty("TypeName");

                return (string) _typeNameProperty.GetValue(_control, null);
            }
            set {
                if (_typeNameProperty == null)
                    _typeNameProperty = _control.GetType().GetProperty("TypeName");

                _typeNameProperty.SetValue(_control, value, null);
            }
        }

        internal string AssemblyName {
            get {
                if (_assemblyNameProperty == null)
                    _assemblyNameProperty = _control.GetType().GetProperty("AssemblyName");

                return (string)_assemblyNameProperty.GetValue(_control, null);
            }
            set {
                if (_assemblyNameProperty == null)
                    _assemblyNameProperty = _control.GetType().GetProperty("AssemblyName");

                _assemblyNameProperty.SetValue(_control, value, null);
            }
        }

        public override void Initialize(IComponent component) {
            base.Initialize(component);
            _control = (DataSourceControl) component;
        }

        public override DesignerDataSourceView GetView(string viewName) {
            // The name from the first call is kept; later calls with any other name return that
            // same cached view.
            if (_view == null) {
                _view = new EntityDesignerDataSourceView(this, viewName);
            }
            return _view;
        }

        public override bool CanConfigure {
            get {
                return true;
            }
        }

        public override void Configure() {
            EntityDataSourceConfiguration configForm = new EntityDataSourceConfiguration(_control, TypeName);

            // A cancelled dialog or a null selection leaves both properties untouched and raises
            // no notifications.
            if (configForm.ShowDialog() == DialogResult.OK && configForm.SelectedType != null) {
                // The old values are read before assignment so the change notifications below can
                // report both the previous and the new value. The changing notifications go out
                // before the control's properties change.
                string oldAssemblyName = AssemblyName;
                string oldTypeName = TypeName;
                PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(_control);
                PropertyDescriptor propertyTypeName = properties.Find("TypeName", false);
                RaiseComponentChanging(propertyTypeName);
                PropertyDescriptor propertyAssemblyName = properties.Find("AssemblyName", false);
                RaiseComponentChanging(propertyAssemblyName);
                // The assembly's full display name is stored, and TypeName takes Type.ToString,
                // which gives the namespace-qualified type name.
                AssemblyName = configForm.SelectedType.Assembly.FullName;
                TypeName = configForm.SelectedType.ToString();
                // The new values are read back through the reflection getters rather than taken
                // from the selected type.
                RaiseComponentChanged(propertyTypeName, oldTypeName, TypeName);
                RaiseComponentChanged(propertyAssemblyName, oldAssemblyName, AssemblyName);
            }
        }

        public override string[] GetViewNames() {
            // Only one name is reported, matching the single view that GetView builds.
            return new string[] { "Default" };
        }

        public override void RefreshSchema(bool preferSilent) {
            // No schema is read here; the method only raises SchemaRefreshed, so preferSilent has
            // no effect.
            OnSchemaRefreshed(EventArgs.Empty);
        }

        public override bool CanRefreshSchema {
            get { return true; }
        }

        public override bool AllowResize {
            get {
                return false;
            }
        }
    }
}
