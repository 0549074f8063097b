/*
 * Drives the CALMENO.UI Table control through PageHost in input and paged list modes and checks
 * its HTML by substring and regex. Paged tables store their rows under a cache id printed in the
 * markup; CacheId pulls it out so later calls to GetHTMLForAjax, GetHTMLSortForAjax,
 * UpdateCacheTime and ReadTableXML work on that cached data after the page is gone. Items gives
 * three goods rows for input mode and List(n) gives n coded rows for list mode. Codes reads back
 * which list rows were rendered, in page order.
 */
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using CALMENO.Utility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CALMENO.UI.Tests
{
    public class TableTests
    {
        static TCols Col(string name, string field, TableColumnsType type)
        {
            return new TCols { ColumnsName = name, DataField = field, ColumnsType = type };
        }

        /// <summary>
        /// Qty sums to 12.5 + 7 + 30 = 49.5 and Price averages (2 + 3 + 5.5) / 3 = 3.5, the figures
        /// the sum row test expects.
        /// </summary>
        static DataTable Items()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Unit", typeof(string));
            dt.Columns.Add("Qty", typeof(decimal));
            dt.Columns.Add("Done", typeof(bool));
            dt.Columns.Add("Price", typeof(decimal));
            dt.Rows.Add("螺丝", "个", 12.5m, true, 2m);
            dt.Rows.Add("螺母", "盒", 7m, false, 3m);
            dt.Rows.Add("垫片", "个", 30m, true, 5.5m);
            return dt;
        }

        /// <summary>
        /// Row i gets code "A" plus i padded to three digits and Amount i * 10, so A007 has 70.
        /// </summary>
        static DataTable List(int n)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Code", typeof(string));
            dt.Columns.Add("Amount", typeof(int));
            for (int i = 1; i <= n; i++) dt.Rows.Add("A" + i.ToString("000"), i * 10);
            return dt;
        }

        /// <summary>An input-mode table of Items(), set up further by setup before DataBind.</summary>
        static string InputPage(Action<Table> setup)
        {
            return PageHost.Render((page, form) =>
            {
                Table t = new Table { ID = "tin" };
                form.Controls.Add(t);
                t.ColumnsList.Add(Col("品名", "Name", TableColumnsType.General));
                t.ColumnsList.Add(Col("单位", "Unit", TableColumnsType.DropDownList));
                t.ColumnsList.Add(new TCols { ColumnsName = "数量", DataField = "Qty", SumCol = true });
                t.ColumnsList.Add(Col("完成", "Done", TableColumnsType.CheckBox));
                // setup runs before DataSource and DataBind, so the columns and handlers it adds
                // take part in the binding.
                setup(t);
                t.DataSource = Items();
                t.DataBind();
            });
        }

        static string ListPage(int rows)
        {
            return PageHost.Render((page, form) => AddList(form, rows, "tl"));
        }

        static void AddList(System.Web.UI.Control form, int rows, string id)
        {
            // Page mode with ten rows per page; 25 rows make three pages, numbered 0 to 2 by the
            // Ajax calls below.
            Table t = new Table { ID = id, TableLoadType = TableType.Page, PageSize = 10, InitSize = 10 };
            form.Controls.Add(t);
            t.ColumnsList.Add(Col("编号", "Code", TableColumnsType.None));
            t.ColumnsList.Add(Col("金额", "Amount", TableColumnsType.None));
            t.DataSource = List(rows);
            t.DataBind();
        }

        static string CacheId(string html)
        {
            // Takes the first CacheID attribute only; with no match the group value is the empty
            // string.
            return Regex.Match(html, "CacheID=\"([^\"]+)\"").Groups[1].Value;
        }

        static string[] Codes(string html)
        {
            // Only cells whose whole text is A and three digits count, so cells that carry more
            // text are not collected.
            MatchCollection m = Regex.Matches(html, ">(A\\d{3})</td>");
            string[] codes = new string[m.Count];
            for (int i = 0; i < m.Count; i++) codes[i] = m[i].Groups[1].Value;
            return codes;
        }

        [Fact]
        public void InputMode_RendersRowsAsEditableCellsWithTemplateRow()
        {
            string html = InputPage(t => { });
            Assert.Contains("value=\"螺丝\"", html);
            // The expected ids put the first item in row 3 and Unit and Done in columns 2 and 4,
            // so row 4 is 螺母, whose Done is false and must be unchecked.
            Assert.Matches("<select [^>]*id=\"tin__td__3__2\"", html);
            Assert.Matches("type=\"checkbox\"[^>]*id=\"tin__td__3__4\" checked=\"checked\"", html);
            Assert.DoesNotMatch("id=\"tin__td__4__4\" checked", html);
            Assert.Contains("value=\"3\" readonly", html);
            Assert.Contains("value=\"##No##\"", html);
            // Without ShowSumCol no total row is drawn, even though Qty is marked SumCol.
            Assert.DoesNotContain("合计/平均", html);
        }

        [Fact]
        public void SumRow_ShowsSumAndAverageBelowRows()
        {
            string html = InputPage(t =>
            {
                t.ColumnsList.Add(new TCols { ColumnsName = "单价", DataField = "Price", AvaCol = true });
                t.ShowSumCol = TableSumColPos.Bottom;
            });
            // Qty gives 49.5 and the added Price column averages to 3.5, as traced at Items.
            Assert.Contains("value=\"合计/平均\"", html);
            Assert.Matches("title=\"汇总\"><input type=\"text\" value=\"49.5\"", html);
            Assert.Matches("title=\"平均\"><input type=\"text\" value=\"3.5\"", html);
        }

        [Fact]
        public void PageMode_ShowsFirstPagePagerFooterAndKeepsCacheAlive()
        {
            string html = ListPage(25);
            // 25 rows at ten per page show A001 to A010 first; the footer reads rows 1 to 10 of
            // 25.
            Assert.Equal(new[] { "A001", "A002", "A003", "A004", "A005", "A006", "A007", "A008", "A009", "A010" }, Codes(html));
            Assert.Contains("显示 1 - 10条，共 25 条", html);
            Assert.Contains("T_LoadPage(&#39;tl&#39;,1)", html);
            // Replacing raw apostrophes with &#39; lets the check pass whether the sort call was
            // encoded or not.
            Assert.Contains("T_LoadSort(&#39;tl&#39;,&#39;Amount&#39;,0)", html.Replace("'", "&#39;"));
            string cid = CacheId(html);
            Assert.Contains("T_UpdateCacheTime('" + cid + "')", html);
            Assert.Contains("CALMENO.Utility.DataCache = {", html);
            // The cache id just issued can be refreshed, while an unknown id reports false.
            Assert.True(new DataCache().UpdateCacheTime(cid));
            Assert.False(new DataCache().UpdateCacheTime("nope"));
        }

        [Fact]
        public void GetHTMLForAjax_RebuildsTheRequestedPageFromTheCache()
        {
            string cid = CacheId(ListPage(25));
            // The result holds the HTML, an error text that is empty on success, and the table id;
            // page index 1 is the second page, rows 11 to 20.
            object[] second = new Table().GetHTMLForAjax(cid, 1);
            Assert.Equal("", second[1]);
            Assert.Equal("tl", second[2]);
            Assert.Equal(new[] { "A011", "A012", "A013", "A014", "A015", "A016", "A017", "A018", "A019", "A020" }, Codes((string)second[0]));
            Assert.Contains("显示 11 - 20条，共 25 条", (string)second[0]);
            // the cache keeps every row: asking again gives the same page
            Assert.Equal(second[0], new Table().GetHTMLForAjax(cid, 1)[0]);
            // past the end: the last page
            Assert.Equal(new[] { "A021", "A022", "A023", "A024", "A025" }, Codes((string)new Table().GetHTMLForAjax(cid, 9)[0]));
        }

        [Fact]
        public void GetHTMLSortForAjax_SortsTheCachedRows()
        {
            string cid = CacheId(ListPage(25));
            // Sorting by Amount descending puts 250 first, so page 0 runs from A025 down to A016.
            object[] sorted = new Table().GetHTMLSortForAjax(cid, 0, "Amount DESC");
            Assert.Equal(new[] { "A025", "A024", "A023", "A022", "A021", "A020", "A019", "A018", "A017", "A016" }, Codes((string)sorted[0]));
        }

        [Fact]
        public void GetHTMLForAjax_UnknownCacheGivesTheError()
        {
            object[] r = new Table().GetHTMLForAjax("no-such-cache", 1);
            // An unknown cache gives empty HTML and a non-empty error text.
            Assert.Equal("", r[0]);
            Assert.NotEqual("", r[1]);
        }

        [Fact]
        public void TwoListTables_EachKeepsItsCacheAlive()
        {
            string html = PageHost.Render((page, form) => { AddList(form, 12, "ta"); AddList(form, 12, "tb"); });
            // Each table registers its own keep-alive call, so two tables give two calls.
            Assert.Equal(2, Regex.Matches(html, "T_UpdateCacheTime\\('[^']+'\\)").Count);
        }

        [Fact]
        public void TableFromXmlAndJson_RendersTheDefinedColumns()
        {
            // The column definition saved with a three-row list table is read back as XML and
            // reused; the JSON rows supply the same Code and Amount fields.
            string xml = new DataCache().ReadTableXML(CacheId(ListPage(3)));
            JArray rows = JArray.Parse("[{\"Code\":\"A101\",\"Amount\":5},{\"Code\":\"A102\",\"Amount\":6}]");
            string html = PageHost.Render((page, form) =>
            {
                Table t = new Table(xml);
                form.Controls.Add(t);
                t.DataSource = rows;
                t.DataBind();
            });
            Assert.Equal(new[] { "A101", "A102" }, Codes(html));
            Assert.Contains("共 2 条", html);
        }

        [Fact]
        public void TableXMLFile_LoadsTheColumnsFromTheFile()
        {
            string file = Path.GetTempFileName();
            // The same XML written to a temporary file stands in for a table definition file; the
            // file is deleted once the page has rendered.
            File.WriteAllText(file, new DataCache().ReadTableXML(CacheId(ListPage(3))));
            string html = PageHost.Render((page, form) =>
            {
                Table t = new Table { TableXMLFile = file };
                form.Controls.Add(t);
                t.DataSource = List(2);
                t.DataBind();
            });
            File.Delete(file);
            Assert.Equal(new[] { "A001", "A002" }, Codes(html));
        }

        [Fact]
        public void TableRowDataBind_ChangesOnlyTheRowItIsGiven()
        {
            string html = InputPage(t => t.TableRowDataBind += (s, e) =>
            {
                // The handler is called for every row but alters only the 螺母 row, which renders as
                // tr 4.
                if (e.Row.Cols["品名"].Text != "螺母") return;
                e.Row.BGColor = "#ff0000";
                e.Row.Cols["品名"].ReadOnly = true;
            });
            Assert.Matches("id=\"tin__tr__4\"[^>]*bc=\"#ff0000\"[^>]*style=\"background-color:#ff0000;\"", html);
            Assert.DoesNotMatch("id=\"tin__tr__5\"[^>]*background-color", html);
            Assert.Matches("value=\"螺母\"[^>]*readonly", html);
            Assert.DoesNotMatch("value=\"(螺丝|垫片)\"[^>]*readonly", html);
        }

        [Fact]
        public void TwoPartDataField_BindsAndRendersItsRows()
        {
            string html = PageHost.Render((page, form) =>
            {
                Table t = new Table { ID = "tl", TableLoadType = TableType.Page, PageSize = 10 };
                form.Controls.Add(t);
                // A DataField with a "|" must not stop binding; two codes, not four, come back, so
                // the two-part cell's text is never a bare code.
                t.ColumnsList.Add(Col("编号金额", "Code|Amount", TableColumnsType.None));
                t.ColumnsList.Add(Col("编号", "Code", TableColumnsType.None));
                t.DataSource = List(2);
                t.DataBind();
            });
            Assert.Equal(new[] { "A001", "A002" }, Codes(html));
        }

        [Fact]
        public void ListAndPhoneCells_ShowMarkupInTheDataAsText()
        {
            DataTable dt = List(1);
            dt.Rows[0]["Code"] = "<b>A&B</b>";
            string html = PageHost.Render((page, form) =>
            {
                Table list = new Table { ID = "tl", TableLoadType = TableType.Page };
                Table phone = new Table { ID = "tp", TableLoadType = TableType.Page, DisplayPhone = true, DisplayFormat_Phone = "<i>$Code$</i>" };
                form.Controls.Add(list);
                form.Controls.Add(phone);
                list.ColumnsList.Add(Col("编号", "Code", TableColumnsType.None));
                phone.ColumnsList.Add(new TCols { ColumnsName = "编号", DataField = "Code", PhoneReturn = true });
                list.DataSource = dt;
                phone.DataSource = dt;
                list.DataBind();
                phone.DataBind();
            });
            // The list cell, the phone format's $Code$ and the phone attribute all carry the data
            // encoded; the attribute form leaves ">" as it is, and no raw "<b>A" may appear
            // anywhere.
            Assert.Contains("class=\"t_i\">&lt;b&gt;A&amp;B&lt;/b&gt;</td>", html);
            Assert.Contains("<i>&lt;b&gt;A&amp;B&lt;/b&gt;</i>", html);
            Assert.Contains("编号=\"&lt;b>A&amp;B&lt;/b>\"", html);
            Assert.DoesNotContain("<b>A", html);
        }

        [Fact]
        public void TColsDesigner_ConvertsANameAndKeepsSumAndAverage()
        {
            // The type converter builds a column from its name alone, as a designer would when a
            // string is typed in.
            TCols col = (TCols)System.ComponentModel.TypeDescriptor.GetConverter(typeof(TCols)).ConvertFrom("数量");
            Assert.Equal("数量", col.ColumnsName);
            col.SumCol = col.AvaCol = true;
            System.ComponentModel.PropertyDescriptorCollection props = System.ComponentModel.TypeDescriptor.GetProperties(col);
            // Both flags count as changed from their defaults once true, so a designer keeps them
            // when saving.
            Assert.True(props["SumCol"].ShouldSerializeValue(col));
            Assert.True(props["AvaCol"].ShouldSerializeValue(col));
        }

        [Fact]
        public void RoundPro_KeepsTheSignOfANegativeFraction()
        {
            // Rounding to one digit keeps the minus sign: -0.56 gives -0.6 rather than 0.6, and
            // -1.56 gives -1.6.
            Assert.Equal(-0.6m, new Table().RoundPro(-0.56m, 1));
            Assert.Equal(-1.6m, new Table().RoundPro(-1.56m, 1));
        }

        [Fact]
        public void Unregistered_ShowsTheNoticeAndSkipsReferCellsAndFormatting()
        {
            string html = InputPage(t =>
            {
                // ColumnsList[2] is the Qty column; asking for zero digits would show 13 if
                // formatting ran, and the expectation of 12.5 shows it is skipped when
                // unregistered.
                t.ColumnsList.Add(new TCols { ColumnsName = "部门", DataField = "Name", ColumnsType = TableColumnsType.Refer, NCheck = true, ShowNeedInput = true });
                ((TCols)t.ColumnsList[2]).ColDataType = DataFieldType.Number;
                ((TCols)t.ColumnsList[2]).ColDigits = 0;
            });
            Assert.Contains("<div class=\".t_reginfo\" style=\"color:red;\">" + new License().RegHtml + "</div>", html);
            Assert.DoesNotContain("R_ShowWindow", html);
            // the required mark in both header rows, the fixed one and the one in the grid
            Assert.Equal(2, Regex.Matches(html, "<span style=\"color:Red;\">\\*</span>").Count);
            Assert.Contains("value=\"12.5\"", html);
        }
    }
}
