/*
 * Checks the EntityDataSource configuration dialog in design mode. A hand-made site marks the data
 * source as being designed and offers type discovery over the Shop example and the NBusiness data
 * assembly. The test opens the dialog with a current type name and reads its list box and its
 * selected type.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows.Forms;
using NBusiness.Data;
using NBusiness.Data.Web;
using NBusiness.Data.Web.Design;
using Xunit;

namespace NBusiness.Tests
{
    public class DesignerTests
    {
        /// <summary>
        /// The site that a designer host gives a control: it offers the types of the example.
        /// </summary>
        class Site : ISite, ITypeDiscoveryService
        {
            public IComponent Component { get; set; }
            public IContainer Container { get { return null; } }
            public bool DesignMode { get { return true; } }
            public string Name { get; set; }
            /// <summary>
            /// Only type discovery is offered; a request for any other service gets null.
            /// </summary>
            public object GetService(Type serviceType) { return serviceType == typeof(ITypeDiscoveryService) ? this : null; }
            public ICollection GetTypes(Type baseType, bool excludeGlobalTypes)
            {
                // Types are filtered only by whether baseType can be assigned from them, and
                // excludeGlobalTypes plays no part.
                return ShopExample.Assembly.GetTypes().Concat(typeof(EntityBase).Assembly.GetTypes()).Where(baseType.IsAssignableFrom).ToList();
            }
        }

        [Fact]
        public void ConfigurationListsCollectionTypesAndPreselectsTheCurrentOne()
        {
            EntityDataSource dataSource = new EntityDataSource();
            dataSource.Site = new Site { Component = dataSource };

            using (EntityDataSourceConfiguration dialog = new EntityDataSourceConfiguration(dataSource, "Shop.OrderCollection"))
            {
                // Showing the dialog creates its controls before the test looks them up.
                dialog.Show();
                ListBox list = dialog.Controls.OfType<ListBox>().Single();
                // Names are sorted before they are compared, so the order of the list's own items
                // does not matter.
                Assert.Equal(new[] { "Shop.CustomerCollection", "Shop.OrderCollection" }, list.Items.Cast<Type>().Select(t => t.FullName).OrderBy(n => n));
                Assert.Equal(ShopExample.Assembly.GetType("Shop.OrderCollection"), dialog.SelectedType);
                dialog.Close();
            }
        }
    }
}
