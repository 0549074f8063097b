<%@ Page Language="C#" %>
<%@ Register Assembly="CALMENO.UI" Namespace="CALMENO.UI" TagPrefix="CALMENO" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="CALMENO.UI" %>
<%@ Import Namespace="CALMENO.Utility" %>
<script runat="server">
    static TCols Col(string name, string field, TableColumnsType type)
    {
        TCols c = new TCols();
        c.ColumnsName = name;
        c.DataField = field;
        c.ColumnsType = type;
        c.HeadWidth = 120;
        return c;
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        // Input mode: text, dropdown, checkbox columns, a sum column
        DataTable dt = new DataTable();
        dt.Columns.Add("Name", typeof(string));
        dt.Columns.Add("Unit", typeof(string));
        dt.Columns.Add("Qty", typeof(decimal));
        dt.Columns.Add("Done", typeof(bool));
        dt.Rows.Add("螺丝", "个", 12.5m, true);
        dt.Rows.Add("螺母", "盒", 7m, false);
        dt.Rows.Add("垫片", "个", 30m, true);
        tbInput.ColumnsList.Add(Col("品名", "Name", TableColumnsType.General));
        tbInput.ColumnsList.Add(Col("单位", "Unit", TableColumnsType.DropDownList));
        TCols qty = Col("数量", "Qty", TableColumnsType.General);
        qty.SumCol = true;
        qty.CellTextAlign = Align.Right;
        tbInput.ColumnsList.Add(qty);
        TCols done = Col("完成", "Done", TableColumnsType.CheckBox);
        done.ShowSelectAll = true;
        tbInput.ColumnsList.Add(done);
        tbInput.ShowSumCol = TableSumColPos.Bottom;
        tbInput.DataSource = dt;
        tbInput.DataBind();

        // Page mode: 25 rows, 10 a page, sortable
        DataTable list = new DataTable();
        list.Columns.Add("Code", typeof(string));
        list.Columns.Add("Title", typeof(string));
        list.Columns.Add("Amount", typeof(int));
        for (int i = 1; i <= 25; i++)
            list.Rows.Add("A" + i.ToString("000"), "单据" + i, i * 10);
        tbList.TableLoadType = TableType.Page;
        tbList.PageSize = 10;
        tbList.InitSize = 10;
        tbList.AllowSort = true;
        tbList.ColumnsList.Add(Col("编号", "Code", TableColumnsType.None));
        tbList.ColumnsList.Add(Col("标题", "Title", TableColumnsType.None));
        tbList.ColumnsList.Add(Col("金额", "Amount", TableColumnsType.None));
        tbList.DataSource = list;
        tbList.DataBind();
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>CALMENO.UI example</title>
</head>
<body>
    <form id="form1" runat="server">
        <h3>Table (Input)</h3>
        <CALMENO:Table ID="tbInput" runat="server" Height="160px" />
        <h3>Table (Page)</h3>
        <CALMENO:Table ID="tbList" runat="server" Height="260px" />
        <h3>Refer</h3>
        部门：<CALMENO:Refer ID="rfDept" runat="server" Path="Lookup.aspx" Class_Name="DeptName" ShowRefer="true" Width="200px" />
        <h3>Windows</h3>
        <input type="button" id="btnWin" value="打开窗口" onclick="Windows_Show('win1');" />
        <div id="win1" style="position: absolute; left: 300px; top: 200px; width: 240px; border: 1px solid #888; background: #fff;">
            <div id="win1Title" style="background: #ddd; padding: 4px;">窗口（拖动此处）</div>
            <div style="padding: 8px;">弹出窗口内容</div>
            <input type="button" id="win1Close" value="关闭" onclick="Windows_Close('win1');" />
        </div>
        <CALMENO:Windows ID="Windows1" runat="server" WindowsID="win1" DragControlID="win1Title" />
    </form>
    <CALMENO:PopRefer ID="PopRefer1" runat="server" />
</body>
</html>
