/*
 * Drives the Scaffolding web control against the Shop example with no web server. Each test builds
 * a page in code holding an EntityDataSource and a scaffolding paged five at a time. It raises the
 * postback event of a link button found by its text, then binds as the page would before
 * rendering. It compares the rendered table, reduced to text rows. Line and LineCollection add an
 * entity with a two-column key and a leading non-column property to test editing by full key. The
 * expected rows assume the twelve prepared customers and the two orders of the first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using NBusiness.Data;
using NBusiness.Data.Web;
using Xunit;

namespace NBusiness.Tests
{
    /// <summary>
    /// An order line: a key of two columns, and a public property that is no column before the columns.
    /// </summary>
    [Serializable]
    public class Line : EntityBase
    {
        /// <summary>
        /// Title carries no Bindable attribute and comes first; the expected rows show it never
        /// becomes a column.
        /// </summary>
        public string Title { get { return Product + " " + Number; } }
        /// <summary>
        /// DataObjectField(true) marks both OrderId and Number as primary key columns, so together
        /// they make up the key.
        /// </summary>
        [Bindable(true), DataObjectField(true)] public int OrderId { get; set; }
        [Bindable(true), DataObjectField(true)] public int Number { get; set; }
        [Bindable(true)] public string Product { get; set; }
    }

    [Serializable]
    public class LineCollection : EntityCollection<Line>
    {
    }

    public class ScaffoldingTests
    {
        /// <summary>
        /// Gives the test the step that the page runs before rendering: binding when asked to.
        /// </summary>
        class PageScaffolding : Scaffolding
        {
            /// <summary>
            /// Exposes the inherited EnsureDataBound so Click can rebind after an event, as the
            /// page does before rendering.
            /// </summary>
            public void BindIfAsked()
            {
                EnsureDataBound();
            }
        }

        /// <summary>
        /// Every call to Show replaces this, and all the helpers act on the latest one.
        /// </summary>
        PageScaffolding _scaffolding;

        /// <summary>
        /// The example page (example/Web/Default.aspx) built in code, bound as on its first request.
        /// </summary>
        public ScaffoldingTests()
        {
            // Prepare runs before each test because the tests add, edit and delete rows.
            ShopExample.Prepare();
            Show("Shop", "Shop.CustomerCollection");
        }

        /// <summary>
        /// Binds a new scaffolding to an EntityDataSource of the type or, without a type name, to the
        /// collection given as its DataSource.
        /// </summary>
        void Show(string assemblyName, string typeName, object collection = null)
        {
            Page page = ShopExample.NewPage();
            page.EnableEventValidation = false;
            _scaffolding = new PageScaffolding();
            _scaffolding.ID = "Scaffolding";
            _scaffolding.AllowPaging = true;
            _scaffolding.PageSize = 5;
            if (typeName != null)
            {
                EntityDataSource dataSource = new EntityDataSource();
                dataSource.ID = "Entities";
                dataSource.AssemblyName = assemblyName;
                dataSource.TypeName = typeName;
                page.Controls.Add(dataSource);
                _scaffolding.DataSourceID = "Entities";
            }
            // This is set even when a data source ID is set. With no type name, the scaffolding
            // binds the given collection instead.
            _scaffolding.DataSource = collection;
            page.Controls.Add(_scaffolding);
            _scaffolding.DataBind();
        }

        static IEnumerable<Control> All(Control control)
        {
            // Walks depth-first, each control before its children, so ElementAt counts buttons in
            // control-tree order.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        void Click(string text, int index = 0)
        {
            // index counts matches of the same text, e.g. Click("Edit", 1) picks the second Edit
            // link, on the second data row.
            IPostBackEventHandler button = All(_scaffolding).OfType<LinkButton>().Where(b => b.Text == text).ElementAt(index);
            // The event is raised on the button itself, with no request.
            button.RaisePostBackEvent("");
            // Binding after the event lets the control show the state the event left behind.
            _scaffolding.BindIfAsked();
        }

        /// <summary>
        /// The rendered text of each table row, cells joined by "|", links in [brackets], text boxes in {braces}.
        /// </summary>
        string[] Rows()
        {
            StringWriter writer = new StringWriter();
            _scaffolding.RenderControl(new HtmlTextWriter(writer));
            // Links become [text] and inputs become {value} or {} before tags are stripped, so
            // Rows keeps them while other markup is dropped.
            string html = Regex.Replace(writer.ToString(), "<a [^>]*>([^<]*)</a>", "[$1]");
            html = Regex.Replace(html, "<input [^>]*value=\"([^\"]*)\"[^>]*>", "{$1}");
            html = Regex.Replace(html, "<input [^>]*>", "{}");
            // Lazy .*? with Singleline keeps each match inside one row or cell, even across line
            // breaks.
            return Regex.Matches(html, "<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline).Cast<Match>()
                .Select(row => String.Join("|", Regex.Matches(row.Groups[1].Value, "<td[^>]*>(.*?)</td>", RegexOptions.Singleline)
                    .Cast<Match>().Select(cell => Regex.Replace(cell.Groups[1].Value, "<[^>]+>", "").Trim())))
                .ToArray();
        }

        [Fact]
        public void RendersFieldsRowsAddRowAndPager()
        {
            // The first page holds the header, five customers and the add row, whose Id cell is
            // empty and whose Name is a box. The pager follows, with the current page not linked.
            Assert.Equal(new[]
            {
                "Id|Name",
                "1|Ada Lovelace|[Orders]|[Edit]|[Delete]",
                "2|Alan Turing|[Orders]|[Edit]|[Delete]",
                "3|Grace Hopper|[Orders]|[Edit]|[Delete]",
                "4|Edsger Dijkstra|[Orders]|[Edit]|[Delete]",
                "5|Donald Knuth|[Orders]|[Edit]|[Delete]",
                "|{}|[Add]",
                "1|[2]|[3]",
            }, Rows());
        }

        [Fact]
        public void PagerFetchesTheWindowOfEachPage()
        {
            // Page 2 starts at id 6.
            Click("2");
            Assert.Equal("6|Barbara Liskov|[Orders]|[Edit]|[Delete]", Rows()[1]);
            Assert.Equal("[1]|2|[3]", Rows().Last());
            Click("3");
            // The last page holds the remaining two of the twelve, ids 11 and 12.
            Assert.Equal(new[] { "Id|Name", "11|Dennis Ritchie|[Orders]|[Edit]|[Delete]", "12|Margaret Hamilton|[Orders]|[Edit]|[Delete]", "|{}|[Add]", "[1]|[2]|3" }, Rows());
            Click("1");
            Assert.Equal("1|Ada Lovelace|[Orders]|[Edit]|[Delete]", Rows()[1]);
        }

        [Fact]
        public void EditUpdatesAndCancelLeavesTheEntity()
        {
            Click("Edit", 1);
            // Row 0 is the header, so Rows()[2] is Alan Turing's row.
            Assert.Equal("2|{Alan Turing}|[Orders]|[Update]|[Cancel]", Rows()[2]);
            All(_scaffolding).OfType<TextBox>().First().Text = "Alan M. Turing";
            Click("Update");
            Assert.Equal("2|Alan M. Turing|[Orders]|[Edit]|[Delete]", Rows()[2]);
            // The update reaches the database; index 1 is the second customer.
            Assert.Equal("Alan M. Turing", ShopExample.Fetch("CustomerCollection")[1].Name);

            Click("Edit", 2);
            Click("Cancel");
            Assert.Equal("3|Grace Hopper|[Orders]|[Edit]|[Delete]", Rows()[3]);
        }

        [Fact]
        public void AddSavesOrShowsWhatIsWrong()
        {
            Click("Add");
            // With an empty Name the add is refused and a message naming the broken field takes
            // the top row. Nothing is inserted, so the count stays twelve.
            Assert.Equal("* A value is required : Name", Rows()[0]);
            Assert.Equal(12, ShopExample.Fetch("CustomerCollection").Count);

            All(_scaffolding).OfType<TextBox>().Last().Text = "Tim Berners-Lee";
            Click("Add");
            Assert.Equal("Tim Berners-Lee", ShopExample.Fetch("CustomerCollection")[12].Name);
            Assert.Equal(13, ShopExample.Fetch("CustomerCollection")[12].Id);

            // The first Orders link is Ada's, since the new customer lands on the last page.
            Click("Orders");
            TextBox[] boxes = All(_scaffolding).OfType<TextBox>().ToArray();
            boxes[0].Text = "1";
            boxes[1].Text = "Lamp";
            // 'cheap' does not convert for Total, so the add is refused and that cell gets the
            // error color; Ada still has two orders.
            boxes[2].Text = "cheap";
            Click("Add");
            Assert.Equal(System.Drawing.Color.FromArgb(253, 186, 186), ((TableCell)boxes[2].Parent).BackColor);
            Assert.Equal(2, ShopExample.Fetch("CustomerCollection")[0].Orders.Count);
        }

        [Fact]
        public void DrillsIntoARelationshipAndBack()
        {
            Click("Orders");
            // The top row names the path from the first customer, [0].Orders, with a Back link.
            // The add row leaves the Id cell empty and offers boxes for the other three columns.
            Assert.Equal(new[]
            {
                "Showing:|[0].Orders|[Back]",
                "Id|CustomerId|Product|Total",
                "1|1|Difference engine|120.5|[Edit]|[Delete]",
                "2|1|Punched cards|9.95|[Edit]|[Delete]",
                "|{}|{}|{}|[Add]",
            }, Rows());
            Click("Back");
            Assert.Equal("1|Ada Lovelace|[Orders]|[Edit]|[Delete]", Rows()[1]);
        }

        [Fact]
        public void AddInADrillDownFromALaterPageKeepsItsEntity()
        {
            // On page 2 the first Orders link belongs to customer 6, so the new order must be
            // saved with that customer. It gets id 4 and is the only order listed.
            Click("2");
            Click("Orders");
            TextBox[] boxes = All(_scaffolding).OfType<TextBox>().ToArray();
            boxes[0].Text = "6";
            boxes[1].Text = "Liskov book";
            boxes[2].Text = "30";
            Click("Add");
            Assert.Equal(new[] { "4|6|Liskov book|30|[Edit]|[Delete]", "|{}|{}|{}|[Add]" }, Rows().Skip(2));
        }

        [Fact]
        public void BoundWithoutAnEntityDataSourcePagesInMemory()
        {
            // Without a type name the scaffolding pages the fetched collection in memory. It
            // cannot add, so a message takes the place of the add row and the first row renders
            // empty.
            Show(null, null, ShopExample.Fetch("CustomerCollection"));
            Assert.Equal("1|[2]|[3]", Rows().Last());
            Click("3");
            Assert.Equal(new[] { "", "11|Dennis Ritchie|[Orders]|[Edit]|[Delete]", "12|Margaret Hamilton|[Orders]|[Edit]|[Delete]", "Items of this type cannot be added.", "[1]|[2]|3" }, Rows());
        }

        [Fact]
        public void EditFindsTheEntityByAllItsKeysAndUpdatesItsColumns()
        {
            // Adds a Line table with a two-column key. Rows share OrderId 1 and Number 1, so an
            // edit must match both key columns to find its row.
            ShopExample.Prepare(@"
                CREATE TABLE [Line] ([OrderId] INTEGER, [Number] INTEGER, [Product] TEXT, PRIMARY KEY ([OrderId], [Number]));
                INSERT INTO [Line] VALUES (1, 1, 'Gear'), (1, 2, 'Axle'), (2, 1, 'Crank');");
            Show("NBusiness.Tests", "NBusiness.Tests.LineCollection");
            Click("Edit");
            // Only the first row is in edit mode, and only Product gets a box; both key columns
            // stay as text.
            Assert.Equal(new[] { "1|1|{Gear}|[Update]|[Cancel]", "1|2|Axle|[Edit]|[Delete]", "2|1|Crank|[Edit]|[Delete]" }, Rows().Skip(1).Take(3));
            All(_scaffolding).OfType<TextBox>().First().Text = "Cog";
            Click("Update");
            Assert.Equal("1|1|Cog|[Edit]|[Delete]", Rows()[1]);
        }

        [Fact]
        public void UpdateWithAValueThatDoesNotConvertSavesNothing()
        {
            Click("Orders");
            Click("Edit");
            TextBox[] boxes = All(_scaffolding).OfType<TextBox>().ToArray();
            // 99999999999 is beyond the range of int, so the CustomerId box fails to convert.
            boxes[0].Text = "99999999999";
            boxes[1].Text = "Analytical engine";
            Click("Update");
            Assert.Equal(System.Drawing.Color.FromArgb(253, 186, 186), ((TableCell)boxes[0].Parent).BackColor);
            // The Product change was part of the same update, so it is not saved either.
            Assert.Equal("Difference engine", ShopExample.Fetch("CustomerCollection")[0].Orders[0].Product);
        }

        [Fact]
        public void DeleteRemovesTheRow()
        {
            // Deleting the second row removes Alan Turing, so Grace Hopper moves up to row 2 and
            // eleven customers remain.
            Click("Delete", 1);
            Assert.Equal("3|Grace Hopper|[Orders]|[Edit]|[Delete]", Rows()[2]);
            Assert.Equal(11, ShopExample.Fetch("CustomerCollection").Count);
        }
    }
}
