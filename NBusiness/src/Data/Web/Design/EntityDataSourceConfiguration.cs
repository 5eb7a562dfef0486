using System;
using System.ComponentModel.Design;
using System.Web.UI;
using System.Windows.Forms;

namespace NBusiness.Data.Web.Design {
    /// <summary>
    /// A dialog that lists the entity collection types that the control's site offers, to choose
    /// the one the data source fetches.
    /// </summary>
    public class EntityDataSourceConfiguration : Form {
        ListBox _types = new ListBox();

        /// <param name="control">The data source; its site offers the types.</param>
        /// <param name="typeName">The type selected now, preselected in the list.</param>
        public EntityDataSourceConfiguration(DataSourceControl control, string typeName) {
            Text = "Configure Entity Data Source";
            _types.Dock = DockStyle.Fill;

            ITypeDiscoveryService discovery = control.Site == null ? null :
                (ITypeDiscoveryService)control.Site.GetService(typeof(ITypeDiscoveryService));
            if (discovery != null) {
                foreach (Type type in discovery.GetTypes(typeof(IEntityCollection), false)) {
                    if (!type.IsAbstract && !type.ContainsGenericParameters) {
                        _types.Items.Add(type);
                        if (type.ToString() == typeName)
                            _types.SelectedItem = type;
                    }
                }
            }

            Button ok = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = ok;
            CancelButton = cancel;

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.AutoSize = true;
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            Controls.Add(_types);
            Controls.Add(buttons);
        }

        /// <summary>
        /// The chosen collection type, or null when none is selected.
        /// </summary>
        public Type SelectedType {
            get { return _types.SelectedItem as Type; }
        }
    }
}
