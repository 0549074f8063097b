<%@ Page Language="C#" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (string[] d in BLL.DeptName.Depts)
        {
            sb.AppendFormat("<tr data-id=\"{0}\" data-code=\"{1}\" data-name=\"{2}\" onclick=\"Pick(this)\"><td>{1}</td><td>{2}</td></tr>",
                HttpUtility.HtmlAttributeEncode(d[0]), HttpUtility.HtmlAttributeEncode(d[1]), HttpUtility.HtmlAttributeEncode(d[2]));
        }
        rows.Text = sb.ToString();
    }
</script>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>部门参照</title></head>
<body>
    <table id="lookup" border="1" cellspacing="0">
        <tr><th>编码</th><th>名称</th></tr>
        <asp:Literal ID="rows" runat="server" />
    </table>
    <script>
        // A row picked: hand its ID, code and name to the opener's Refer (R_ReturnValue of Refer_Control.js).
        function Pick(tr) {
            var w = window.parent !== window ? window.parent : window.opener;
            if (w && w.R_ReturnValue) w.R_ReturnValue(tr.getAttribute('data-id'), tr.getAttribute('data-code'), tr.getAttribute('data-name'));
        }
    </script>
</body>
</html>
