/*
 * Exercises the generated Shop entities against the example database. They are reached through
 * dynamic because the types come from the compiled Shop assembly. The tests cover the save, fetch,
 * update and delete cycle, fetching through a relationship and required-field validation. They
 * also cover equality by key across binary serialization, the can-rules and paging in the data
 * source view. Expected counts assume the example's twelve customers, with ids 1 to 12.
 */
using System;
using System.Collections;
using System.Linq;
using System.Web.UI;
using NBusiness.Data;
using NBusiness.Data.Web;
using Xunit;

namespace NBusiness.Tests
{
    public class EntityTests
    {
        public EntityTests()
        {
            // xUnit builds a new instance for every test, so Prepare runs before each one even
            // though the tests change rows.
            ShopExample.Prepare();
        }

        [Fact]
        public void SavesFetchesUpdatesAndDeletes()
        {
            dynamic customer = ShopExample.New("Customer");
            customer.Name = "Tim Berners-Lee";
            customer.Save();
            // Twelve customers already exist, so the auto key gives the new one id 13.
            Assert.Equal(13, customer.Id);

            dynamic customers = ShopExample.Fetch("CustomerCollection");
            Assert.Equal(13, customers.Count);
            // Index 12 is the thirteenth row, and the customer just saved is expected there.
            dynamic fetched = customers[12];
            Assert.Equal("Tim Berners-Lee", fetched.Name);

            fetched.Name = "Sir Tim";
            fetched.Save();
            Assert.Equal("Sir Tim", ShopExample.Fetch("CustomerCollection")[12].Name);

            // Delete only marks the entity; the row goes away at the next Save, which leaves
            // twelve.
            fetched.Delete();
            fetched.Save();
            Assert.Equal(12, ShopExample.Fetch("CustomerCollection").Count);
        }

        [Fact]
        public void FetchesByFieldThroughRelationship()
        {
            dynamic ada = ShopExample.Fetch("CustomerCollection")[0];
            dynamic orders = ada.Orders;
            Assert.Equal(2, orders.Count);
            Assert.Equal("Difference engine", orders[0].Product);
            Assert.Equal(120.50m, orders[0].Total);
            // The second customer has no orders, so the relationship yields an empty collection
            // rather than null.
            Assert.Equal(0, ShopExample.Fetch("CustomerCollection")[1].Orders.Count);
        }

        [Fact]
        public void RequiredFieldLeftEmptyIsABrokenRule()
        {
            dynamic customer = ShopExample.New("Customer");
            Assert.False(customer.IsValid);
            // A new customer's Name is empty, which breaks exactly one rule, the one on Name.
            ValidationRule rule = (ValidationRule)Assert.Single((IEnumerable)customer.BrokenRules);
            Assert.Equal("Name", rule.Field);

            customer.Name = "Ann";
            Assert.True(customer.IsValid);
        }

        [Fact]
        public void EqualsByKeyAcrossSerialization()
        {
            dynamic customers = ShopExample.Fetch("CustomerCollection");
            // The copy is a separate object, so these asserts pass only if Equals and GetHashCode
            // compare by key.
            object copy = ExceptionTests.RoundTrip((object)customers[2]);

            Assert.True(copy.Equals(customers[2]));
            Assert.Equal(customers[2].GetHashCode(), copy.GetHashCode());
            Assert.False(copy.Equals(customers[3]));
            // IndexOf through IEntityCollection finds the copy at index 2 by equality, not by
            // reference.
            Assert.Equal(2, ((IEntityCollection)customers).IndexOf((EntityBase)copy));
        }

        [Fact]
        public void CanRulesFollowTypeAndState()
        {
            dynamic fetched = ShopExample.Fetch("CustomerCollection")[0];
            dynamic created = ShopExample.New("Customer");
            Assert.True(fetched.CanUpdate() && fetched.CanDelete());
            Assert.False(created.CanUpdate() || created.CanDelete());
            fetched.Delete();
            Assert.False(fetched.CanUpdate() || fetched.CanDelete());

            Type customerType = ShopExample.Assembly.GetType("Shop.Customer");
            Assert.True(EntityBase.CanFetchEntity(customerType) && EntityBase.CanInsertEntity(customerType));
            // Neither EntityBase itself nor a type outside the entity hierarchy counts as
            // fetchable.
            Assert.False(EntityBase.CanFetchEntity(typeof(EntityBase)));
            Assert.False(EntityBase.CanFetchEntity(typeof(string)));
        }

        [Fact]
        public void DataSourceViewReturnsTheAskedWindow()
        {
            EntityDataSource dataSource = new EntityDataSource();
            dataSource.AssemblyName = "Shop";
            dataSource.TypeName = "Shop.CustomerCollection";

            // Starting at row 5 and taking at most 5 rows asks for the second page: ids 6 to 10 of
            // the twelve.
            DataSourceSelectArguments arguments = new DataSourceSelectArguments(5, 5);
            arguments.RetrieveTotalRowCount = true;
            IEnumerable window = null;
            ((IDataSource)dataSource).GetView("Default").Select(arguments, data => window = data);

            // The window keeps the collection type and holds only the rows asked for, while
            // TotalRowCount still reports all twelve.
            Assert.Equal("Shop.CustomerCollection", window.GetType().FullName);
            Assert.Equal(new[] { 6, 7, 8, 9, 10 }, window.Cast<dynamic>().Select(c => (int)c.Id));
            Assert.Equal(12, arguments.TotalRowCount);
        }
    }
}
