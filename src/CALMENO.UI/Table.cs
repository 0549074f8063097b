/*
 * Renders a grid control from a DataTable and a list of column definitions. It works either as an
 * editable input grid or as a browse list, which is shown whole, paged, or loaded in chunks.
 * Settings come from markup or from an XML definition read by CreateTableFromXML, and CreateXML
 * writes them back in the same shape, so a later Ajax request can rebuild an equivalent control
 * from its cache entry. DataBind appends a summary row to the data and, outside Input mode, caches
 * the data and definition under a fresh GUID. It then calls GetBillContentForTable, which runs
 * SetColDataType, SetHeader, CreateTemplateCol and ReadData in that order; only after that can
 * CreatePageTable show the range text ReadData produced. Each row goes through CreateTableRow or
 * CreateTableRow_Phone, which formats values, raises TableRowDataBind, applies colour conditions
 * and creates the input control each column type calls for.
 */
using Ajax;
using CALMENO.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml;


namespace CALMENO.UI
{
    /// <summary>
    /// ParseChildren with ColumnsList as the default property means column elements nested in the
    /// control's markup are added to ColumnsList rather than treated as child controls; at run time
    /// the grid's own child controls are only built by DataBind.
    /// </summary>
    [DefaultProperty("ColumnsList"),
        ToolboxData("<{0}:Table runat=server></{0}:Table>"),
        ParseChildren(true,"ColumnsList")]
    public class Table : CompositeControl
    {
        /// <summary>
        /// Column definitions in display order. SetColDataType, SetHeader and CreateTableRow change
        /// fields on these same TCols objects (DataType, and ColumnsType in browse modes), so those
        /// changes remain for any later render of this instance.
        /// </summary>
        private ArrayList _arrColumnsList; // 列集合
        /// <summary>
        /// Backing store for Cols; filled on first access and not rebuilt when ColumnsList changes
        /// afterwards.
        /// </summary>
        private Dictionary<string, TCols> _dicColumnsList;//列列表 
        /// <summary>
        /// The bound data. After DataBind its last row is the appended summary row, which ReadData
        /// copies aside and removes before sorting and paging.
        /// </summary>
        private DataTable _dtsource; // 数据源
        private bool _blnTableReadOnly = false;// 表格只读状态
        /// <summary>
        /// Chooses between editable Input mode and the browse modes (Asyn, Page, General), which
        /// differ in paging, caching, sorting links and the client handlers emitted.
        /// </summary>
        private TableType _tyloadtable = TableType.Input; // Table控件加载类型
        private string _strFixHeaderCssName = "t_fixed";// 固定表头样式
        private string _strTableCssName = "t_table";// 表格样式
        private string _strDataXML=""; // 缓存文件ID
        /// <summary>
        /// XML definition last loaded or produced; GetBillContentForTable overwrites it from
        /// CreateXML in every non-Input mode.
        /// </summary>
        private string _strTableXML = "";
        private bool _ballowdragcolwidth = true;// 是否允许拖动列宽
        private string _strContextMenu = "";// 上下文菜单
        private string _strRowClientClick = "";// 行客户端点击事件
        private string _strreadonlycolor = "#F7F7F9";// 只读颜色
        /// <summary>
        /// Zero-based page number; ReadData clamps it into 0..PageCount-1 before it computes which
        /// rows to emit.
        /// </summary>
        private int _iPageIndex = 0;// 页索引
        /// <summary>
        /// Rows shown on each page after the first; with InitSize 100 and PageSize 50, page 1
        /// covers rows 100 to 149.
        /// </summary>
        private int _iPageSize = 100;// 每页记录数
        /// <summary>
        /// Rows shown on page 0 (or in the first Asyn chunk); PageCount and ReadData both treat
        /// this first block separately from PageSize.
        /// </summary>
        private int _iInitSize = 100;// 初始化记录数
        private bool _blnIncludeHeader = true;// 是否有表头
        /// <summary>
        /// Set by ReadData to true when the view has at least as many rows as the end of the
        /// current window; emitted as the NextNeedGet attribute, and in Asyn mode it holds back the
        /// bottom summary row until no more rows remain.
        /// </summary>
        private bool _blnNextNeedGet = false;// 后面有没有记录数
        private bool _blnallowtrclickcolor = true;// 是否允许点击改变行颜色
        /// <summary>
        /// Handler descriptor in the form "assembly|namespace.class.method", taken from the
        /// TableRowDataBind element of the XML and resolved by Table_TableRowDataBind through
        /// reflection.
        /// </summary>
        private string _strTRHanderTemp = "";// TR事件处理方法
        private string _strDblClickFun = "";// 双击执行的方法
        private string _strDataKeys = "";// 数据行主键列
        /// <summary>
        /// Key under which DataBind stores the data and the XML definition; a new GUID is generated
        /// on each DataBind that writes the cache.
        /// </summary>
        private string _strCacheID = "";// 缓存ID
        /// <summary>
        /// Error text that doesn't stop rendering; GetHTML appends it after the first $$Error$$
        /// marker.
        /// </summary>
        private string _strErrorMsg = "";// 错误信息
        /// <summary>
        /// Record range text built by ReadData and placed in the pager by CreatePageTable, so the
        /// pager must be created after ReadData has run.
        /// </summary>
        private string _strPageFooter = "";// 记录信息
        private bool _blnAllowSort = true;// 是否允许排序
        private TableSumColPos _tsumcolpos;// 使用汇总行
        private string _strDeleteRowExeFun = "";// 删除行执行函数
        private bool _blnShowPageFooter = true;// 页脚
        /// <summary>
        /// XML with Conditions/Condition entries, each holding SQL and Color children; ReadData
        /// turns it into the colour table used by CreateTableRow.
        /// </summary>
        private string _strColorCodeXML = "";// 色标条件
        private string _strColorCodeCellXML = "";// 
        private DataTable _dtCellColor;// 单元格色标列表
        private bool _blnDisplayPhone = false;// 手机显示
        private string _strDisplayFormat_Phone = "";// 表格重新显示格式
        /// <summary>
        /// Width of the row-number column; SetHeader writes its numeric Value followed by "px", so
        /// the default 40 becomes "40px".
        /// </summary>
        private Unit _iRowNoWidth = 40;// 
        private int _iCellSpacing = 1;// 
        /// <summary>
        /// Becomes true once LoadXMLFile has read a file, which stops DataBind from loading
        /// TableXMLFile again.
        /// </summary>
        private bool _blnLoadTableXMLFile = false;// 
        private string _strTableXMLFile = "";// 
        private string _strSortField = "";// 
        /// <summary>
        /// Each instance creates its own license object. Its Registered flag decides whether values
        /// are formatted, prefix and suffix values shown, colour conditions applied and Refer
        /// columns rendered.
        /// </summary>
        private CALMENO.Utility.License _license = new CALMENO.Utility.License();// 记录许可对象


        #region public event 单元格绑定事件
        /// <summary>
        /// 单元格绑定事件处理委托
        /// </summary>
        public delegate void TableRowDataBindEventHandler(object sender, TableRowDataBindEventArgs e);
        /// <summary>
        /// 单元格绑定时触发
        /// </summary>
        [Description("单元格绑定时执行。"), Category("Behavior")]
        public event TableRowDataBindEventHandler TableRowDataBind;
        #endregion
        #region public 构造函数、初始化、加载

        /// <summary>
        /// 构造函数
        /// </summary>
        public Table() 
        {

            // The registration check runs for every construction, including the temporary
            // instances built by the Ajax methods.
            _license.CheckRegistered();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strTableXML">XML定义</param>
        public Table(string strTableXML)
        {
            _license.CheckRegistered();

            _strTableXML = strTableXML;
            // CreateTableFromXML appends to ColumnsList rather than replacing it, so building from
            // XML and then calling LoadXML again would list every column twice.
            CreateTableFromXML(strTableXML);
        }

        /// <summary>
        /// 是否显示页脚
        /// </summary>
        [Bindable(true),
            Category("行为"),
            DefaultValue(true),
            Localizable(true),
            Description("是否显示页脚")]
        public bool ShowPageFooter
        {
            get { return _blnShowPageFooter; }
            set { _blnShowPageFooter = value; }
        }

        /// <summary>
        /// 删除行之前运行的方法
        /// </summary>
        [Bindable(true),
            Category("行为"),
            DefaultValue(""),
            Localizable(true),
            Description("删除行之前运行的方法")]
        public string DeleteRowExeFun
        {
            get { return _strDeleteRowExeFun; }
            set { _strDeleteRowExeFun = value; }
        }

        /// <summary>
        /// 排序字段
        /// </summary>
        [Bindable(true),
            Category("行为"),
            DefaultValue(false),
            Localizable(true),
            Description("排序字段")]
        public string SortField
        {
            // Uses DataView.Sort syntax, such as "Amount" or "Amount desc"; ReadData applies it,
            // and SetHeader compares its first word with each DataField to decide where to draw
            // the sort arrow.
            get { return _strSortField; }
            set { _strSortField = value; }
        }

        /// <summary>
        /// 是否允许排序
        /// </summary>
        [Bindable(true),
            Category("行为"),
            DefaultValue(true),
            Localizable(true),
            Description("是否允许排序")]
        public bool AllowSort
        {
            get { return _blnAllowSort; }
            set { _blnAllowSort = value; }
        }

        /// <summary>
        /// 汇总行显示位置
        /// </summary>
        [Bindable(true),
            Category("行为"),
            DefaultValue(TableSumColPos.None),
            Localizable(true),
            Description("Table控件汇总行显示位置，默认不显示")]
        public TableSumColPos ShowSumCol
        {
            // Top or Bottom makes ReadData emit the summary row that DataBind computed; None
            // leaves it out although it is still computed.
            get { return _tsumcolpos; }
            set { _tsumcolpos = value; }
        }

        /// <summary>
        /// Table控件加载方式
        /// </summary>
        [Bindable(true),
            Category("行为"),
            DefaultValue(TableType.Input),
            Localizable(true),
            Description("Table控件加载方式")]
        public TableType TableLoadType
        {
            // Input renders editable controls and client-side sorting; every other mode turns
            // editable column types into plain text, writes the cache and adds a hidden input with
            // an XML id.
            get { return _tyloadtable; }
            set { _tyloadtable = value; }
        }

        /// <summary>
        /// 使用Table XML加载显示Table控件
        /// </summary>
        /// <param name="strTableXML">XML定义</param>
        public void LoadXML(string strTableXML)
        {
            _strTableXML = strTableXML;
            // The XML is kept before it is parsed, and its columns are appended to any already
            // present.
            CreateTableFromXML(strTableXML);
        }

        /// <summary>
        /// 使用Table XML文件加载显示Table控件
        /// </summary>
        /// <param name="strFilePath">XML文件路径</param>
        public void LoadXMLFile(string strFilePath)
        {
            // A missing file only records a message in _strErrorMsg, which GetHTML later reports,
            // and leaves _blnLoadTableXMLFile false.
            if (!File.Exists(strFilePath))
            {
                _strErrorMsg = strFilePath + "文件不存在！";
                return;
            }
            // The flag is set before parsing, so DataBind won't try to load the file again even if
            // CreateTableFromXML then throws on invalid XML.
            _blnLoadTableXMLFile = true;
            _strTableXML = File.ReadAllText(strFilePath);
            CreateTableFromXML(_strTableXML);
        }

        /// <summary>
        /// 创建Table XML
        /// </summary>
        /// <returns></returns>
        private XmlDocument CreateXML()
        {
            // Builds a NewDataSet document with one Table element of control settings followed by
            // one TableCol element per column, the layout CreateTableFromXML reads back. Booleans
            // are written by ToString as "True" or "False", which bool.Parse accepts
            // case-insensitively on the way back, and enums are written by name.
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml("<NewDataSet></NewDataSet>");
            XmlElement xele = xmldoc.CreateElement("Table");
            XmlElement xeln = xmldoc.CreateElement("ID");
            xeln.InnerText = this.ID;
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("IncludeHeader");
            // Each setting follows the same pattern: create the element, set its text from the
            // property, append it to the Table element.
            xeln.InnerText = this.IncludeHeader.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("AllowSort");
            xeln.InnerText = this.AllowSort.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("TableLoadType");
            xeln.InnerText = this.TableLoadType.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("ShowSumCol");
            xeln.InnerText = this.ShowSumCol.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("PageIndex");
            xeln.InnerText = this.PageIndex.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("PageSize");
            xeln.InnerText = this.PageSize.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("InitSize");
            xeln.InnerText = this.InitSize.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("DataKeys");
            xeln.InnerText = this.DataKeys.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("DblClickFun");
            xeln.InnerText = this.DblClickFun.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("ReadOnlyColor");
            xeln.InnerText = this.ReadOnlyColor.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("TableReadOnly");
            xeln.InnerText = this.TableReadOnly.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("AllowDragColWidth");
            xeln.InnerText = this.AllowDragColWidth.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("RowClientClick");
            xeln.InnerText = this.RowClientClick.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("DeleteRowExeFun");
            xeln.InnerText = this.DeleteRowExeFun.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("ContextMenu");
            xeln.InnerText = this.ContextMenu.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("TableCssName");
            xeln.InnerText = this.TableCssName.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("FixHeaderCssName");
            xeln.InnerText = this.FixHeaderCssName.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("ShowPageFooter");
            xeln.InnerText = this.ShowPageFooter.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("SortField");
            xeln.InnerText = this.SortField.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("DisplayFormat_Phone");
            xeln.InnerText = this.DisplayFormat_Phone.ToString();
            xele.AppendChild(xeln);
            xeln = xmldoc.CreateElement("DisplayPhone");
            xeln.InnerText = this.DisplayPhone.ToString();
            xele.AppendChild(xeln);
            // 单元格绑定事件
            xeln = xmldoc.CreateElement("TableRowDataBind");
            // Only a named method can be found again by name, so the handler is stored as
            // "assembly|type.method"; when nothing is subscribed the element is written empty and
            // CreateTableFromXML skips it.
            if (TableRowDataBind != null)
            {
                // Classes that ASP.NET compiles for pages live in the "ASP." namespace and derive
                // from the code-behind class, so the base type's assembly and full name are
                // stored, which is a type Table_TableRowDataBind can load by name later.
                if (TableRowDataBind.Target.GetType().FullName.Substring(0, 4) == "ASP.")
                {
                    xeln.InnerText = TableRowDataBind.Target.GetType().BaseType.Assembly.GetName().Name + "|" + TableRowDataBind.Target.GetType().BaseType.FullName + "." + TableRowDataBind.Method.Name;
                }
                else
                {
                    xeln.InnerText = TableRowDataBind.Target.GetType().Assembly.GetName().Name + "|" + TableRowDataBind.Target.GetType().FullName + "." + TableRowDataBind.Method.Name;
                }
            }
            xele.AppendChild(xeln);

            // ColorCode uses InnerXml so the Conditions markup is nested as elements rather than
            // escaped text; CreateTableFromXML reads it back the same way.
            xeln = xmldoc.CreateElement("ColorCode");
            xeln.InnerXml = this.ColorCodeXML.ToString();
            xele.AppendChild(xeln);

            // Unit.ToString gives text such as "40px", which Unit.Parse accepts when the XML is
            // loaded again.
            xeln = xmldoc.CreateElement("RowNoWidth");
            xeln.InnerXml = this.RowNoWidth.ToString();
            xele.AppendChild(xeln);

            //colsinfo
            xmldoc.DocumentElement.AppendChild(xele);
            // Columns are written in list order and read back in document order, so cell indexes
            // stay the same across the Ajax round trip.
            if (_arrColumnsList != null)
            {
                for (int i = 0; i < _arrColumnsList.Count; i++)
                {
                    TCols tc = _arrColumnsList[i] as TCols;
                    xele = xmldoc.CreateElement("TableCol");
                    xeln = xmldoc.CreateElement("Disabled");
                    xeln.InnerText = tc.Disabled.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("Visible");
                    xeln.InnerText = tc.Visible.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("KeyboardUpDown");
                    xeln.InnerText = tc.KeyboardUpDown.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("InputMaxLength");
                    xeln.InnerText = tc.InputMaxLength.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("NCheck");
                    xeln.InnerText = tc.NCheck.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ShowNeedInput");
                    xeln.InnerText = tc.ShowNeedInput.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("Class_Name");
                    xeln.InnerText = tc.Class_Name.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("IsNotEnd");
                    xeln.InnerText = tc.IsNotEnd.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("Path");
                    xeln.InnerText = tc.Path.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("Script");
                    xeln.InnerText = tc.Script.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ReadOnly");
                    xeln.InnerText = tc.ReadOnly.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ShowRefer");
                    xeln.InnerText = tc.ShowRefer.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ShowEmpty");
                    xeln.InnerText = tc.ShowEmpty.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("AllowDblClickOpenWin");
                    xeln.InnerText = tc.AllowDblClickOpenWin.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("AllowEnterOpenWin");
                    xeln.InnerText = tc.AllowEnterOpenWin.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("AllowTextRight");
                    xeln.InnerText = tc.AllowTextRight.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("IsUseNoFresh");
                    xeln.InnerText = tc.IsUseNoFresh.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("Text");
                    xeln.InnerText = tc.Text.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("OtherValue");
                    xeln.InnerText = tc.OtherValue.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("DataField");
                    xeln.InnerText = tc.DataField.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ColDataType");
                    xeln.InnerText = tc.ColDataType.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ColDigits");
                    xeln.InnerText = tc.ColDigits.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("PrefixField");
                    xeln.InnerText = tc.PrefixField.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("PrefixValue");
                    xeln.InnerText = tc.PrefixValue.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("SuffixField");
                    xeln.InnerText = tc.SuffixField.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("SuffixValue");
                    xeln.InnerText = tc.SuffixValue.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("SumCol");
                    xeln.InnerText = tc.SumCol.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("AvaCol");
                    xeln.InnerText = tc.AvaCol.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("CellNumber");
                    xeln.InnerText = tc.CellNumber.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ColHCss");
                    xeln.InnerText = tc.ColHCss.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ColICss");
                    xeln.InnerText = tc.ColICss.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("InputCssName");
                    xeln.InnerText = tc.InputCssName.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("CellTextAlign");
                    xeln.InnerText = tc.CellTextAlign.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ColumnsName");
                    xeln.InnerText = tc.ColumnsName.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ColumnsKey");
                    xeln.InnerText = tc.ColumnsKey.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ColumnsType");
                    xeln.InnerText = tc.ColumnsType.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("InputWidth");
                    xeln.InnerText = tc.InputWidth.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("HeadWidth");
                    xeln.InnerText = tc.HeadWidth.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ReferImagePath");
                    xeln.InnerText = tc.ReferImagePath.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("EmptyImagePath");
                    xeln.InnerText = tc.EmptyImagePath.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("PopWidth");
                    xeln.InnerText = tc.PopWidth.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("PopHeight");
                    xeln.InnerText = tc.PopHeight.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("DoEdit_OnKeyDown");
                    xeln.InnerText = tc.DoEdit_OnKeyDown.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("InputCheck_OnBlur");
                    xeln.InnerText = tc.InputCheck_OnBlur.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("DoEdit_OnFocus");
                    xeln.InnerText = tc.DoEdit_OnFocus.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("DoEdit_OnChange");
                    xeln.InnerText = tc.DoEdit_OnChange.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("DoEdit_OnKeypress");
                    xeln.InnerText = tc.DoEdit_OnKeypress.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("OnDblClick");
                    xeln.InnerText = tc.OnDblClick.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ShowSelectAll");
                    xeln.InnerText = tc.ShowSelectAll.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("ImeMode");
                    xeln.InnerText = tc.ImeMode.ToString();
                    xele.AppendChild(xeln);
                    xeln = xmldoc.CreateElement("PhoneReturn");
                    xeln.InnerText = tc.PhoneReturn.ToString();
                    xele.AppendChild(xeln);


                    xmldoc.DocumentElement.AppendChild(xele);
                }
            }
            return xmldoc;
        }

        /// <summary>
        /// 加载后台传递过来的XML
        /// </summary>
        /// <param name="strTableXML">后台传递过来的XML</param>
        private void CreateTableFromXML(string strTableXML)
        {
            // Settings are looked up by absolute paths under //NewDataSet/Table, matching
            // CreateXML's layout.
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(strTableXML);
            // The ID element is required: without it SelectSingleNode returns null and reading
            // InnerText throws. Every other element is optional, and an absent or empty one leaves
            // the current value unchanged.
            XmlNode xn = xmldoc.SelectSingleNode("//NewDataSet/Table/ID");
            this.ID = xn.InnerText;
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/IncludeHeader");
            if (xn != null && xn.InnerText != "")
            {
                IncludeHeader = bool.Parse(xn.InnerText);
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/AllowSort");
            if (xn != null && xn.InnerText != "")
            {
                AllowSort = bool.Parse(xn.InnerText);
            }
            // Enum text is trimmed and compared without regard to case, so "asyn" and "Asyn" both
            // select TableType.Asyn; any other text leaves TableLoadType as it was.
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/TableLoadType");
            string strValue = "";
            if (xn != null && xn.InnerText != "")
            {
                strValue = xn.InnerText.ToLower().Trim();
                if (strValue == "Input".ToLower())
                {
                    TableLoadType = TableType.Input;
                }
                else if (strValue == "Asyn".ToLower())
                {
                    TableLoadType = TableType.Asyn;
                }
                else if (strValue == "Page".ToLower())
                {
                    TableLoadType = TableType.Page;
                }
                else if (strValue == "General".ToLower())
                {
                    TableLoadType = TableType.General;
                }
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/ShowSumCol");
            strValue = "";
            if (xn != null && xn.InnerText != "")
            {
                strValue = xn.InnerText.ToLower().Trim();
                if (strValue == "None".ToLower())
                {
                    ShowSumCol = TableSumColPos.None;
                }
                else if (strValue == "Top".ToLower())
                {
                    ShowSumCol = TableSumColPos.Top;
                }
                else if (strValue == "Bottom".ToLower())
                {
                    ShowSumCol = TableSumColPos.Bottom;
                }
            }
            // Numbers are read with int.Parse, so non-numeric text throws and stops the rest of
            // the load.
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/PageIndex");
            if (xn != null && xn.InnerText != "")
            {
                PageIndex = int.Parse(xn.InnerText);
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/PageSize");
            if (xn != null && xn.InnerText != "")
            {
                PageSize = int.Parse(xn.InnerText);
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/InitSize");
            if (xn != null && xn.InnerText != "")
            {
                InitSize = int.Parse(xn.InnerText);
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/DataKeys");
            if (xn != null && xn.InnerText != "")
            {
                DataKeys = xn.InnerText;
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/DblClickFun");
            if (xn != null && xn.InnerText != "")
            {
                DblClickFun = xn.InnerText;
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/ReadOnlyColor");
            if (xn != null && xn.InnerText != "")
            {
                ReadOnlyColor = xn.InnerText;
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/TableReadOnly");
            if (xn != null && xn.InnerText != "")
            {
                TableReadOnly = bool.Parse(xn.InnerText);
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/AllowDragColWidth");
            if (xn != null && xn.InnerText != "")
            {
                AllowDragColWidth = bool.Parse(xn.InnerText);
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/RowClientClick");
            if (xn != null && xn.InnerText != "")
            {
                RowClientClick = xn.InnerText;
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/DeleteRowExeFun");
            if (xn != null && xn.InnerText != "")
            {
                DeleteRowExeFun = xn.InnerText;
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/ContextMenu");
            if (xn != null && xn.InnerText != "")
            {
                ContextMenu = xn.InnerText;
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/TableCssName");
            if (xn != null && xn.InnerText != "")
            {
                TableCssName = xn.InnerText;
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/FixHeaderCssName");
            if (xn != null && xn.InnerText != "")
            {
                FixHeaderCssName = xn.InnerText;
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/ShowPageFooter");
            if (xn != null && xn.InnerText != "")
            {
                ShowPageFooter = bool.Parse(xn.InnerText);
            }
            //单元格绑定事件
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/TableRowDataBind");
            // The descriptor is stored and the local dispatcher is subscribed, so an instance
            // rebuilt from cached XML raises the same page method by reflection. Each load
            // subscribes once more, so loading twice would run the handler twice per row.
            if (xn != null && xn.InnerText != "")
            {
                _strTRHanderTemp = xn.InnerText;
                TableRowDataBind += new TableRowDataBindEventHandler(Table_TableRowDataBind);
            }

            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/SortField");
            // SortField, DisplayPhone, ColorCode and RowNoWidth are tested through InnerXml;
            // ColorCode has to stay markup, so its InnerXml is what gets stored.
            if (xn != null && xn.InnerXml != "")
            {
                SortField = xn.InnerXml;
            }

            //DisplayPhone
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/DisplayFormat_Phone");
            if (xn != null && xn.InnerXml != "")
            {
                DisplayFormat_Phone = xn.InnerText;
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/DisplayPhone");
            if (xn != null && xn.InnerXml != "")
            {
                DisplayPhone =bool.Parse(xn.InnerXml);
            }


            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/ColorCode");
            if (xn != null && xn.InnerXml != "")
            {
                ColorCodeXML = xn.InnerXml;
            }
            xn = xmldoc.SelectSingleNode("//NewDataSet/Table/RowNoWidth");
            if (xn != null && xn.InnerXml != "")
            {
                // Unit.Parse accepts forms such as "40px" or "40" and throws on text it can't
                // read.
                RowNoWidth = Unit.Parse(xn.InnerXml);
            }
            // Each TableCol becomes a new TCols added to the end of ColumnsList; elements not
            // present keep whatever defaults TCols gives.
            XmlNodeList lstcols = xmldoc.SelectNodes("//NewDataSet/TableCol");
            for (int i = 0; i < lstcols.Count; i++)
            {
                TCols tc = new TCols();
                xn = lstcols[i].SelectSingleNode("Disabled");
                if (xn != null && xn.InnerText != "")
                {
                    tc.Disabled = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("Visible");
                if (xn != null && xn.InnerText != "")
                {
                    tc.Visible = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("KeyboardUpDown");
                if (xn != null && xn.InnerText != "")
                {
                    tc.KeyboardUpDown = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("InputMaxLength");
                if (xn != null && xn.InnerText != "")
                {
                    tc.InputMaxLength = int.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("NCheck");
                if (xn != null && xn.InnerText != "")
                {
                    tc.NCheck = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("ShowNeedInput");
                if (xn != null && xn.InnerText != "")
                {
                    tc.ShowNeedInput = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("Class_Name");
                if (xn != null && xn.InnerText != "")
                {
                    tc.Class_Name = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("IsNotEnd");
                if (xn != null && xn.InnerText != "")
                {
                    tc.IsNotEnd = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("Path");
                if (xn != null && xn.InnerText != "")
                {
                    tc.Path = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("Script");
                if (xn != null && xn.InnerText != "")
                {
                    tc.Script = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("ReadOnly");
                if (xn != null && xn.InnerText != "")
                {
                    tc.ReadOnly = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("ShowRefer");
                if (xn != null && xn.InnerText != "")
                {
                    tc.ShowRefer = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("ShowEmpty");
                if (xn != null && xn.InnerText != "")
                {
                    tc.ShowEmpty = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("AllowDblClickOpenWin");
                if (xn != null && xn.InnerText != "")
                {
                    tc.AllowDblClickOpenWin = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("AllowEnterOpenWin");
                if (xn != null && xn.InnerText != "")
                {
                    tc.AllowEnterOpenWin = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("AllowTextRight");
                if (xn != null && xn.InnerText != "")
                {
                    tc.AllowTextRight = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("IsUseNoFresh");
                if (xn != null && xn.InnerText != "")
                {
                    tc.IsUseNoFresh = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("Text");
                if (xn != null && xn.InnerText != "")
                {
                    tc.Text = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("OtherValue");
                if (xn != null && xn.InnerText != "")
                {
                    tc.OtherValue = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("DataField");
                if (xn != null && xn.InnerText != "")
                {
                    tc.DataField = xn.InnerText;
                }
                // Unlike the other enums, any non-empty ColDataType text that isn't Date, DateTime
                // or Number falls back to String.
                xn = lstcols[i].SelectSingleNode("ColDataType");
                strValue = "";
                if (xn != null && xn.InnerText != "")
                {
                    strValue = xn.InnerText.ToLower().Trim();
                    if (strValue == "Date".ToLower())
                    {
                        tc.ColDataType = DataFieldType.Date;
                    }
                    else if (strValue == "DateTime".ToLower())
                    {
                        tc.ColDataType = DataFieldType.DateTime;
                    }
                    else if (strValue == "Number".ToLower())
                    {
                        tc.ColDataType = DataFieldType.Number;
                    }
                    else
                    {
                        tc.ColDataType = DataFieldType.String;
                    }
                }
                xn = lstcols[i].SelectSingleNode("ColDigits");
                if (xn != null && xn.InnerText != "")
                {
                    tc.ColDigits = int.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("PrefixField");
                if (xn != null && xn.InnerText != "")
                {
                    tc.PrefixField = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("PrefixValue");
                if (xn != null && xn.InnerText != "")
                {
                    tc.PrefixValue = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("SuffixField");
                if (xn != null && xn.InnerText != "")
                {
                    tc.SuffixField = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("SuffixValue");
                if (xn != null && xn.InnerText != "")
                {
                    tc.SuffixValue = xn.InnerText;
                }

                xn = lstcols[i].SelectSingleNode("SumCol");
                if (xn != null && xn.InnerText != "")
                {
                    tc.SumCol = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("AvaCol");
                if (xn != null && xn.InnerText != "")
                {
                    tc.AvaCol = bool.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("ColHCss");
                if (xn != null && xn.InnerText != "")
                {
                    tc.ColHCss = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("ColICss");
                if (xn != null && xn.InnerText != "")
                {
                    tc.ColICss = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("InputCssName");
                if (xn != null && xn.InnerText != "")
                {
                    tc.InputCssName = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("CellTextAlign");
                strValue = "";
                if (xn != null && xn.InnerText != "")
                {
                    strValue = xn.InnerText.ToLower().Trim();
                    // Unknown alignment text keeps the TCols default; ColumnsType and ImeMode
                    // below follow the same rule.
                    if (strValue == "Center".ToLower())
                    {
                        tc.CellTextAlign = Align.Center;
                    }
                    else if (strValue == "Right".ToLower())
                    {
                        tc.CellTextAlign = Align.Right;
                    }
                    else if (strValue == "Left".ToLower())
                    {
                        tc.CellTextAlign = Align.Left;
                    }
                }
                xn = lstcols[i].SelectSingleNode("ColumnsName");
                if (xn != null && xn.InnerText != "")
                {
                    tc.ColumnsName = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("ColumnsKey");
                if (xn != null && xn.InnerText != "")
                {
                    tc.ColumnsKey = xn.InnerText;
                }
                // ColumnsType accepts General, DropDownList, Refer, CheckBox and None.
                xn = lstcols[i].SelectSingleNode("ColumnsType");
                if (xn != null && xn.InnerText != "")
                {
                    strValue = xn.InnerText.ToLower().Trim();
                    if (strValue == "General".ToLower())
                    {
                        tc.ColumnsType = TableColumnsType.General;
                    }
                    else if (strValue == "DropDownList".ToLower())
                    {
                        tc.ColumnsType = TableColumnsType.DropDownList;
                    }
                    else if (strValue == "Refer".ToLower())
                    {
                        tc.ColumnsType = TableColumnsType.Refer;
                    }
                    else if (strValue == "CheckBox".ToLower())
                    {
                        tc.ColumnsType = TableColumnsType.CheckBox;
                    }
                    else if (strValue == "None".ToLower())
                    {
                        tc.ColumnsType = TableColumnsType.None;
                    }
                }
                xn = lstcols[i].SelectSingleNode("InputWidth");
                if (xn != null && xn.InnerText != "")
                {
                    tc.InputWidth = Unit.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("HeadWidth");
                if (xn != null && xn.InnerText != "")
                {
                    tc.HeadWidth = Unit.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("ReferImagePath");
                if (xn != null && xn.InnerText != "")
                {
                    tc.ReferImagePath = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("PopWidth");
                if (xn != null && xn.InnerText != "")
                {
                    tc.PopWidth = int.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("PopHeight");
                if (xn != null && xn.InnerText != "")
                {
                    tc.PopHeight =int.Parse(xn.InnerText);
                }
                xn = lstcols[i].SelectSingleNode("DoEdit_OnKeyDown");
                if (xn != null && xn.InnerText != "")
                {
                    tc.DoEdit_OnKeyDown = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("InputCheck_OnBlur");
                if (xn != null && xn.InnerText != "")
                {
                    tc.InputCheck_OnBlur = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("DoEdit_OnFocus");
                if (xn != null && xn.InnerText != "")
                {
                    tc.DoEdit_OnFocus = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("DoEdit_OnChange");
                if (xn != null && xn.InnerText != "")
                {
                    tc.DoEdit_OnChange = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("DoEdit_OnKeypress");
                if (xn != null && xn.InnerText != "")
                {
                    tc.DoEdit_OnKeypress = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("OnDblClick");
                if (xn != null && xn.InnerText != "")
                {
                    tc.OnDblClick = xn.InnerText;
                }
                xn = lstcols[i].SelectSingleNode("ShowSelectAll");
                if (xn != null && xn.InnerText != "")
                {
                    tc.ShowSelectAll =bool.Parse(xn.InnerText);
                }
                // ImeMode is read back from the same enum names that CreateXML writes.
                xn = lstcols[i].SelectSingleNode("ImeMode");
                strValue = "";
                if (xn != null && xn.InnerText != "")
                {
                    strValue = xn.InnerText.ToLower().Trim();
                    if (strValue == "Active".ToLower())
                    {
                        tc.ImeMode = ImeModeType.Active;
                    }else if (strValue == "Auto".ToLower())
                    {
                        tc.ImeMode = ImeModeType.Auto;
                    }else if (strValue == "Disabled".ToLower())
                    {
                        tc.ImeMode = ImeModeType.Disabled;
                    }else if (strValue == "Normal".ToLower())
                    {
                        tc.ImeMode = ImeModeType.Normal;
                    }
                }

                xn = lstcols[i].SelectSingleNode("PhoneReturn");
                if (xn != null && xn.InnerText != "")
                {
                    tc.PhoneReturn = bool.Parse(xn.InnerText);
                }
                // Appends, so columns from several loads build up in one list.
                ColumnsList.Add(tc);
            }
        }

        /// <summary>
        /// 处理事件委托
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Table_TableRowDataBind(object sender, TableRowDataBindEventArgs e)
        {
            // Forwards the row event to the method named in _strTRHanderTemp, creating a new
            // instance of its class for each call. Rows whose RowNumber is 0 or less are ignored;
            // CreateTableRow only raises the event for row numbers above 2 in any case.
            if (e.Row.RowNumber > 0)
            {
                // Example: "App.Web|App.Web.Pages.Orders.Grid_Bind" gives assembly "App.Web",
                // method "Grid_Bind", class "Orders" and namespace "App.Web.Pages". The text must
                // contain a '|' for the second part to exist.
                string[] strNames = _strTRHanderTemp.Split(new char[] { '|' });
                string[] strArrs = strNames[1].Split(new char[] { '.' });
                // A type name with fewer than three dotted parts (namespace, class, method) is
                // skipped without any message.
                if (strArrs.Length < 3)
                {
                    return;
                }
                string strMethod = strArrs[strArrs.Length - 1];
                string strClassName = strArrs[strArrs.Length - 2];
                string strNameSpace = "";
                for (int i = 0; i < strArrs.Length - 2; i++)
                {
                    strNameSpace += strArrs[i] + ".";
                }
                // The loop leaves a trailing dot on the namespace; ".$" matches only the final
                // character, removing exactly that dot.
                Regex r = new Regex(".$");
                strNameSpace = r.Replace(strNameSpace, "");
                string classname = strNameSpace + "." + strClassName;
                // The type is looked up in the named assembly, and CreateInstanceAndUnwrap builds
                // a new object through a public parameterless constructor, so the handler runs on
                // a fresh object, not on the page that registered it.
                System.Type type = System.Reflection.Assembly.Load(strNames[0]).GetType(classname);
                object o = AppDomain.CurrentDomain.CreateInstanceAndUnwrap(strNames[0], classname);
                // The method is called with this grid as sender and the same event args, so
                // changes it makes to e.Row are what CreateTableRow renders.
                type.InvokeMember(strMethod, System.Reflection.BindingFlags.InvokeMethod, null, o, new object[] { sender, e });
            }

        }
        #endregion

        #region public 属性

        /// <summary>
        /// 是否显示表头
        /// </summary>
        [Browsable(false)]
        public bool IncludeHeader
        {
            get
            {
                // When false, GetHTML renders through GetDataBindContent and the element ids take
                // their "Temp" forms.
                return _blnIncludeHeader;
            }
            set
            {
                _blnIncludeHeader = value;
            }
        }

        /// <summary>
        /// 数据缓存编号
        /// </summary>
        [Browsable(false)]
        public string CacheID
        {
            get
            {
                // Passed to the client as the table's CacheID attribute and sent back to the Ajax
                // methods to find the cached data and definition.
                return _strCacheID;
            }
            set
            {
                this._strCacheID = value;
            }
        }

        /// <summary>
        /// 自定义列XML文件
        /// </summary>
        [Browsable(false)]
        public string TableXMLFile
        {
            get
            {
                // DataBind and the design-time preview load this file whenever no file has been
                // loaded yet.
                return _strTableXMLFile;
            }
            set
            {
                _strTableXMLFile = value;
            }
        }

        /// <summary>
        /// 页索引
        /// </summary>
        [Browsable(false)]
        public int PageIndex
        {
            get
            {
                // Clamped by ReadData and emitted as the PageIndex attribute.
                return _iPageIndex;
            }
            set
            {
                _iPageIndex = value;
            }
        }

        /// <summary>
        /// 页记录数
        /// </summary>
        [Browsable(false)]
        public int PageSize
        {
            get
            {
                return _iPageSize;
            }
            set
            {
                _iPageSize = value;
            }
        }

        /// <summary>
        /// 初始化页记录数
        /// </summary>
        [Browsable(false)]
        public int InitSize
        {
            get
            {
                return _iInitSize;
            }
            set
            {
                _iInitSize = value;
            }
        }

        /// <summary>
        /// 数据行主键列
        /// </summary>
        [Bindable(true),
            Category("行为"),
            DefaultValue(""),
            Localizable(true),
            Description("数据行主键列")]
        public string DataKeys
        {
            get
            {
                // Written onto both tables as attribute K.
                return _strDataKeys;
            }
            set
            {
                this._strDataKeys = value;
            }
        }

        /// <summary>
        /// 双击执行的方法
        /// </summary>
        [Bindable(true),
            Category("行为"),
            DefaultValue(""),
            Localizable(true),
            Description("双击表行执行的方法")]
        public string DblClickFun
        {
            get
            {
                // Used as the target of T_OnDblClick and T_OnKeyDown in browse modes, and as the
                // click action on phones.
                return _strDblClickFun;
            }
            set
            {
                this._strDblClickFun = value;
            }
        }

        /// <summary>
        /// 只读颜色
        /// </summary>
        [Bindable(true),
            Category("外观"),
            DefaultValue(""),
            Localizable(true),
            Description("只读颜色")]
        public string ReadOnlyColor
        {
            get
            {
                return _strreadonlycolor;
            }
            set
            {
                this._strreadonlycolor = value;
            }
        }

        /// <summary>
        /// 表格只读
        /// </summary>
        [Bindable(true),
            Category("行为"),
            DefaultValue(false),
            Localizable(true),
            Description("表格只读")]
        public bool TableReadOnly
        {
            // Overrides the column settings: GetTextBox, GetCheckBox, GetDropDownList and GetRefer
            // all treat every column as read-only when this is true.
            get { return _blnTableReadOnly; }
            set { _blnTableReadOnly = value; }
        }

        /// <summary>
        /// 是否允许拖动列宽
        /// </summary>
        [Category("行为"),
            Description("是否允许拖动列宽"),
            DefaultValue(true)]
        public bool AllowDragColWidth
        {

            get { return _ballowdragcolwidth; }
            set { _ballowdragcolwidth = value; }
        }

        /// <summary>
        /// 行客户端点击事件
        /// </summary>
        [Category("事件"),
            DefaultValue(""),
            Description("行客户端点击事件")]
        public string RowClientClick
        {
            get { return _strRowClientClick; }
            set { _strRowClientClick = value; }
        }

        /// <summary>
        /// 上下文菜单
        /// </summary>
        [Category("事件"),
            DefaultValue(""),
            Description("上下文菜单")]
        public string ContextMenu
        {
            get { return _strContextMenu; }
            set { _strContextMenu = value; }
        }

        /// <summary>
        /// 数据源
        /// </summary>
        [Category("数据"),
            Description("数据源")]
        public object DataSource
        {
            get { return _dtsource; }
            set
            {
                // Null clears the source.
                if (value == null)
                {
                    this._dtsource = null;
                    return;
                }
                // A DataTable is used as it is; a Newtonsoft.Json JArray is turned into a
                // DataTable by serialising it back to JSON and deserialising that. Any other type
                // leaves dt null, so the stored source becomes null.
                DataTable dt = value as DataTable;
                if (dt == null)
                {
                    Newtonsoft.Json.Linq.JArray ja = value as Newtonsoft.Json.Linq.JArray;
                    if (ja != null)
                    {
                        dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(ja.ToString());
                    }
                }

                // Anything other than a DataTable or JArray leaves dt null at this point.
                this._dtsource = dt;

            }
        }

        /// <summary>
        /// 数据源
        /// </summary>
        [Browsable(false)]
        private DataTable DataSource_Private
        {
            // Private route used by the Ajax methods to place a cached DataTable into a temporary
            // instance without going through DataSource's conversion.
            get { return _dtsource; }
            set { this._dtsource = value; }
        }

        /// <summary>
        /// 列集合
        /// </summary>
        [Category("数据"),
        Description("列集合"),
        PersistenceMode(PersistenceMode.InnerDefaultProperty),
        Editor(typeof(TableColumnsEditor), typeof(System.Drawing.Design.UITypeEditor)),
        DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public System.Collections.ArrayList ColumnsList
        {
            get
            {
                // Created on first access, so markup parsing and CreateTableFromXML can add
                // columns with no setter.
                if (_arrColumnsList == null)
                {
                    _arrColumnsList = new ArrayList();
                }
                return _arrColumnsList;
            }
        }

        /// <summary>
        /// 表格样式
        /// </summary>
        [Category("样式"),
            DefaultValue("t_table"),
            Description("表格样式")]
        public string TableCssName
        {
            get { return _strTableCssName; }
            set { _strTableCssName = value; }
        }

        /// <summary>
        /// 固定表头样式
        /// </summary>
        [Category("样式"),
            DefaultValue("t_fixed"),
            Description("固定表头样式")]
        public string FixHeaderCssName
        {
            get { return _strFixHeaderCssName; }
            set { _strFixHeaderCssName = value; }
        }

        /// <summary>
        /// 序号宽
        /// </summary>
        [Category("样式"),
            DefaultValue("20"),
            Description("序号列宽")]
        public Unit RowNoWidth
        {
            // Only the numeric Value is used by SetHeader, which appends "px".
            get { return _iRowNoWidth; }
            set { _iRowNoWidth = value; }
        }

        /// <summary>
        /// 单元格间距
        /// </summary>
        [Category("样式"),
            DefaultValue(1),
            Description("单元格间距")]
        public int CellSpacing
        {
            // Written to the body table, the header table and the pager table; zero or less is
            // written as "0".
            get { return _iCellSpacing; }
            set { _iCellSpacing = value; }
        }
        #endregion


        #region 方法
        /// <summary>
        /// 数据
        /// </summary>
        [Browsable(false)]
        public string DataXML
        {
            get { return _strDataXML; }
            set { _strDataXML = value; }
        }

        /// <summary>
        /// XML
        /// </summary>
        [Browsable(false)]
        public string TableXML
        {
            // Holds XML in the same layout CreateXML produces.
            get { return _strTableXML; }
            set { _strTableXML = value; }
        }

        /// <summary>
        /// 色标条件
        /// </summary>
        [Browsable(false)]
        public string ColorCodeXML
        {
            // Expects a Conditions root containing Condition elements with SQL and Color children.
            get { return _strColorCodeXML; }
            set { _strColorCodeXML = value; }
        }

        /// <summary>
        /// 单元格色标条件
        /// </summary>
        [Browsable(false)]
        public string ColorCodeCellXML
        {
            get { return _strColorCodeCellXML; }
            set { _strColorCodeCellXML = value; }
        }

        /// <summary>
        /// 手机显示
        /// </summary>
        [Category("数据"),
            DefaultValue(""),
            Description("手机显示格式")]
        public string DisplayFormat_Phone
        {
            // Template in which "$NO.$" and "$DataField$" placeholders are replaced per row by
            // CreateTableRow_Phone.
            get { return _strDisplayFormat_Phone; }
            set { _strDisplayFormat_Phone = value; }
        }

        /// <summary>
        /// 是不是手机显示
        /// </summary>
        [Category("数据"),
            DefaultValue(false),
            Description("是不是手机显示")]
        public bool DisplayPhone
        {
            get { return _blnDisplayPhone; }
            set { _blnDisplayPhone = value; }
        }

        /// <summary>
        /// 行元素集合
        /// </summary>
        [Browsable(false)]
        public Dictionary<string, TCols> Cols
        {

            get
            {
                // Keys are ColumnsKey when it isn't blank, otherwise ColumnsName, both trimmed;
                // two columns with the same key make Dictionary.Add throw. ColumnsKey must not be
                // null because Trim runs before the blank test.
                if (_dicColumnsList == null)
                {
                    _dicColumnsList = new Dictionary<string, TCols>();
                    for (int i = 0; i < this._arrColumnsList.Count; i++)
                    {
                        TCols tc = this._arrColumnsList[i] as TCols;
                        // Example: ColumnsKey " qty " gives key "qty"; an empty ColumnsKey with
                        // ColumnsName "Amount" gives "Amount".
                        string strKey = !string.IsNullOrWhiteSpace(tc.ColumnsKey.Trim()) ? tc.ColumnsKey.Trim() : tc.ColumnsName.Trim();
                        _dicColumnsList.Add(strKey, tc);
                    }
                }
                return _dicColumnsList;
            }
        }

        #endregion
        #region private 输入
        /// <summary>
        /// 输入
        /// </summary>
        /// <param name="col"></param>
        /// <param name="_iCurrentRow"></param>
        /// <returns></returns>
        private TextBox GetTextBox(TCols col, int _iCurrentRow)
        {
            // Builds the text box for a General column. Row 2 is the hidden template row; there
            // ncheck and KeyboardUpDown hold "##1##" or "##0##" markers to be substituted later,
            // while data rows get plain values or no attribute at all.
            TextBox tb = new TextBox();
            tb.Text = "";
            tb.TextMode = col.TextMode;
            tb.Rows = col.Rows;
            if (col.InputCssName != null && col.InputCssName != "")
            {
                tb.CssClass = col.InputCssName;
            }

            //如果是全角输入法
            if (col.ImeMode != ImeModeType.Auto)
            {
                // Every mode except Auto becomes the CSS ime-mode value in lower case, so Disabled
                // gives "ime-mode: disabled".
                tb.Style.Add("ime-mode", col.ImeMode.ToString().ToLower());
            }

            // A positive InputMaxLength limits input length; zero or less adds no limit.
            if (col.InputMaxLength > 0)
            {
                tb.MaxLength = col.InputMaxLength;

            }
            // The template always carries a marker, whereas a data row below gets ncheck="true"
            // only for required columns, and an absent attribute means optional.
            if (_iCurrentRow == 2)
            {
                //当为第二行时，可以为XML后台替换值
                tb.Attributes.Add("ncheck", col.NCheck ? "##1##" : "##0##");
            }
            else
            {
                if (col.NCheck)
                {
                    tb.Attributes.Add("ncheck", col.NCheck.ToString().ToLower());
                }

            }
            // Read-only inputs receive no event handlers. Editable hidden columns also get none,
            // because handlers are only attached inside the Visible branch.
            if (_blnTableReadOnly || col.ReadOnly)
            {
                tb.Attributes.Add("readonly", "readonly");
            }
            else
            {
                if (col.Visible)
                {
                    tb.Attributes.Add("alt", col.ColumnsName);
                    // Blur and focus always begin with R_Blur() and R_Focus(), and the column's
                    // own script is appended after them, so the built-in step runs first.
                    string strEvent = "R_Blur();";

                    if (col.InputCheck_OnBlur != null && col.InputCheck_OnBlur != "")
                    {
                        strEvent = strEvent + col.InputCheck_OnBlur;

                    }
                    // Keypress, change and keydown are added only when the column supplies a
                    // script, since those strings start empty.
                    if (strEvent != "" && !col.ReadOnly && !TableReadOnly)
                    {
                        tb.Attributes.Add("onblur", strEvent);
                    }

                    string strEvent1 = "R_Focus();";
                    if (col.DoEdit_OnFocus != null && col.DoEdit_OnFocus != "")
                    {
                        strEvent1 = strEvent1 + col.DoEdit_OnFocus;

                    }
                    if (strEvent1 != "" && !col.ReadOnly && !TableReadOnly)
                    {
                        tb.Attributes.Add("onfocus", strEvent1);
                    }
                    string strEvent2 = "";

                    if (col.DoEdit_OnKeypress != null && col.DoEdit_OnKeypress != "")
                    {
                        strEvent2 = strEvent2 + col.DoEdit_OnKeypress;

                    }
                    if (strEvent2 != "" && !col.ReadOnly && !TableReadOnly)
                    {
                        tb.Attributes.Add("onkeypress", strEvent2);
                    }
                    string strEvent3 = "";
                    if (col.DoEdit_OnChange != null && col.DoEdit_OnChange != "")
                    {
                        strEvent3 = strEvent3 + col.DoEdit_OnChange;

                    }
                    if (strEvent3 != "" && !col.ReadOnly && !TableReadOnly)
                    {
                        tb.Attributes.Add("onchange", strEvent3);
                    }

                    string strEvent4 = "";
                    if (col.DoEdit_OnKeyDown != null && col.DoEdit_OnKeyDown != "")
                    {
                        strEvent4 = strEvent4 + col.DoEdit_OnKeyDown;

                    }
                    if (strEvent4 != "" && !col.ReadOnly && !TableReadOnly)
                    {
                        tb.Attributes.Add("onkeydown", strEvent4);
                    }
                    // OnDblClick is attached whenever it isn't empty, with no read-only test
                    // because this branch already excludes read-only inputs.
                    if (col.OnDblClick != "")
                    {
                        tb.Attributes.Add("ondblclick", col.OnDblClick);
                    }
                }
            }

            // Alignment becomes an extra class after any InputCssName, so "num" with right
            // alignment yields "num t_R".
            if (col.CellTextAlign == Align.Right)
            {
                tb.CssClass = tb.CssClass + " t_R";
            }
            else if (col.CellTextAlign == Align.Center)
            {
                tb.CssClass = tb.CssClass + " t_C";
            }

            // Hidden columns get no KeyboardUpDown attribute.
            if (col.Visible)
            {
                if (_iCurrentRow == 2)
                {
                    //当为第二行时，可以为XML后台替换值,为true时可用上下控制
                    tb.Attributes.Add("KeyboardUpDown", col.KeyboardUpDown ? "##1##" : "##0##");
                }
                else
                {
                    if (col.KeyboardUpDown) //true时可用上下控制
                    {
                        tb.Attributes.Add("KeyboardUpDown", "true");

                    }
                }

            }
            // Disabled is applied last, so a disabled input can still carry the handlers added
            // above.
            if (col.Disabled)
            {
                tb.Attributes.Add("disabled", "disabled");

            }
            return tb;
        }
        #endregion

        #region private 判断框
        /// <summary>
        /// 判断框
        /// </summary>
        /// <param name="col"></param>
        /// <param name="_iCurrentRow"></param>
        /// <returns></returns>
        private HtmlInputCheckBox GetCheckBox(TCols col, int _iCurrentRow)
        {
            // Builds the CheckBox column input; it starts unchecked and CreateTableRow checks it
            // from the cell value.
            HtmlInputCheckBox cbk = new HtmlInputCheckBox();
            cbk.Checked = false;
            if (_blnTableReadOnly || col.ReadOnly)
            {
                cbk.Attributes.Add("readonly", "readonly");

            }

            if (col.Visible)
            {
                // Visible checkboxes call T_SetBgColor with the body table, whose id is ClientID
                // followed by "__tbIS", and with their own id.
                cbk.Attributes.Add("onclick", "T_SetBgColor(" + ClientID + "__tbIS" + ",this.id,'');");
            }


            if (col.Disabled)
            {
                cbk.Attributes.Add("disabled", "disabled");

            }
            // onchange is attached only when the column is editable, the table isn't read-only and
            // the box isn't disabled.
            if (col.DoEdit_OnChange != null && col.DoEdit_OnChange != "" && !col.ReadOnly && !TableReadOnly && !col.Disabled)
            {
                cbk.Attributes.Add("onchange", col.DoEdit_OnChange);
            }
            return cbk;
        }
        #endregion

        #region private 下拉框
        /// <summary>
        /// 下拉框
        /// </summary>
        /// <param name="col"></param>
        /// <param name="_iCurrentRow"></param>
        /// <returns></returns>
        private DropDownList GetDropDownList(TCols col, int _iCurrentRow)
        {
            // Builds the DropDownList column input. No items are added here, and CreateTableRow
            // only selects a value that FindByValue finds among the existing items.
            DropDownList ddl = new DropDownList();

            if (col.InputCssName != null && col.InputCssName != "")
            {
                ddl.CssClass = col.InputCssName;
            }

            // alt carries the column's display name in all cases, unlike GetTextBox, which adds it
            // only for editable visible columns.
            ddl.Attributes.Add("alt", col.ColumnsName);
            if (_iCurrentRow == 2)
            {
                ddl.Attributes.Add("ncheck", col.NCheck ? "##1##" : "##0##");
            }
            else
            {
                // Unlike GetTextBox, data rows always get ncheck, set to "true" or "false".
                ddl.Attributes.Add("ncheck", col.NCheck.ToString().ToLower());
            }
            // Read-only turns the list off with Enabled=false rather than a readonly attribute.
            if (_blnTableReadOnly || col.ReadOnly)
            {
                ddl.Enabled = false;
            }
            else
            {
                if (col.DoEdit_OnKeyDown != null && col.DoEdit_OnKeyDown != "" && !col.ReadOnly && !TableReadOnly)
                {
                    ddl.Attributes.Add("onkeydown", col.DoEdit_OnKeyDown);
                }

            }
            ddl.Style.Add("width", "100%");
            if (col.Visible)
            {
                // Nested conditional: the template row gets "##1##" or "##0##", other rows get
                // "true" or "false".
                ddl.Attributes.Add("KeyboardUpDown", _iCurrentRow == 2 ? col.KeyboardUpDown ? "##1##" : "##0##" : col.KeyboardUpDown.ToString().ToLower());

            }
            if (col.Disabled)
            {
                ddl.Attributes.Add("disabled", "disabled");

            }
            return ddl;
        }
        #endregion

        #region private 放大镜
        /// <summary>
        /// 放大镜
        /// </summary>
        /// <param name="col"></param>
        /// <param name="_iCurrentRow"></param>
        /// <returns></returns>
        private Refer GetRefer(TCols col, int _iCurrentRow)
        {
            // Copies the column's settings onto a Refer control that shares this grid's license
            // object; null strings are passed on as empty strings.
            Refer rfTemp = new Refer(_license);
            rfTemp.Width = col.HeadWidth;
            rfTemp.TextMode = col.TextMode;
            rfTemp.Rows = col.Rows;
            rfTemp.CodeValue = "";
            rfTemp.TextValue = "";
            rfTemp.IDValue = "";
            rfTemp.Class_Name = col.Class_Name == null ? "" : col.Class_Name;
            rfTemp.InputCssName = col.InputCssName == null ? "" : col.InputCssName;
            rfTemp.IsNotEnd = col.IsNotEnd;
            rfTemp.Path = col.Path == null ? "" : col.Path;
            rfTemp.ReferImagePath = col.ReferImagePath == null ? "" : col.ReferImagePath;
            rfTemp.Script = col.Script == null ? "" : col.Script;
            // A read-only table makes the control read-only; otherwise the column's own ReadOnly
            // applies.
            rfTemp.ReadOnly = _blnTableReadOnly ? _blnTableReadOnly : col.ReadOnly;
            rfTemp.ShowRefer = col.ShowRefer;
            rfTemp.PopHeight = col.PopHeight;
            rfTemp.PopWidth = col.PopWidth;
            rfTemp.NCheck = col.NCheck;
            rfTemp.ShowEmpty = col.ShowEmpty;
            rfTemp.ShowNeedInput = col.ShowNeedInput;
            rfTemp.ImeMode = col.ImeMode;
            rfTemp.ShowWindowToParent = col.ShowWindowToParent;
            rfTemp.CurrentFrameID = col.CurrentFrameID;
            // Only the template row gets a "##1##" or "##0##" marker in NCheck_Table; data rows
            // get an empty string.
            if (_iCurrentRow == 2)
            {
                //当为第二行时，可以为XML后台替换值
                rfTemp.NCheck_Table = "##" + (col.NCheck ? "1" : "0") + "##";
            }
            else
            {
                rfTemp.NCheck_Table = "";
            }
            rfTemp.IsUseNoFresh = col.IsUseNoFresh;
            rfTemp.KeyboardUpDown = col.KeyboardUpDown;

            // For the template, hidden columns get the literal "false" instead of a marker; data
            // rows get an empty string.
            if (_iCurrentRow == 2)
            {
                //当为第二行时，可以为XML后台替换值
                rfTemp.KeyboardUpDown_Table = col.Visible ? "##" + (col.KeyboardUpDown ? "1" : "0") + "##" : "false";
            }
            else
            {
                rfTemp.KeyboardUpDown_Table = "";
            }
            rfTemp.DoEdit_OnKeyDown = col.DoEdit_OnKeyDown;
            // The input is 90% wide when the lookup button is shown and double-click opening is
            // off, and 100% in every other case.
            if (col.ShowRefer && !col.AllowDblClickOpenWin)
            {
                rfTemp.InputStyleWidth = "90%";
            }
            else
            {
                rfTemp.InputStyleWidth = "100%";
            }
            rfTemp.AllowDblClickOpenWin = col.AllowDblClickOpenWin;
            rfTemp.AllowEnterOpenWin = col.AllowEnterOpenWin;
            rfTemp.TextAlign = col.CellTextAlign;
            rfTemp.DoEdit_OnFocus = col.DoEdit_OnFocus;
            rfTemp.Disabled = col.Disabled;
            rfTemp.DoEdit_OnChange = col.DoEdit_OnChange;
            rfTemp.Table_Use = true;
            rfTemp.OtherValue = col.OtherValue;
            rfTemp.OnDblClick = col.OnDblClick;
            rfTemp.BGColor = "";
            // The control's ID and values are set later by CreateTableRow, which also colours its
            // text.
            rfTemp.ClearScript = col.ClearScript;

            return rfTemp;
        }
        #endregion

        #region private 格式化列数据
        /// <summary>
        /// 格式化列数据
        /// </summary>
        private void SetColDataType()
        {
            //设置列数据类型
            for (int i = 0; i < _arrColumnsList.Count; i++)
            {
                // Fills each column's DataType text, which SetHeader writes as the header's
                // DataType attribute. A single field takes the source column's .NET type name in
                // lower case (a decimal column gives "decimal", an int column "int32"), but only
                // while DataType is still empty; a field absent from the data gets "string".
                // Composite fields with two or three parts always become "string", since
                // CreateTableRow joins their values with "∨". Columns with no DataField, or a null
                // source, are left alone.
                TCols col = _arrColumnsList[i] as TCols;
                string strDataField = col.DataField;
                if (strDataField != null && strDataField != "" && _dtsource != null)
                {
                    string[] arrDataField = strDataField.Split(new char[] { '|' });
                    // DataField uses '|' to join several source columns into one cell.
                    if (arrDataField.Length == 1)
                    {
                        if (string.IsNullOrEmpty(col.DataType))
                        {
                            //原值
                            if (_dtsource.Columns.Contains(arrDataField[0]))
                            {
                                // Once set, DataType stays on the shared TCols, so a later call
                                // with a different source keeps the first type found.
                                col.DataType = _dtsource.Columns[arrDataField[0]].DataType.Name.ToLower();
                            }
                            else
                            {
                                col.DataType = "string";
                            }
                        }
                    }
                    else if (arrDataField.Length == 2)// 名称(父类值，子类值)
                    {
                        // Two- and three-part fields are set to "string" on every call, whatever
                        // the stored value.
                        col.DataType = "string";
                    }
                    else if (arrDataField.Length == 3) //名称(ID值，CODE值，名称值)
                    {
                        col.DataType = "string";
                    }

                }
            }
        }
        #endregion

        #region 记录总数
        /// <summary>
        /// 记录总数
        /// </summary>
        [Browsable(false),
            DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int RecordCount
        {
            get
            {
                // Counts every row in the source, including the summary row DataBind appends, and
                // gives 0 for a null source.
                int iRecordCount = 0;
                if (_dtsource != null)
                {
                    iRecordCount = _dtsource.Rows.Count;
                }
                return iRecordCount;
            }
        }
        #endregion

        #region 总页数
        /// <summary>
        /// 总页数
        /// </summary>
        [Browsable(false),
            DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int PageCount
        {
            get
            {
                // Always at least 1, so an empty grid still has a page 0.
                if (RecordCount == 0)
                {
                    return 1;
                }
                // Everything fits on the first page when the rows don't exceed InitSize.
                if (RecordCount - InitSize <= 0)
                {
                    return 1;
                }
                else
                {
                    // Example: 250 rows, InitSize 100, PageSize 100 gives ceil(150/100)+1 = 3
                    // pages; 101 rows gives ceil(1/100)+1 = 2.
                    return (int)Math.Ceiling((double)(RecordCount - InitSize) / (double)PageSize) + 1;
                }
            }
        }
        #endregion

        #region private 生成页表
        /// <summary>
        /// 生成页表
        /// </summary>
        /// <returns></returns>
        private HtmlGenericControl CreatePageTable()
        {
            // Builds the pager bar and range text inside a div. Navigation controls are only
            // produced in Page mode; other modes show only the range text on the right, taken from
            // _strPageFooter, so ReadData must already have run.
            HtmlGenericControl div = new HtmlGenericControl("div");
            if (TableLoadType != TableType.Input)
            {
                div.Attributes.Add("class", "page_divcontent");
            }


            // The div id ends in "__Pgdiv" for the page-level instance and "__PgdivTemp" for a
            // fragment rendered without header.
            if (_blnIncludeHeader)
            {
                div.Attributes.Add("id", ClientID + "__Pgdiv");
            }
            else
            {
                div.Attributes.Add("id", ClientID + "__PgdivTemp");
            }
            HtmlTable tbPage = new HtmlTable();
            tbPage.Attributes.Add("cellpadding", "0");
            tbPage.Attributes.Add("cellspacing", "0");
            tbPage.Attributes.Add("border", "0");
            tbPage.Attributes.Add("width", "100%");
            HtmlTableRow tmpRow1 = new System.Web.UI.HtmlControls.HtmlTableRow();
            HtmlTableCell tmpCell1 = new System.Web.UI.HtmlControls.HtmlTableCell();

            //加载分页
            if (TableLoadType == TableType.Page)
            {
                if (_blnDisplayPhone == false)
                {
                    //第一页
                    System.Web.UI.WebControls.Image ImageShow = null;
                    // Every navigation image exists in an enabled and a disabled form with the
                    // same ID; the disabled one returns false on click. Page numbers passed to
                    // T_LoadPage are zero-based.
                    if (PageIndex > 0)
                    {
                        ImageShow = new System.Web.UI.WebControls.Image();
                        ImageShow.ID = "imgFirst";
                        if (!DesignMode)
                        {
                            // A temporary Page object is created only to get the embedded image's
                            // web-resource URL; in the designer the URL is not set.
                            ImageShow.ImageUrl = new System.Web.UI.Page().ClientScript.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources.Images.page-first.gif");
                        }
                        ImageShow.Attributes.Add("onclick", "return T_LoadPage('" + this.ClientID + "'," + 0.ToString() + ");");
                        tmpCell1.Controls.Add(ImageShow);

                    }
                    else
                    {
                        ImageShow = new System.Web.UI.WebControls.Image();
                        ImageShow.ID = "imgFirst";
                        if (!DesignMode)
                        {
                            ImageShow.ImageUrl = new System.Web.UI.Page().ClientScript.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources.Images.page-first-disabled.gif");
                        }
                        ImageShow.Attributes.Add("onclick", "return false;");
                        tmpCell1.Controls.Add(ImageShow);

                    }
                    //前一页
                    if (PageIndex > 0)
                    {
                        ImageShow = new System.Web.UI.WebControls.Image();
                        ImageShow.ID = "imgPrevious";
                        if (!DesignMode)
                        {
                            ImageShow.ImageUrl = new System.Web.UI.Page().ClientScript.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources.Images.page-prev.gif");
                        }
                        ImageShow.Attributes.Add("onclick", "return T_LoadPage('" + this.ClientID + "'," + (this.PageIndex - 1).ToString() + ");");
                        tmpCell1.Controls.Add(ImageShow);

                    }
                    else
                    {
                        ImageShow = new System.Web.UI.WebControls.Image();
                        ImageShow.ID = "imgPrevious";
                        if (!DesignMode)
                        {
                            ImageShow.ImageUrl = new System.Web.UI.Page().ClientScript.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources.Images.page-prev-disabled.gif");
                        }
                        ImageShow.Attributes.Add("onclick", "return false;");
                        tmpCell1.Controls.Add(ImageShow);
                    }

                    //下一页
                    if (PageCount > 1 && (PageIndex + 1) < PageCount)
                    {
                        // Next is enabled while another page follows: with PageCount 3 it is
                        // active on pages 0 and 1 and disabled on page 2.
                        ImageShow = new System.Web.UI.WebControls.Image();
                        ImageShow.ID = "imgNext";
                        if (!DesignMode)
                        {
                            ImageShow.ImageUrl = new System.Web.UI.Page().ClientScript.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources.Images.page-next.gif");
                        }
                        ImageShow.Attributes.Add("onclick", "return T_LoadPage('" + this.ClientID + "'," + (this.PageIndex + 1).ToString() + ");");
                        tmpCell1.Controls.Add(ImageShow);


                    }
                    else
                    {
                        ImageShow = new System.Web.UI.WebControls.Image();
                        ImageShow.ID = "imgNext";
                        if (!DesignMode)
                        {
                            ImageShow.ImageUrl = new System.Web.UI.Page().ClientScript.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources.Images.page-next-disabled.gif");
                        }
                        ImageShow.Attributes.Add("onclick", "return false;");
                        tmpCell1.Controls.Add(ImageShow);
                    }
                    //最后一页
                    if ((PageIndex + 1) != PageCount)
                    {
                        // Last is enabled on every page except the final one and jumps to index
                        // PageCount-1.
                        ImageShow = new System.Web.UI.WebControls.Image();
                        ImageShow.ID = "imgLast";
                        if (!DesignMode)
                        {
                            ImageShow.ImageUrl = new System.Web.UI.Page().ClientScript.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources.Images.page-last.gif");
                        }
                        ImageShow.Attributes.Add("onclick", "return T_LoadPage('" + this.ClientID + "'," + (PageCount - 1).ToString() + ");");
                        tmpCell1.Controls.Add(ImageShow);

                    }
                    else
                    {
                        ImageShow = new System.Web.UI.WebControls.Image();
                        ImageShow.ID = "imgLast";
                        if (!DesignMode)
                        {
                            ImageShow.ImageUrl = new System.Web.UI.Page().ClientScript.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources.Images.page-last-disabled.gif");
                        }
                        ImageShow.Attributes.Add("onclick", "return false;");
                        tmpCell1.Controls.Add(ImageShow);
                    }

                    // The box shows the one-based page number, so page index 0 displays "1".
                    HtmlInputText tb = new HtmlInputText();
                    tb.Attributes.Add("id", this.ClientID + "__txtPage");
                    tb.Value = (PageIndex + 1).ToString();
                    tb.Style.Add("width", "30px");
                    tb.Attributes.Add("onfocus", "this.select();");
                    // Non-digits are removed as the user types or pastes.
                    tb.Attributes.Add("onkeyup", "this.value=this.value.replace(/\\D/g,'')");
                    tb.Attributes.Add("onafterpaste", "this.value=this.value.replace(/\\D/g,'')");
                    // Enter (key code 13 or 10) and the go button both subtract 1 before calling
                    // T_LoadPage, so typing 3 loads page index 2.
                    tb.Attributes.Add("onkeydown", "if(event.keyCode==13 || event.keyCode==10)  return T_LoadPage('" + this.ClientID + "',document.getElementById('" + this.ClientID + "__txtPage').value-1)");

                    tmpCell1.Controls.Add(tb);
                    HtmlInputButton btn = new HtmlInputButton();
                    btn.Value = "go";
                    btn.Attributes.Add("onclick", "return T_LoadPage('" + this.ClientID + "',document.getElementById('" +  this.ClientID + "__txtPage').value-1)");
                    tmpCell1.Controls.Add(btn);

                }
                else
                {
                    // Phone pager: text spans with previous and next only, no first, last or page
                    // box.
                    string strPager = "";
                    if (PageIndex > 0)
                    {
                        strPager = strPager + "<span class=\"p\" onclick=\"return T_LoadPage('" + this.ClientID + "'," + (this.PageIndex - 1).ToString() + ");\" id=\"t_imgPrevious\" disabled=\"disabled\">前一页</span>";
                    }
                    else
                    {
                        strPager = strPager + "<span class=\"p disable\" onclick=\"return false;\" id=\"t_imgPrevious\" disabled=\"disabled\">前一页</span>";
                    }

                    if (PageCount > 1 && (PageIndex + 1) < PageCount)
                    {
                        strPager = strPager + "<span class=\"p\" onclick=\"return T_LoadPage('" + this.ClientID + "'," + (this.PageIndex + 1).ToString() + ");\" id=\"t_imgPrevious\" disabled=\"disabled\">下一页</span>";
                    }
                    else
                    {
                        strPager = strPager + "<span class=\"p disable\" onclick=\"return false;\" id=\"t_imgPrevious\" disabled=\"disabled\">下一页</span>";
                    }
                    tmpCell1.InnerHtml = strPager;
                }
            }
            // The navigation row is 30px high, the amount SetDivContent takes off the content
            // height in Page mode.
            tmpCell1.Style.Add("height", "30px");
            tmpRow1.Cells.Add(tmpCell1);

            tmpCell1 = new System.Web.UI.HtmlControls.HtmlTableCell();
            tmpCell1.Attributes.Add("align", "right");
            // The right-hand cell carries the record range text written by ReadData.
            tmpCell1.InnerHtml = this._strPageFooter;
            tmpRow1.Cells.Add(tmpCell1);
            tbPage.Rows.Add(tmpRow1);


            // The pager table is wrapped in an outer one-cell table with class page_table, using
            // the same cell spacing as the grid.
            HtmlTable tb1 = new HtmlTable();
            tb1.Attributes.Add("cellpadding", "0");
            // A spacing of zero or less is written as "0".
            tb1.Attributes.Add("cellspacing", _iCellSpacing > 0 ? _iCellSpacing.ToString() : "0");
            tb1.Attributes.Add("border", "0");
            tb1.Attributes.Add("class", "page_table");
            HtmlTableRow tmpRow = new System.Web.UI.HtmlControls.HtmlTableRow();
            HtmlTableCell tmpCell = new System.Web.UI.HtmlControls.HtmlTableCell();
            tmpCell.Controls.Add(tbPage);
            tmpRow.Cells.Add(tmpCell);
            tb1.Rows.Add(tmpRow);
            div.Controls.Add(tb1);


            return div;
        }
        #endregion

        #region private 设置表格属性
        /// <summary>
        /// 设置表格属性
        /// </summary>
        /// <param name="_billtable"></param>
        private void SetTableProp(System.Web.UI.WebControls.Table _billtable, System.Web.UI.WebControls.Table _billhead)
        {
            // Gives the body table (id ClientID followed by "__tbIS") and the separate header
            // table (id ClientID followed by "h__tbIS") matching layout, so their columns line up.
            // Both use table-layout fixed, under which the first row's cell widths fix the column
            // widths.
            _billtable.Attributes.Add("id", this.ClientID + "__tbIS");
            // Only the body table gets extra padding on phones.
            _billtable.Attributes.Add("cellpadding", DisplayPhone ? "5" : "0");
            _billtable.Attributes.Add("cellspacing", _iCellSpacing > 0 ? _iCellSpacing.ToString() : "0");
            _billtable.Attributes.Add("border", "0");
            _billtable.Attributes.Add("align", "left");
            _billtable.Style.Add("table-layout", "fixed");

            // Both tables carry DataKeys as attribute K.
            _billtable.Attributes.Add("K", _strDataKeys);
            if (_strTableCssName != null && _strTableCssName != "")
            {
                _billtable.Attributes.Add("class", _strTableCssName);
            }

            // The header table gets the same settings as the body table apart from padding.
            _billhead.Attributes.Add("id", this.ClientID + "h__tbIS");
            _billhead.Attributes.Add("cellpadding", "0");
            _billhead.Attributes.Add("cellspacing", _iCellSpacing > 0 ? _iCellSpacing.ToString() : "0");
            _billhead.Attributes.Add("border", "0");

            _billhead.Attributes.Add("align", "left");
            _billhead.Style.Add("table-layout", "fixed");

            _billhead.Attributes.Add("K", _strDataKeys);
            if (_strTableCssName != null && _strTableCssName != "")
            {
                _billhead.Attributes.Add("class", _strTableCssName);
            }
        }
        #endregion

        #region private 设置表格标题
        /// <summary>
        /// 设置默认表头
        /// </summary>
        /// <param name="_billtable"></param>
        private void SetDefaultHeader(System.Web.UI.WebControls.Table _billtable, System.Web.UI.WebControls.Table _billhead)
        {
            // Used when no columns are defined: writes five placeholder header cells labelled from
            // "第0列" to "第4列" into both tables.
            System.Web.UI.WebControls.TableHeaderRow tmpRow = new System.Web.UI.WebControls.TableHeaderRow();
            System.Web.UI.WebControls.TableHeaderRow tmpRow1 = new System.Web.UI.WebControls.TableHeaderRow();

            for (int j = 0; j < 5; j++)
            {
                System.Web.UI.WebControls.TableHeaderCell tmpCell = new System.Web.UI.WebControls.TableHeaderCell();
                System.Web.UI.WebControls.TableHeaderCell tmpCell1 = new System.Web.UI.WebControls.TableHeaderCell();

                // Labels count from zero, so the first placeholder is "第0列".
                tmpCell.Text = "第" + j.ToString() + "列";
                tmpCell1.Text = tmpCell.Text;
                tmpRow.Cells.Add(tmpCell);
                tmpRow1.Cells.Add(tmpCell1);
            }

            _billtable.Rows.Add(tmpRow);
            _billhead.Rows.Add(tmpRow1);
        }
        #endregion

        #region private 设置表格内容
        /// <summary>
        /// 设置默认行
        /// </summary>
        /// <param name="_billtable"></param>
        private void SetDefaultRows(System.Web.UI.WebControls.Table _billtable)
        {
            // Adds one row with id ending "__tr__2" holding five text boxes built from default
            // TCols in template mode, with ids ending "__td__2__1" to "__td__2__5".
            System.Web.UI.WebControls.TableRow tmpRow = new System.Web.UI.WebControls.TableRow();
            tmpRow.Attributes.Add("id", ClientID + "__tr__" + 2);

            for (int j = 0; j < 5; j++)
            {
                System.Web.UI.WebControls.TableCell tmpCell = new System.Web.UI.WebControls.TableCell();
                TCols col = new TCols();
                // Passing row 2 makes GetTextBox write the template markers.
                TextBox tb = GetTextBox(col, 2);
                tb.Attributes.Add("id", ClientID + "__td__" + 2 + "__" + (j + 1).ToString());
                tmpCell.Controls.Add(tb);

                tmpRow.Cells.Add(tmpCell);
            }
            _billtable.Rows.Add(tmpRow);

        }

        /// <summary>
        /// 设置表头
        /// </summary>
        private void SetHeader(System.Web.UI.WebControls.Table _billtable, System.Web.UI.WebControls.Table _billhead)
        {
            // Builds three rows: the visible header (id ending "__tr__1") for the body table, a
            // copy for the separate header table, and a hidden row of empty cells. The header goes
            // in at index 0 and the hidden row at the end; since ReadData runs afterwards, the
            // body table holds header, hidden row, then data rows.
            System.Web.UI.WebControls.TableHeaderRow tmpRow = new System.Web.UI.WebControls.TableHeaderRow();
            System.Web.UI.WebControls.TableHeaderRow tmpRow1 = new System.Web.UI.WebControls.TableHeaderRow();
            System.Web.UI.WebControls.TableRow tmpRow2 = new System.Web.UI.WebControls.TableRow();//序号
            tmpRow.Attributes.Add("id", this.ClientID + "__tr__1");
            // The fixed-header class and relative position apply only outside Input mode.
            if (_strFixHeaderCssName != null && _strFixHeaderCssName != "" && _tyloadtable != TableType.Input)
            {
                tmpRow.Attributes.Add("class", _strFixHeaderCssName);
                tmpRow.Style.Add("POSITION", "relative");
                tmpRow1.Attributes.Add("class", _strFixHeaderCssName);
            }
            // Both header rows get z-index 999 in every mode.
            tmpRow.Style.Add("z-index", "999");
            tmpRow1.Style.Add("z-index", "999");
            // A row-number column is added in front of the first real column, so real columns have
            // CellIndex 1..n and row-number cells index 0.
            for (int iCol = 0; iCol < _arrColumnsList.Count; iCol++)
            {
                TCols col = _arrColumnsList[iCol] as TCols;
                System.Web.UI.WebControls.TableHeaderCell td = new System.Web.UI.WebControls.TableHeaderCell();
                System.Web.UI.WebControls.TableHeaderCell td1 = new System.Web.UI.WebControls.TableHeaderCell();
                System.Web.UI.WebControls.TableCell td2 = new System.Web.UI.WebControls.TableCell();

                string _strColTitle = "";
                string _strHeadBGImageUrl = col.ColumnsHeaderBGImageUrl;//列读前景图片

                // Runs once, at the first column, to add the row-number header and its blank cell
                // in the hidden row.
                if (iCol == 0)
                {
                    //序号行头
                    tmpRow2.Cells.Add(new System.Web.UI.WebControls.TableCell());

                    System.Web.UI.WebControls.TableHeaderCell th = new System.Web.UI.WebControls.TableHeaderCell();
                    System.Web.UI.WebControls.TableHeaderCell th1 = new System.Web.UI.WebControls.TableHeaderCell();
                    th.Attributes.Add("id", ClientID + "__td__1__0");
                    th.Attributes.Add("CellIndex", "0");
                    th.Text = _strColTitle;
                    th1.Text = _strColTitle;
                    if (col.ColHCss != null && col.ColHCss != "")
                    {
                        th.Attributes.Add("class", col.ColHCss);
                        th1.Attributes.Add("class", col.ColHCss);
                    }
                    if (_tyloadtable == TableType.Input && col.NCheck && string.IsNullOrEmpty(_strHeadBGImageUrl) && !DesignMode)
                    {
                        _strHeadBGImageUrl = new System.Web.UI.Page().ClientScript.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources.Images.table_title_bg_ncheck.gif");
                    }
                    if (string.IsNullOrEmpty(_strHeadBGImageUrl)&& !DesignMode)
                    {
                        _strHeadBGImageUrl = new System.Web.UI.Page().ClientScript.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources.Images.table_title_bg.gif");
                    }
                    // The row-number width comes from RowNoWidth, so the default 40 gives "40px"
                    // on both header copies.
                    string strW = "20px";
                    //序号列宽度,可通过后台定义
                    strW = this._iRowNoWidth.Value.ToString() + "px";
                    th.Style.Add("width", strW);
                    th1.Style.Add("width", strW);
                    if (_tyloadtable == TableType.Input)
                    {
                        th.Attributes.Add("ColType", "0"); //当列表可以编辑时，颜色才可以手工设置
                    }
                    else
                    {
                        th.Attributes.Add("ColType", "5"); //当列表查询时，能查询出颜色
                    }
                    // Both header copies are titled with the fixed row-number label, replacing the
                    // empty title set above.
                    th.Text = "序号";
                    tmpRow.Cells.Add(th);
                    th1.Text = "序号";
                    tmpRow1.Cells.Add(th1);
                }

                // Fresh cells replace the ones created at the top of the loop for this column.
                td = new System.Web.UI.WebControls.TableHeaderCell();
                td1 = new System.Web.UI.WebControls.TableHeaderCell();
                td2 = new System.Web.UI.WebControls.TableCell();
                // Hidden columns stay in the markup with display:none so cell positions still
                // match the data rows.
                if (!col.Visible)
                {
                    td.Style.Add("display", "none");
                    td1.Style.Add("display", "none");
                    td2.Style.Add("display", "none");
                }
                tmpRow2.Cells.Add(td2);
                // Both header copies carry the column key as attribute key.
                td.Attributes.Add("key", col.ColumnsKey);
                td1.Attributes.Add("key", col.ColumnsKey);
                //当设置了必填后，下属列会强制换样式


                if (col.ColHCss != null && col.ColHCss != "")
                {
                    // Required columns get their ColHCss with "_ncheck" added, so "hd" becomes
                    // "hd_ncheck"; no class is written when ColHCss is empty.
                    if (col.NCheck)
                    {
                        td.Attributes.Add("class", col.ColHCss + "_ncheck");
                        td1.Attributes.Add("class", col.ColHCss + "_ncheck");
                    }
                    else
                    {
                        td.Attributes.Add("class", col.ColHCss);
                        td1.Attributes.Add("class", col.ColHCss);
                    }
                }


                if (_tyloadtable == TableType.Input && col.NCheck && string.IsNullOrEmpty(_strHeadBGImageUrl) && !DesignMode)
                {
                    _strHeadBGImageUrl = new System.Web.UI.Page().ClientScript.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources.Images.table_title_bg_ncheck.gif");
                }
                if (string.IsNullOrEmpty(_strHeadBGImageUrl)&& !DesignMode)
                {
                    _strHeadBGImageUrl = new System.Web.UI.Page().ClientScript.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources.Images.table_title_bg.gif");
                }

                // Header width comes straight from HeadWidth's text form, such as "120px".
                td.Style.Add("width", col.HeadWidth.ToString());
                td1.Style.Add("width", col.HeadWidth.ToString());

                // Columns without a name get a label "第n列" with the zero-based index and none of
                // the data attributes below.
                if (col.ColumnsName == null || col.ColumnsName == "")
                {
                    td.Text = _strColTitle + "第" + iCol.ToString() + "列";
                }
                else
                {
                    // Only the body header cell gets the data attributes; the copy in the header
                    // table gets just text and classes.
                    td.Attributes.Add("DataField", col.DataField);
                    //可以在数据上执行
                    if (_tyloadtable != TableType.Input)
                    {
                        // In browse modes, editable column types become None on the shared TCols,
                        // so every row renders them as plain text and the change remains for later
                        // renders.
                        if (col.ColumnsType == TableColumnsType.General || col.ColumnsType == TableColumnsType.DropDownList || col.ColumnsType == TableColumnsType.Refer || col.ColumnsType == TableColumnsType.eWebEditor)
                        {
                            col.ColumnsType = TableColumnsType.None;
                        }
                    }
                    // ColType is the enum's numeric value (GetHashCode of an int-based enum
                    // returns it), and DataType comes from SetColDataType, so DataType must not be
                    // null here.
                    td.Attributes.Add("ColType", col.ColumnsType.GetHashCode().ToString());
                    // Prefix and suffix settings and the required flag (NC) are exposed to the
                    // client here.
                    td.Attributes.Add("DataType", col.DataType.Trim().ToLower());
                    td.Attributes.Add("PrefixField", col.PrefixField);
                    td.Attributes.Add("PrefixValue", col.PrefixValue);
                    td.Attributes.Add("SuffixValue", col.SuffixValue);
                    td.Attributes.Add("SuffixField", col.SuffixField);
                    td.Attributes.Add("NC", col.NCheck.ToString().ToLower().Trim());
                    // The id is ClientID followed by the display name, with no separator.
                    td.Attributes.Add("id", ClientID + col.ColumnsName); //用于列排序
                    string strHeaderText = _strColTitle;
                    // Server-side sort links appear only in browse modes when the column has a
                    // DataField and the source has at least one row.
                    if (AllowSort && TableLoadType != TableType.Input && col.DataField != "" && _dtsource != null && _dtsource.Rows.Count > 0)
                    {
                        strHeaderText += "<a href=\"#\" class=\"t_sort\" onclick=\"return T_LoadSort('" + ClientID + "','" + col.DataField + "'," + PageIndex.ToString() + ");\" style=\"cursor:pointer\">" + col.ColumnsName + "</a>";
                        // SortField "Amount" or "Amount asc" puts ↑ after the Amount header; any
                        // other second word, such as "desc", puts ↓; other columns get no arrow.
                        string[] strTmp = SortField.Trim().Split(' ');
                        if (strTmp.Length == 1)
                        {
                            if (strTmp[0] == col.DataField)
                            {
                                strHeaderText += "↑";
                            }
                        }
                        else if (strTmp.Length == 2)
                        {
                            if (strTmp[0] == col.DataField)
                            {
                                if (strTmp[1].ToLower() == "asc")
                                {
                                    strHeaderText += "↑";

                                }
                                else
                                {
                                    strHeaderText += "↓";
                                }
                            }
                        }
                    }
                    else
                    {
                        //客户端
                        if (TableLoadType == TableType.Input)
                        {
                            // Input mode sorts on the client by the one-based column index.
                            strHeaderText += "<a href=\"#\" class=\"t_sort\" onclick=\"return T_LoadSort_Client('" + ClientID + "'," + (iCol + 1).ToString() + ");\" style=\"cursor:pointer\">" + col.ColumnsName + "</a>";

                        }
                        else
                        {
                            strHeaderText += col.ColumnsName;
                        }
                    }
                    //当ShowSelectAll==true时，才显示全选
                    if (col.ColumnsType == TableColumnsType.CheckBox && col.ShowSelectAll == true)
                    {
                        // A select-all checkbox replaces the header text entirely. The
                        // header-table copy gets id "__SelectALL", the body copy "__SelectALL2",
                        // and both call T_SelectAll with the column index and the column's change
                        // script.
                        HtmlInputCheckBox chk = new HtmlInputCheckBox();
                        chk.Attributes.Add("id", this.ClientID + "__SelectALL");
                        chk.Attributes.Add("onclick", "T_SelectAll(" + this.ClientID + "__tbIS," + (iCol + 1).ToString() + ",this.checked,'" + col.DoEdit_OnChange + "');");
                        td1.Controls.Add(chk);

                        HtmlInputCheckBox chk1 = new HtmlInputCheckBox();
                        chk1.Attributes.Add("id", this.ClientID + "__SelectALL2");
                        chk1.Attributes.Add("onclick", "T_SelectAll(" + this.ClientID + "__tbIS," + (iCol + 1).ToString() + ",this.checked,'" + col.DoEdit_OnChange + "');");
                        td.Controls.Add(chk1);
                    }
                    else
                    {
                        td.Text = strHeaderText;
                        td1.Text = strHeaderText;
                    }
                }
                //主要用于列从0开始排序
                td.Attributes.Add("CellIndex", (iCol + 1).ToString());
                // A red asterisk is added for required Refer columns with ShowNeedInput, and for
                // editor columns with ShowNeedInput in Input mode.
                if ((_tyloadtable == TableType.Input && col.ColumnsType == TableColumnsType.eWebEditor && col.ShowNeedInput) || (col.NCheck && col.ShowNeedInput && col.ColumnsType == TableColumnsType.Refer))
                {
                    Label lb = new Label();
                    lb.ForeColor = Color.Red;
                    lb.Text = "*";
                    td.Controls.Add(lb);
                    td1.Controls.Add(new Label { ForeColor = Color.Red, Text = "*" });
                }

                if (!col.Visible)
                {
                    td.Style.Add("display", "none");
                    td1.Style.Add("display", "none");
                }


                tmpRow.Cells.Add(td);
                tmpRow1.Cells.Add(td1);
            }
            // The body table is still empty here, so index 0 makes the header its first row.
            _billtable.Rows.AddAt(0, tmpRow);
            // This row's cells mirror the column layout but it is never shown.
            tmpRow2.Style.Add("display", "none");
            _billtable.Rows.Add(tmpRow2);

            // The separate header table holds only the copy row.
            _billhead.Rows.AddAt(0, tmpRow1);
        }
        #endregion

        #region privatet 设置表尾
        /// <summary>
        /// Builds the Input-mode footer: one 18px cell with class check-info-td containing an empty
        /// span whose id is "__" followed by ClientID and "_ts".
        /// </summary>
        private HtmlGenericControl SetContentFooter()
        {

            HtmlGenericControl div = new HtmlGenericControl("div");
            div.Attributes.Add("id", this.ClientID + "__Cfdiv");
            if (TableLoadType != TableType.Input)
            {
                div.Attributes.Add("class", "page_divcontent");
            }

            HtmlTable tbPage = new HtmlTable();
            tbPage.Attributes.Add("cellpadding", "0");
            tbPage.Attributes.Add("cellspacing", "0");
            tbPage.Attributes.Add("border", "0");
            tbPage.Attributes.Add("width", "100%");
            HtmlTableRow tmpRow1 = new System.Web.UI.HtmlControls.HtmlTableRow();
            HtmlTableCell tmpCell1 = new System.Web.UI.HtmlControls.HtmlTableCell();
            tmpCell1.Style.Add("height", "18px");
            tmpCell1.Attributes.Add("class", "check-info-td");
            // The span has no content when rendered.
            tmpCell1.InnerHtml = "<span   id=__"+ this.ClientID+"_ts></span>";
            tmpRow1.Cells.Add(tmpCell1);
            tbPage.Rows.Add(tmpRow1);

            div.Controls.Add(tbPage);
            return div;
        }
        #endregion

        #region private 设置div内容
        /// <summary>
        /// 设置div内容
        /// </summary>
        /// <param name="_div"></param>
        private void SetDivContent(HtmlGenericControl _div, HtmlGenericControl _divhead)
        {
            // Prepares the scrolling content div and the header div that DataBind adds before it.
            // The header div id ends in "__coh" and the div starts hidden, cannot take focus and
            // has scrolling turned off.
            _divhead.Attributes.Add("id", ClientID + "__coh");

            // The page-level instance uses id "__co" and shows the license RegHtml as the tooltip;
            // a headerless fragment uses "Tempco" with no tooltip.
            if (_blnIncludeHeader)
            {
                _div.Attributes.Add("id", ClientID + "__co");
                _div.Attributes.Add("title", _license.RegHtml);

            }
            else
            {
                _div.Attributes.Add("id", ClientID + "Tempco");
            }
            _div.Attributes.Add("tabindex", "0");//设置焦点：可以接收焦点的序列
            _div.Style.Add("outline", "none");//鼠标单击对象四周出现的虚线框取消
            _div.Attributes.Add("hidefocus", "true");//当对象获得焦点时应用此属性.如果属性设为true,对象将不显示虚线.
            _div.Attributes.Add("class", "t_divcontent");
            _divhead.Attributes.Add("class", "t_divcontent");
            _divhead.Attributes.Add("tabindex", "-1");//设置焦点：-1 无焦点
            _divhead.Style.Add("outline", "none");
            _divhead.Style.Add("overflow-x", "hidden");
            _divhead.Style.Add("overflow-y", "hidden");
            _divhead.Style.Add("display", "none");//取消显示
            // Scrolling always calls T_OnScroll_Head; Asyn mode also calls T_OnScroll.
            string strFun = "T_OnScroll_Head('" + ClientID + "');";
            if (_tyloadtable == TableType.Asyn)
            {
                strFun += "T_OnScroll('" + ClientID + "');";
            }
            _div.Attributes.Add("onscroll", strFun);
            if (DisplayPhone == false)
            {
                // Input mode sends keys to KT_KeyUD along with the delete-row function; browse
                // modes use T_OnKeyDown with the double-click and row-click functions and
                // T_OnKeyUp on key release.
                if (_tyloadtable == TableType.Input)
                {
                    _div.Attributes.Add("onkeydown", "return KT_KeyUD(event,'" + DeleteRowExeFun + "')");
                }
                else
                {


                    // Function names are placed inside single quotes in the script text, so a name
                    // containing a quote would change the script.
                    _div.Attributes.Add("onkeydown", "return T_OnKeyDown(" + ClientID + "__tbIS,'" + _strDblClickFun + "','" + _strRowClientClick + "');");
                    //如果_strDblClickFun存在，执行双击事件
                    if (_strDblClickFun != "")
                    {
                        _div.Attributes.Add("ondblclick", "T_OnDblClick('" + _strDblClickFun + "');");
                    }
                    //如果是单据列表，当使用键盘上下键退出时，执行界面显示的更新
                    _div.Attributes.Add("onkeyup", "T_OnKeyUp('" + ClientID + "','" + _strRowClientClick + "');");

                }
            }
            else
            {
                //如果_strDblClickFun存在，执行双击事件
                if (_strDblClickFun != "")
                {
                    // On phones a single click runs the double-click function.
                    _div.Attributes.Add("onclick", "T_OnDblClick('" + _strDblClickFun + "');");
                }
            }
            // Height.Value is 0 when no Height is set.
            double tmpH = this.Height.Value;
            //分页控件时，要回收30px
            if (_tyloadtable == TableType.Page)
            {
                // Example: Height 300px in Page mode gives a 270px content div.
                tmpH = tmpH - 30;
            }
            // Zero or negative results, such as an unset Height in Page mode (0 - 30), write no
            // height at all.
            if (tmpH > 0)
            {
                _div.Style.Add("height", tmpH.ToString() + "px");
            }
        }
        #endregion

        #region 构造模板div
        /// <summary>
        /// 构造模板div
        /// </summary>
        /// <param name="divIn"></param>
        /// <param name="divT"></param>
        private void CreateTemplateCol(out HtmlGenericControl divIn, out HtmlGenericControl divT)
        {
            // Returns two hidden divs through out parameters. divIn wraps a hidden table holding
            // the template row that CreateTableRow builds with row number 2 and no data, so its
            // attributes carry "##...##" markers for later substitution; divT is an empty hidden
            // div. Both ids take "Temp" forms when IncludeHeader is false.
            divIn = new HtmlGenericControl("div");
            if (_blnIncludeHeader)
            {
                divIn.Attributes.Add("id", ClientID + "__div");
            }
            else
            {
                divIn.Attributes.Add("id", ClientID + "__divTemp");
            }
            divIn.Style.Add("display", "none");
            System.Web.UI.WebControls.Table tbIn = new System.Web.UI.WebControls.Table();
            if (_blnIncludeHeader)
            {
                tbIn.Attributes.Add("id", ClientID + "__tbIn");
            }
            else
            {
                tbIn.Attributes.Add("id", ClientID + "__tbInTemp");
            }
            tbIn.Style.Add("display", "none");
            System.Web.UI.WebControls.TableRow trIn = new System.Web.UI.WebControls.TableRow();
            // In phone mode the template table holds an empty row.
            if (_blnDisplayPhone == false)
            {
                // Row number 2 selects template behaviour throughout CreateTableRow: the row is
                // hidden, numbered "##No##", and TableRowDataBind and colour conditions are
                // skipped.
                trIn = CreateTableRow(2, null, null, null, false);
            }
            tbIn.Rows.Add(trIn);

            divIn.Controls.Add(tbIn);


            // divT is created with an id and hidden, but no content.
            divT = new HtmlGenericControl("div");
            if (_blnIncludeHeader)
            {
                divT.Attributes.Add("id", ClientID + "__divT");
            }
            else
            {
                divT.Attributes.Add("id", ClientID + "__divTTemp");
            }
            divT.Style.Add("display", "none");
        }

        #endregion
        #region private 读取数据
        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="_billtable"></param>
        private void ReadData(System.Web.UI.WebControls.Table _billtable)
        {
            // Adds the visible data rows and any summary row to the body table, then sets the
            // range text and the table's state attributes. The last source row is treated as the
            // summary row: it is copied aside, removed from the default view, and the remaining
            // rows are sorted by SortField. Input and General show every row; Asyn and Page show
            // one window of rows.
            if (PageIndex > PageCount - 1)
            {
                // PageCount is taken from the table as it stands, before the summary row is
                // removed; for example PageIndex 5 with PageCount 3 becomes 2, and a negative
                // index becomes 0.
                PageIndex = PageCount - 1;
            }
            if (PageIndex < 0)
            {
                PageIndex = 0;
            }
            int iRecordCount = 0;//所有记录数，用于加载所有数据时的记录数
            int iCurrPage_First = 0;//当前记录开始行
            int iCurrPage_Last = 0; //当前记录最后行

            // With a null or empty source nothing is added, and the footer below reports a range
            // of 1 - 0 out of 0 records.
            if (_dtsource != null && _dtsource.Rows.Count > 0)
            {
                #region 最后一行移动到DataTable最上面
                //最后一行数据为汇总行，不参与排序
                object[] _objColumn;// 不考虑列之间关系直接使用行数组
                // ItemArray copies the summary row's values into a one-row clone, so drvSumRow
                // keeps them after the original row is deleted.
                _objColumn = _dtsource.Rows[_dtsource.Rows.Count - 1].ItemArray;
                // Clone copies the schema only, so the copied values fit the same columns.
                DataTable dtTemp = _dtsource.Clone();
                dtTemp.Rows.Add(_objColumn);
                DataRowView drvSumRow;
                drvSumRow = dtTemp.DefaultView[0];
                //移除最后一行
                DataView dv = _dtsource.DefaultView;
                // Deleting through DefaultView changes _dtsource itself. DataBind appended the
                // summary row just before, and the Ajax methods load the cached table, which also
                // ends with it.
                dv.Delete(dv.Count - 1);
                // The sort is applied after the summary row is gone, so it never moves among the
                // data rows.
                if (this.SortField != "")
                {
                    dv.Sort = this.SortField;
                }
                #endregion
                iCurrPage_First = 0;//默认从第一行开始     
                // By default the whole view is shown; only Asyn and Page narrow the window below.
                iCurrPage_Last = dv.Count;
                _blnNextNeedGet = false;
                iRecordCount = (dv.Count);//总记录数

                // Asyn and Page share the same window arithmetic; they differ only in how the
                // client moves on and where the summary rows go.
                if (TableLoadType == TableType.Asyn || TableLoadType == TableType.Page)
                {
                    // Page 0 covers rows 0 to InitSize-1, and NextNeedGet becomes true as soon as
                    // the view has InitSize rows or more.
                    if (PageIndex == 0)
                    {
                        iCurrPage_First = (0);
                        iCurrPage_Last = (InitSize);
                        if (dv.Count < iCurrPage_Last)
                        {
                            _blnNextNeedGet = false;
                        }
                        else
                        {
                            _blnNextNeedGet = true;
                        }
                    }
                    else
                    {
                        // Example: InitSize 100, PageSize 50, PageIndex 2 gives rows 150 to 199,
                        // and NextNeedGet is true when the view has at least 200 rows.
                        iCurrPage_First = ((PageIndex - 1) * PageSize + InitSize); // 
                        iCurrPage_Last = (PageIndex * PageSize + InitSize);
                        if (dv.Count < iCurrPage_Last)
                        {
                            _blnNextNeedGet = false;
                        }
                        else
                        {
                            _blnNextNeedGet = true;
                        }
                    }
                }

                #region 创建色标表
                // Builds the colour table: each Condition with a non-empty SQL and Color becomes a
                // row. SQL is HTML-decoded and its relative-time tokens are expanded by
                // ReplaceColorCondition; any failure is replaced by one generic exception.
                DataTable dtColor = new DataTable();
                if (ColorCodeXML != "")
                {
                    dtColor.Columns.Add("SQL");
                    dtColor.Columns.Add("Color");
                    try
                    {
                        XmlDocument xmldoc = new XmlDocument();
                        xmldoc.LoadXml(ColorCodeXML);
                        XmlNodeList lstcons = xmldoc.SelectNodes("//Conditions/Condition");
                        for (int i = 0; i < lstcons.Count; i++)
                        {
                            string strCon = "";//色标条件
                            string strColor = ""; //颜色
                            XmlNode xn = lstcons[i].SelectSingleNode("SQL");
                            if (xn != null && xn.InnerXml != "")
                            {
                                // Decoding turns entities such as "&lt;" back into operators
                                // before the condition is used as a DataTable filter.
                                strCon = HttpContext.Current.Server.HtmlDecode(xn.InnerXml);
                            }

                            xn = lstcons[i].SelectSingleNode("Color");
                            if (xn != null && xn.InnerXml != "")
                            {
                                strColor = xn.InnerXml;
                            }
                            if (!string.IsNullOrEmpty(strCon) && !string.IsNullOrEmpty(strColor))
                            {
                                strCon = ReplaceColorCondition(strCon);
                                dtColor.Rows.Add(dtColor.NewRow());
                                dtColor.Rows[dtColor.Rows.Count - 1]["SQL"] = strCon;
                                dtColor.Rows[dtColor.Rows.Count - 1]["Color"] = strColor;
                            }
                        }
                    }
                    catch
                    {
                        // The original exception's message is dropped here, unlike CreateTableRow,
                        // which adds it.
                        throw new Exception("色标条件或者颜色值有误。");
                    }
                }

                #endregion
                // With a summary row at the top, every data row number shifts down by one.
                int iSumRowOffset = 0;
                //第一行汇总
                if (_tsumcolpos == TableSumColPos.Top)
                {
                    iSumRowOffset = 1;
                    // In Asyn mode the top summary row is drawn only with the first chunk, so it
                    // appears once.
                    if (_tyloadtable == TableType.Page || (_tyloadtable == TableType.Asyn && PageIndex == 0) || _tyloadtable == TableType.General || _tyloadtable == TableType.Input)
                    {
                        System.Web.UI.WebControls.TableRow tmpRow = new System.Web.UI.WebControls.TableRow();
                        if (_blnDisplayPhone == false)
                        {
                            // On page 0 the top summary row gets row number 3 (2 + 0 + 1), shown
                            // as 1; blnSumRow makes its cells titled sum or average.
                            tmpRow = CreateTableRow(2 + iCurrPage_First + 1, null, drvSumRow, dtColor,true);
                        }
                        else
                        {
                            tmpRow = CreateTableRow_Phone(2 + iCurrPage_First + 1, null, drvSumRow, dtColor);
                        }
                        _billtable.Rows.Add(tmpRow);
                    }
                }

                // iRow survives the loop, and the bottom summary row uses it as its position.
                int iRow = iCurrPage_First;
                // iRowEnd is the window end capped at the record count.
                int iRowEnd = iRecordCount > iCurrPage_Last ? iCurrPage_Last : iRecordCount;
                for (; iRow < iRecordCount && iRow < iRowEnd; iRow++)
                {
                    System.Web.UI.WebControls.TableRow tmpRow = new System.Web.UI.WebControls.TableRow();
                    DataRowView drv1 = dv[iRow];
                    if (_blnDisplayPhone == false)
                    {
                        // Row numbers start at 3, since 1 is the header and 2 the template. Five
                        // rows on page 0 with no top summary get 3 to 7 and are shown as 1 to 5;
                        // with a top summary they get 4 to 8.
                        tmpRow = CreateTableRow(2 + iRow + 1 + iSumRowOffset, null, drv1, dtColor,false);

                    }
                    else
                    {
                        tmpRow = CreateTableRow_Phone(2 + iRow + 1 + iSumRowOffset, null, drv1, dtColor);
                    }
                    _billtable.Rows.Add(tmpRow);
                }

                //最后一行汇总
                if (_tsumcolpos == TableSumColPos.Bottom)
                {

                    // In Asyn mode the bottom summary row is drawn only when no rows remain after
                    // this window, so it follows the last chunk.
                    if (_tyloadtable == TableType.Page || (_tyloadtable == TableType.Asyn && _blnNextNeedGet == false) || _tyloadtable == TableType.General || _tyloadtable == TableType.Input)
                    {

                        System.Web.UI.WebControls.TableRow tmpRow = new System.Web.UI.WebControls.TableRow();

                        if (_blnDisplayPhone == false)
                        {
                            // After the loop iRow normally equals iRowEnd, so the summary row
                            // comes right after the last data row, for example 6 after data rows 3
                            // to 5.
                            tmpRow = CreateTableRow(2 + (iRowEnd > iRow ? iRow : iRowEnd) + 1, null, drvSumRow, dtColor,true);
                        }
                        else
                        {
                            tmpRow = CreateTableRow_Phone(2 + (iRowEnd > iRow ? iRow : iRowEnd) + 1, null, drvSumRow, dtColor);
                        }
                        _billtable.Rows.Add(tmpRow);
                    }
                }
            }

            // Only Page mode starts the range anywhere other than 1; Asyn reports a running range
            // that always starts at 1.
            int nFirstPageIndex = iCurrPage_First + 1;
            if (TableLoadType == TableType.Asyn || TableLoadType == TableType.General || TableLoadType == TableType.Input)
            {
                nFirstPageIndex = 1;
            }
            else if (TableLoadType == TableType.Page)
            {
                nFirstPageIndex = iCurrPage_First + 1;
            }

            // Example: Page mode, page 2 with InitSize 100, PageSize 50 and 400 records reads "显示
            // 151 - 200条，共 400 条"; the upper figure never exceeds the record count.
            _strPageFooter = "显示 " + nFirstPageIndex.ToString() + " - " + ((iCurrPage_Last > iRecordCount) ? iRecordCount : iCurrPage_Last).ToString() + "条，共 " + iRecordCount.ToString() + " 条 ";
            // TableRowCount counts the header and template rows plus the records; the attributes
            // after it pass the cache id, page, NextNeedGet, sort and phone flag to the client
            // scripts.
            _billtable.Attributes.Add("TableRowCount", (2 + iRecordCount).ToString());
            _billtable.Attributes.Add("CacheID", _strCacheID);
            _billtable.Attributes.Add("PageIndex", this._iPageIndex.ToString());
            _billtable.Attributes.Add("NextNeedGet", _blnNextNeedGet.ToString().ToLower());
            _billtable.Attributes.Add("SortField", this.SortField.Trim());
            _billtable.Attributes.Add("phone", DisplayPhone.ToString().ToLower().Trim());
        }
        #endregion

        #region private 生成输出行
        /// <summary>
        /// 生成输出行
        /// </summary>
        /// <param name="_iCurrentRow">当前行</param>
        /// <param name="_xnData">输出数据</param>
        /// <param name="drv">行数据</param>
        /// <param name="dtColor">色标表</param>
        /// <param name="blnSumRow">是否汇总行</param>
        /// <returns></returns>
        private System.Web.UI.WebControls.TableRow CreateTableRow(
            int _iCurrentRow,
            System.Xml.XmlNode _xnData,
            DataRowView drv, 
            DataTable dtColor, 
            bool blnSumRow)
        {
            // Builds one desktop row. _iCurrentRow is 2 for the hidden template and 3 or more for
            // data and summary rows, and the number displayed is _iCurrentRow-2. Values are read
            // from drv and formatted, passed through TableRowDataBind, coloured by the first
            // matching condition, and each column then gets the control its type calls for.
            System.Web.UI.WebControls.TableRow trBar = new System.Web.UI.WebControls.TableRow();
            string strAttrClickColor = "";
            // Only Input rows get an id, and the delete box's id further down is built from it.
            if (TableLoadType == TableType.Input)
            {
                trBar.Attributes.Add("id", ClientID + "__tr__" + _iCurrentRow);
            }
            if (TableLoadType == TableType.Input)
            {
                // Input rows are highlighted through T_ClickCellForInput and mouse-over/out
                // handlers; browse rows call T_C_R with the row-click function.
                strAttrClickColor = _blnallowtrclickcolor ? "T_ClickCellForInput();" : "";
                trBar.Attributes.Add("onmouseover", "T_TR_MOver(this);");
                trBar.Attributes.Add("onmouseout", "T_TR_MOut(this);");
            }
            else
            {
                //行浏览

                int nCtlType = TableLoadType == TableType.Input ? 1 : 2; //1时表示输入,2时表示浏览
                // nCtlType is always 2 in this branch.
                strAttrClickColor = _blnallowtrclickcolor ? "T_C_R('" + ClientID + "',this," + nCtlType + ",'" + ((_iCurrentRow >= 2) ? _strRowClientClick : "") + "',true);" : "";


            }
            if (strAttrClickColor != "")
            {
                trBar.Attributes.Add("onclick", strAttrClickColor);
            }

            // The template row is hidden but still fully built, so it can serve as a pattern.
            if (_iCurrentRow == 2)
            {
                trBar.Attributes.Add("style", "display:none;");
            }


            //如果当前行有数据定义，则解析其中的控件数据结构


            TCols[] arrCols = new TCols[_arrColumnsList.Count];
            // Every row works on copies of the column definitions with one-based CellNumber, so a
            // TableRowDataBind handler can change a cell's settings for this row only.
            for (int i = 0; i < _arrColumnsList.Count; i++)
            {
                arrCols[i] = (_arrColumnsList[i] as TCols).Copy();
                arrCols[i].CellNumber = i + 1;
            }
            // Passing _iCurrentRow-2 gives the template 0 and the first data row 1.
            TableRow trData = new TableRow(arrCols, _iCurrentRow - 2);
            // The template and any row without data skip value extraction, and all their cells
            // stay empty.
            if (drv != null)
            {
                for (int i = 0; i < _arrColumnsList.Count; i++)
                {
                    TCols _col1 = _arrColumnsList[i] as TCols;

                    string strValue = "";
                    string strDataField = _col1.DataField;
                    if (strDataField != null && strDataField != "")
                    {
                        // A one-part field gives its value; two or three parts are joined with
                        // "∨", so "ID|Code|Name" might give "7∨A01∨Widget". A column absent from
                        // the row throws, the catch swallows it, and the cell stays empty.
                        string[] arrDataField = strDataField.Split(new char[] { '|' });
                        if (arrDataField.Length == 1)
                        {
                            try
                            {
                                strValue = drv[arrDataField[0]].ToString();
                            }
                            catch { }
                        }
                        else if (arrDataField.Length == 2)// 名称(父类值，子类值)
                        {
                            try
                            {
                                strValue = drv[arrDataField[0]].ToString() + "∨" + drv[arrDataField[1]].ToString();
                            }
                            catch { }
                        }
                        else if (arrDataField.Length == 3) //名称(ID值，CODE值，名称值)
                        {
                            try
                            {
                                strValue = drv[arrDataField[0]].ToString() + "∨" + drv[arrDataField[1]].ToString() + "∨" + drv[arrDataField[2]].ToString();
                            }
                            catch { }
                        }
                    }
                    // Formatting happens only with a registered license; without one the raw text
                    // from the data is shown.
                    if (_license.Registered)
                    {
                        if (_col1.ColDataType == DataFieldType.Date)
                        {
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                // DateTime.Parse uses the current culture and is not caught here,
                                // so text that isn't a date stops the render.
                                strValue = DateTime.Parse(strValue).ToString("yyyy-MM-dd");
                            }
                        }
                        else if (_col1.ColDataType == DataFieldType.DateTime)
                        {
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                strValue = DateTime.Parse(strValue).ToString("yyyy-MM-dd HH:mm:ss");
                            }
                        }
                        else if (_col1.ColDataType == DataFieldType.Number)
                        {
                            // Numbers are rounded by Common.RoundPro only when ColDigits is zero
                            // or more; a negative ColDigits keeps the raw text.
                            if (!string.IsNullOrEmpty(strValue) && _col1.ColDigits >= 0)
                            {
                                strValue = Common.RoundPro(strValue, _col1.ColDigits);
                            }
                        }
                    }
                    // Text and Title start the same; a handler can change either one.
                    trData.Cell[i].Text = strValue;
                    trData.Cell[i].Title = strValue;
                }
            }


            //表头不计算
            TableRowDataBindEventArgs trDataBindArgs = new TableRowDataBindEventArgs(trData);

            // Raised for data and summary rows but never for the template, and after formatting,
            // so handlers see display text.
            if (this.TableRowDataBind != null && _iCurrentRow > 2)
            {
                //関数が登録されている場合はイベントを起生する。
                this.TableRowDataBind(this, trDataBindArgs);
            }

            #region 增加色标处理
            //根据定制的条件，填色
            if (_license.Registered && dtColor != null)
            {
                // Conditions are tested only on rows above 2, which always carry data, so drv is
                // not null below.
                if (dtColor.Rows.Count > 0 && _iCurrentRow > 2)
                {
                    try
                    {
                        object[] _objColumn;// 不考虑列之间关系直接使用行数组
                        // The row is copied into a one-row clone so each condition can be run
                        // through DataTable.Select.
                        _objColumn = drv.Row.ItemArray;
                        DataTable dtTemp = new DataTable();
                        dtTemp = drv.Row.Table.Clone();
                        dtTemp.Rows.Add(_objColumn);
                        // The first condition that selects the row wins, and its colour replaces
                        // any BGColor a handler set.
                        for (int rr = 0; rr < dtColor.Rows.Count; rr++)
                        {
                            string strSql = dtColor.Rows[rr]["SQL"].ToString().Trim();
                            string strColor = dtColor.Rows[rr]["Color"].ToString().Trim();
                            if (!string.IsNullOrEmpty(strSql) && !string.IsNullOrEmpty(strColor))
                            {
                                // GetSysDateWhere rewrites only a condition that ends in
                                // "#sysdate#"; other conditions pass through unchanged.
                                strSql = GetSysDateWhere(strSql);
                                // Select returns the one row or nothing, so a match means exactly
                                // one result.
                                if (dtTemp.Select(strSql).Length == 1)
                                {

                                    trData.BGColor = strColor;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any filter error, such as a bad column name, becomes one exception that
                        // includes the original message.
                        throw new Exception("色标条件或者颜色值有误。" + ex.Message);
                    }
                }
            }
            #endregion

            //如果当前行数据有背景色属性，则定制背景色属性
            string strRowCssClass = "";
            // These variables are filled from the row background below and decide the text colour
            // and classes.
            string strCSSClass = "";
            string strTrForeColor = "";
            string link_text_class = "";
            // The template never gets a background, even when a handler or condition sets one.
            if (trData.BGColor != null && trData.BGColor != "" && _iCurrentRow != 2)
            {
                trBar.Style.Add("background-color", trData.BGColor);
                //如果背景色不是白色，则文本色取反
                if (trData.BGColor.ToLower().Trim() != "#ffffff")
                {
                    // Any background other than exactly "#ffffff" (case and spaces ignored) gets
                    // white text and class f_white; "#FFFFFF" gets black text.
                    strTrForeColor = "#ffffff";
                    strCSSClass = "f_white";
                }
                else
                {
                    strTrForeColor = "#000000";
                    strCSSClass = "f_black";
                }
            }
            else
            {
                // Rows with no background, and the template, get black text plus class b_white.
                link_text_class = "b_white";
                strTrForeColor = "#000000";
                strCSSClass = "f_black";
            }
            // bc and fc are always written, empty when there is no background.
            trBar.Attributes.Add("bc", trData.BGColor);
            trBar.Attributes.Add("fc", strTrForeColor);

            //如果没有前景色属性，使用默认前景色
            if (trData.ForeColor == null || trData.ForeColor == "")
            {
                // A ForeColor set by a handler is kept; otherwise the contrast colour chosen above
                // is used.
                trData.ForeColor = strTrForeColor;
            }
            // The template row never gets the f_ class.
            if (trData.ForeColor != null && trData.ForeColor != "" && _iCurrentRow != 2)
            {
                strRowCssClass += strCSSClass;
            }
            // Example results: "f_white " for a coloured row and "f_black b_white" for a plain
            // one.
            strRowCssClass = strRowCssClass + " " + link_text_class;
            if (strRowCssClass.Trim() != "")
            {
                trBar.Attributes.Add("class", strRowCssClass);
            }

            //根据当前行中列数量及当前值，设置列状态
            #region 逐个生成列
            for (int j = 0; j < _arrColumnsList.Count; j++)
            {
                string _colvalue = ""; //当前列值
                string _colvaluetitle = "";//当前列值的标题解释
                // Values are read from the event's row, so edits a handler made to Text or Title
                // are what gets rendered.
                if (trDataBindArgs.Row.Cell[j].Text != null)
                {
                    _colvalue = trDataBindArgs.Row.Cell[j].Text;
                }
                if (trDataBindArgs.Row.Cell[j].Title != null)
                {
                    _colvaluetitle = trDataBindArgs.Row.Cell[j].Title;
                }

                #region 前台缀值处理
                //前台缀值处理 
                TCols col = trDataBindArgs.Row.Cell[j];
                string strPrefixValue = "";//缀值
                string strSuffixValue = "";//缀值
                // A fixed PrefixValue or SuffixValue takes priority; only when it is empty is the
                // value read from PrefixField or SuffixField in the current row, and only if that
                // column exists. Without a license both stay empty.
                if (_license.Registered)
                {
                    strPrefixValue = col.PrefixValue;
                    strSuffixValue = col.SuffixValue;
                    if (drv != null)
                    {
                        string strPrefixField = col.PrefixField;//缀字段
                        //输入优于见
                        if (strPrefixField != null && strPrefixField != "" && col.PrefixValue == "" && drv != null && drv.Row.Table.Columns.Contains(strPrefixField))
                        {
                            strPrefixValue = drv[strPrefixField].ToString();
                        }
                        string strSuffixField = col.SuffixField;//后缀字段
                        //输入优于见
                        if (strSuffixField != null && strSuffixField != "" && col.SuffixValue == "" && drv != null && drv.Row.Table.Columns.Contains(strSuffixField))
                        {
                            strSuffixValue = drv[strSuffixField].ToString();
                        }
                    }
                }

                #endregion
                //生成TableCell
                System.Web.UI.WebControls.TableCell trBarCell = new System.Web.UI.WebControls.TableCell();
                // Before the first column a row-number cell with class t_i_n is inserted, so data
                // cells start at position 1.
                if (j == 0)
                {
                    System.Web.UI.WebControls.TableCell tableCell1 = new System.Web.UI.WebControls.TableCell();
                    tableCell1.Attributes.Add("class", "t_i_n");
                    // The template shows "##No##" in place of a number.
                    string strNumber = (_iCurrentRow == 2) ? "##No##" : (_iCurrentRow - 2).ToString();


                    //判断是输入或查看，输入时，添加 控件
                    if (_tyloadtable == TableType.Input)
                    {
                        // In Input mode the number sits in a disabled, read-only text box with id
                        // ending "__td__{row}__0".
                        tableCell1.Attributes.Add("id", ClientID + "__I__" + (_iCurrentRow) + "__" + 0);
                        System.Web.UI.WebControls.TextBox tbStart = new System.Web.UI.WebControls.TextBox();
                        tbStart.Attributes.Add("class", "input_noline");
                        tbStart.Style.Add("width", "100%");
                        tbStart.Text = strNumber;
                        tbStart.ReadOnly = true;
                        tbStart.Enabled = false;
                        tbStart.Attributes.Add("id", ClientID + "__td__" + (_iCurrentRow) + "__" + j);

                        tableCell1.Controls.Add(tbStart);
                        // A hidden "X" box follows the number box; its id is the row id plus
                        // "__d".
                        System.Web.UI.WebControls.TextBox tbStart1 = new System.Web.UI.WebControls.TextBox();
                        tbStart1.Attributes.Add("class", "input_noline");
                        tbStart1.Style.Add("width", "100%");
                        tbStart1.Style.Add("text-align", "center");
                        tbStart1.Style.Add("cursor", "pointer");
                        tbStart1.Style.Add("display", "none");
                        tbStart1.Text = "X";
                        tbStart1.ReadOnly = true;
                        tbStart1.ToolTip = "删除本行";

                        //删除行 
                        tbStart1.Attributes.Add("id", trBar.Attributes["id"] + "__d");
                        // Clicking it calls T_TR_DC with DeleteRowExeFun.
                        tbStart1.Attributes.Add("onclick", "T_TR_DC('" + DeleteRowExeFun + "')");
                        tableCell1.Controls.Add(tbStart1);
                    }
                    else
                    {
                        // Browse modes show the number as plain cell text.
                        tableCell1.Text = strNumber;
                    }


                    trBar.Cells.Add(tableCell1);


                }

                //判断是输入或查看，输入时，添加 控件
                if (_tyloadtable == TableType.Input)
                {
                    // In Input mode cells get ids "__I__{row}__{col}" and their controls
                    // "__td__{row}__{col}", with one-based col.
                    trBarCell.Attributes.Add("id", ClientID + "__I__" + (_iCurrentRow) + "__" + (j + 1));

                }

                // ColICss starts the cell's class list, and CheckBox and None columns add
                // alignment classes to it below.
                string strClassName = "";
                if (col.ColICss != null && col.ColICss != "")
                {
                    strClassName += col.ColICss;
                }
                //当执行查询时，默认查询用的元素集合中的单元格
                if (_tyloadtable != TableType.Input)
                {
                    // The same browse-mode change to None as in SetHeader, applied here to this
                    // row's copy.
                    if (col.ColumnsType == TableColumnsType.General || col.ColumnsType == TableColumnsType.DropDownList || col.ColumnsType == TableColumnsType.Refer || col.ColumnsType == TableColumnsType.eWebEditor)
                    {
                        col.ColumnsType = TableColumnsType.None;
                    }
                }
                // General: text box with optional prefix and suffix spans around it.
                if (col.ColumnsType == TableColumnsType.General)
                {
                    // GetTextBox receives the row number, so the template gets markers.
                    TextBox tbTemp = GetTextBox(col, _iCurrentRow);
                    if (trData.ForeColor != null && trData.ForeColor != "")
                    {
                        tbTemp.Style.Add("color", trData.ForeColor);
                    }

                    // The id is set after GetTextBox and so replaces any id it gave.
                    tbTemp.Attributes.Add("id", this.ClientID + "__td__" + (_iCurrentRow) + "__" + (j + 1));
                    //用于输入时，文本框中的显示
                    if (_colvalue != "")
                    {
                        tbTemp.Text = _colvalue;
                    }
                    else
                    {
                        tbTemp.Text = "";
                    }
                    if (_colvaluetitle != "")
                    {
                        tbTemp.ToolTip = _colvaluetitle;
                    }
                    // strPrefix only decides whether a prefix span is added; the span itself is a
                    // control holding strPrefixValue as InnerText.
                    string strPrefix = strPrefixValue == "" ? "" : "<span t=\"1\">" + strPrefixValue + "</span>";
                    // In the template an empty prefix span appears whenever PrefixField is set, so
                    // a value can be placed there later.
                    if (_iCurrentRow == 2 && strPrefixValue == "" && col.PrefixField != "")
                    {
                        strPrefix = "<span t=\"1\"></span>";
                    }

                    if (strPrefix != "")
                    {
                        // The t="1" attribute marks a prefix span and t="2" a suffix span.
                        System.Web.UI.HtmlControls.HtmlGenericControl pt = new HtmlGenericControl("span");
                        pt.Attributes.Add("t", "1");
                        pt.InnerText = strPrefixValue;
                        trBarCell.Controls.Add(pt);
                    }
                    trBarCell.Controls.Add(tbTemp);
                    // Suffix spans follow the same rules as prefix spans.
                    string strSuffix = strSuffixValue == "" ? "" : "<span t=\"2\">" + strSuffixValue + "</span>";
                    if (_iCurrentRow == 2 && strSuffixValue == "" && col.SuffixField != "")
                    {
                        strSuffix = "<span t=\"2\"></span>";
                    }
                    if (strSuffix != "")
                    {
                        System.Web.UI.HtmlControls.HtmlGenericControl pt1 = new HtmlGenericControl("span");
                        pt1.Attributes.Add("t", "2");
                        pt1.InnerText = strSuffixValue;
                        trBarCell.Controls.Add(pt1);
                    }
                }
                else if (col.ColumnsType == TableColumnsType.DropDownList)
                {
                    // DropDownList: the control from GetDropDownList, coloured and given a cell
                    // id.
                    DropDownList ddlTemp = GetDropDownList(col, _iCurrentRow);

                    if (trData.ForeColor != null && trData.ForeColor != "")
                    {
                        ddlTemp.Style.Add("color", trData.ForeColor);
                    }
                    ddlTemp.Attributes.Add("id", ClientID + "__td__" + (_iCurrentRow) + "__" + (j + 1));
                    // Only values already among the Items are selected; any other value leaves the
                    // default selection.
                    if (_colvalue != "")
                    {
                        if (ddlTemp.Items.FindByValue(_colvalue) != null)
                        {
                            ddlTemp.SelectedValue = _colvalue;
                        }

                    }
                    trBarCell.Controls.Add(ddlTemp);
                }
                else if (col.ColumnsType == TableColumnsType.Refer)
                {
                    // Without a license Refer cells stay empty.
                    if (_license.Registered)
                    {
                        Refer rfTemp = GetRefer(col, _iCurrentRow);
                        if (trData.ForeColor != null && trData.ForeColor != "")
                        {
                            rfTemp.ForeColor = trData.ForeColor;
                        }
                        // The Refer ID is relative ("_td__{row}__{col}"), not the full
                        // ClientID-based id that other controls get.
                        rfTemp.ID = "_td__" + (_iCurrentRow) + "__" + (j + 1);
                        if (_colvalue != "")
                        {
                            try
                            {
                                // The value splits on "∨" into ID, code and text; with fewer parts
                                // the index error is ignored after the earlier assignments, so
                                // "5∨A01" sets ID and code and leaves TextValue empty.
                                string[] arrValue = _colvalue.Split(new char[] { '∨' });
                                rfTemp.IDValue = arrValue[0];
                                rfTemp.CodeValue = arrValue[1];
                                rfTemp.TextValue = arrValue[2];
                            }
                            catch { }
                        }
                        //设计模式下执行
                        if (this.DesignMode)
                        {
                            try
                            {
                                // In the designer GetBillTable is tried for the preview, and
                                // errors are ignored.
                                rfTemp.GetBillTable();
                            }
                            catch { }
                            trBarCell.Controls.Add(rfTemp);
                        }
                        else
                        {
                            trBarCell.Controls.Add(rfTemp);
                        }
                    }
                }
                else if (col.ColumnsType == TableColumnsType.eWebEditor)
                {

                    // Editor column: a hidden textarea holds the first "∨" part of the value, and
                    // iframe markup is added to the cell text.
                    HtmlTextArea taTemp = new HtmlTextArea();

                    taTemp.Attributes.Add("id", this.ClientID + "__td__" + (_iCurrentRow) + "__" + (j + 1));
                    taTemp.Attributes.Add("alt", col.ColumnsName);
                    taTemp.Style.Add("display", "none");
                    taTemp.Rows = 1;
                    taTemp.Cols = 1;
                    // The template gets a marker for ncheck; data rows get "true" or "false".
                    if (_iCurrentRow == 2)
                    {
                        //当为第二行时，是表格编辑公共模板，可以为XML后台替换值
                        taTemp.Attributes.Add("ncheck", col.NCheck ? "##1##" : "##0##");
                    }
                    else
                    {
                        taTemp.Attributes.Add("ncheck", col.NCheck.ToString().ToLower());
                    }
                    // Only the first "∨" part reaches the textarea.
                    if (_colvalue != "")
                    {
                        try
                        {
                            string[] arrValue = _colvalue.Split(new char[] { '∨' });
                            taTemp.Value = arrValue[0];
                        }
                        catch { }
                    }
                    // The iframe src is eWebEditorURL with query parameters id (ClientID, "_" and
                    // the textarea's ClientID) and style; blur and focus handlers are added only
                    // when set.
                    trBarCell.Text += "<iframe " + (col.eWebEditor_OnBlur == "" ? "" : (" onblur=\"" + col.eWebEditor_OnBlur + "\"")) + (col.eWebEditor_OnFocus == "" ? "" : (" onfocus=\"" + col.eWebEditor_OnFocus + "\"")) + " id=\"" + this.ClientID + "__eWebE__" + (_iCurrentRow) + "__" + (j + 1) + "\" src=\"" + col.eWebEditorURL + "?id=" + this.ClientID + "_" + taTemp.ClientID + "&style=" + col.eWebEditorStyle + "\" frameborder=\"0\" scrolling=\"no\" width=\"" + col.eWebEditorWidth + "\" height=\"" + col.eWebEditorHeight + "\"></iframe>";


                    trBarCell.Controls.Add(taTemp);
                }
                else if (col.ColumnsType == TableColumnsType.CheckBox)
                {
                    // CheckBox and None columns put alignment on the cell's class, whereas
                    // GetTextBox puts it on the input.
                    if (col.CellTextAlign == Align.Right)
                    {
                        strClassName += " t_R";
                    }
                    else if (col.CellTextAlign == Align.Center)
                    {
                        strClassName += " t_C";
                    }

                    HtmlInputCheckBox cbkTemp = GetCheckBox(col, _iCurrentRow);
                    cbkTemp.Attributes.Add("id", this.ClientID + "__td__" + (_iCurrentRow) + "__" + (j + 1));
                    if (_colvalue != "")
                    {
                        // "1" or "true" (trimmed, any case) checks the box; any other value leaves
                        // it unchecked.
                        if (_colvalue.Trim() == "1" || _colvalue.Trim().ToLower() == "true")
                        {
                            try
                            {
                                cbkTemp.Checked = true;
                            }
                            catch { }
                        }
                    }
                    trBarCell.Controls.Add(cbkTemp);
                }
                else if (col.ColumnsType == TableColumnsType.None)
                {
                    // None: read-only text with the same alignment classes.
                    if (col.CellTextAlign == Align.Right)
                    {
                        strClassName += " t_R";
                    }
                    else if (col.CellTextAlign == Align.Center)
                    {
                        strClassName += " t_C";
                    }
                    // Text, prefix and suffix are HTML-encoded here, unlike the literal prefix
                    // text built in the General branch.
                    string strPrefix = strPrefixValue == "" ? "" : "<span t=\"1\">" + HttpUtility.HtmlEncode(strPrefixValue) + "</span>";

                    if (_iCurrentRow == 2 && strPrefixValue == "" && col.PrefixField != "")
                    {
                        strPrefix = "<span t=\"1\"></span>";
                    }
                    string strSuffix = strSuffixValue == "" ? "" : "<span t=\"2\">" + HttpUtility.HtmlEncode(strSuffixValue) + "</span>";

                    if (_iCurrentRow == 2 && strSuffixValue == "" && col.SuffixField != "")
                    {
                        strSuffix = "<span t=\"2\"></span>";
                    }
                    // An empty value leaves the cell empty, so prefix and suffix are not shown
                    // either.
                    if (_colvalue != "")
                    {
                        trBarCell.Text = strPrefix + HttpUtility.HtmlEncode(_colvalue) + strSuffix;
                    }
                    // The title attribute carries the cell's Title, which may differ from its text
                    // if a handler changed one of them.
                    if (_colvaluetitle != "")
                    {
                        trBarCell.Attributes.Add("title", _colvaluetitle);
                    }

                }
                // Hidden columns keep their cell, with display:none, so positions stay the same.
                if (!col.Visible)
                {
                    trBarCell.Style.Add("display", "none");
                }
                // The class attribute is always written, even when empty.
                trBarCell.Attributes.Add("class", strClassName);

                // Summary-row cells are titled "汇总" for sum columns and "平均" for average columns.
                if (blnSumRow)
                {
                    if (col.SumCol)
                    {
                        trBarCell.Attributes.Add("title", "汇总");
                    }
                    else if (col.AvaCol)
                    {
                        trBarCell.Attributes.Add("title", "平均");
                    }
                }

                trBar.Cells.Add(trBarCell);
            }
            #endregion
            // The row holds the row-number cell plus one cell per column.
            return trBar;
        }
        #endregion

        #region private 生成输出行 手机版
        /// <summary>
        /// 生成输出行
        /// </summary>
        /// <param name="_iCurrentRow"></param>
        /// <param name="_xnData"></param>
        /// <param name="drv"></param>
        /// <param name="dtColor"></param>
        /// <returns></returns>
        private System.Web.UI.WebControls.TableRow CreateTableRow_Phone(
            int _iCurrentRow,
            System.Xml.XmlNode _xnData,
            DataRowView drv,
            DataTable dtColor)
        {
            // Renders a whole record as one cell on phones by filling the DisplayFormat_Phone
            // template. "$NO.$" becomes the displayed row number and each "$DataField$" the
            // formatted, HTML-encoded value with its prefix and suffix spans. Example: template
            // "$NO.$ $Name$ x$Qty$", row 3, Name "Pen", Qty "2" gives "1 Pen x2".
            System.Web.UI.WebControls.TableRow trData = new System.Web.UI.WebControls.TableRow();

            // Each row starts again from the unfilled template.
            string strD = _strDisplayFormat_Phone;

            // Column copies again let a row-event handler change settings for this row only.
            TCols[] arrCols = new TCols[_arrColumnsList.Count];
            for (int i = 0; i < _arrColumnsList.Count; i++)
            {
                arrCols[i] = (_arrColumnsList[i] as TCols).Copy();
                arrCols[i].CellNumber = i + 1;
            }

            // Its cells carry the values handed to TableRowDataBind.
            TableRow trData1 = new TableRow(arrCols, _iCurrentRow - 2);
            //行浏览
            int nCtlType = 2;
            // Phone rows always use the browse click behaviour, type 2.
            string strAttrClickColor = _blnallowtrclickcolor ? "T_C_R('" + ClientID + "',this," + nCtlType + ",'" + ((_iCurrentRow >= 2) ? _strRowClientClick : "") + "',true);" : "";
            if (strAttrClickColor != "")
            {
                trData.Attributes.Add("onclick", strAttrClickColor);
            }
            //如果当前行有数据定义，则解析其中的控件数据结构
            if (drv != null)
            {
                // Values are read and formatted by the same rules as in CreateTableRow.
                for (int i = 0; i < _arrColumnsList.Count; i++)
                {
                    TCols _col1 = _arrColumnsList[i] as TCols;

                    string strValue = "";
                    string strDataField = _col1.DataField;
                    if (strDataField != null && strDataField != "")
                    {
                        string[] arrDataField = strDataField.Split(new char[] { '|' });
                        if (arrDataField.Length == 1)
                        {
                            try
                            {
                                strValue = drv[arrDataField[0]].ToString();
                            }
                            catch
                            {
                            }
                        }
                        else if (arrDataField.Length == 2)// 名称(父类值，子类值)
                        {
                            try
                            {
                                strValue = drv[arrDataField[0]].ToString() + "∨" + drv[arrDataField[1]].ToString();
                            }
                            catch
                            {
                            }
                        }
                        else if (arrDataField.Length == 3) //名称(ID值，CODE值，名称值)
                        {
                            try
                            {
                                strValue = drv[arrDataField[0]].ToString() + "∨" + drv[arrDataField[1]].ToString() + "∨" + drv[arrDataField[2]].ToString();
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Formatting needs a registered license here as well.
                    if (_license.Registered)
                    {
                        //显示值
                        if (_col1.ColDataType == DataFieldType.Date)
                        {
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                strValue = DateTime.Parse(strValue).ToString("yyyy-MM-dd");
                            }

                        }
                        else if (_col1.ColDataType == DataFieldType.DateTime)
                        {
                            if (!string.IsNullOrEmpty(strValue))
                            {
                                strValue = DateTime.Parse(strValue).ToString("yyyy-MM-dd HH:mm:ss");
                            }

                        }
                        else if (_col1.ColDataType == DataFieldType.Number)
                        {
                            if (!string.IsNullOrEmpty(strValue) && _col1.ColDigits >= 0)
                            {
                                strValue = Common.RoundPro(strValue, _col1.ColDigits);
                            }
                        }
                    }
                    // Only Text is set here; there is no separate Title.
                    trData1.Cell[i].Text = strValue;
                }
            }

            //表头不计算
            TableRowDataBindEventArgs trDataBindArgs = new TableRowDataBindEventArgs(trData1);

            // As on the desktop, the template never raises the event.
            if (this.TableRowDataBind != null && _iCurrentRow > 2)
            {
                //関数が登録されている場合はイベントを起生する。
                this.TableRowDataBind(this, trDataBindArgs);
            }

            //根据当前行中列数量及当前值，设置列状态
            System.Web.UI.WebControls.TableCell trBarCell = new System.Web.UI.WebControls.TableCell();
            // The loop fills the single template string for the whole row.
            for (int j = 0; j < _arrColumnsList.Count; j++)
            {
                string _colvalue = ""; //当前列值
                // Values come from the event row, so handler edits apply.
                if (trDataBindArgs.Row.Cell[j].Text != null)
                {
                    _colvalue = trDataBindArgs.Row.Cell[j].Text;
                }

                #region 前台缀值处理
                //前台缀值处理 
                TCols col = trDataBindArgs.Row.Cell[j];
                string strPrefixValue = "";//缀值
                string strSuffixValue = "";//缀值
                // Prefix and suffix values follow the desktop rules, but a missing column is
                // caught here rather than tested with Columns.Contains.
                if (_license.Registered)
                {
                    strPrefixValue = col.PrefixValue;
                    strSuffixValue = col.SuffixValue;
                    if (drv != null)
                    {
                        string strPrefixField = col.PrefixField;//缀字段
                        //输入优于见
                        if (strPrefixField != null && strPrefixField != "" && col.PrefixValue == "")
                        {
                            // A failed lookup leaves the prefix empty.
                            try
                            {
                                strPrefixValue = drv[strPrefixField].ToString();
                            }
                            catch
                            {
                            }
                        }
                        string strSuffixField = col.SuffixField;//后缀字段
                        //输入优于见
                        if (strSuffixField != null && strSuffixField != "" && col.SuffixValue == "")
                        {
                            try
                            {
                            strSuffixValue = drv[strSuffixField].ToString();
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                #endregion
                // "$NO.$" is replaced once per row, while handling the first column.
                if (j == 0)
                {
                    //当为第一列时，为编号
                    strD = strD.Replace("$NO.$", (_iCurrentRow - 2).ToString());
                }

                // Prefix and suffix are HTML-encoded inside t="1" and t="2" spans.
                string strPrefix = strPrefixValue == "" ? "" : "<span t=\"1\">" + HttpUtility.HtmlEncode(strPrefixValue) + "</span>";

                if (_iCurrentRow == 2 && strPrefixValue == "" && col.PrefixField != "")
                {
                    strPrefix = "<span t=\"1\"></span>";
                }

                string strSuffix = strSuffixValue == "" ? "" : "<span t=\"2\">" + HttpUtility.HtmlEncode(strSuffixValue) + "</span>";

                if (_iCurrentRow == 2 && strSuffixValue == "" && col.SuffixField != "")
                {
                    strSuffix = "<span t=\"2\"></span>";
                }
                //格式化处理显示结果
                if (_colvalue != "")
                {
                    // The encoded value with its spans replaces "$DataField$"; the placeholder
                    // uses the raw DataField text, so a composite field "ID|Name" matches
                    // "$ID|Name$", and an empty value simply removes the placeholder.
                    _colvalue = strPrefix + HttpUtility.HtmlEncode(_colvalue) + strSuffix;
                }

                //格式化手机返回结果
                strD = strD.Replace("$" + col.DataField + "$", _colvalue);
                // PhoneReturn columns also become a row attribute named after ColumnsName, holding
                // the decoded value.
                if (trDataBindArgs.Row.Cell[j].PhoneReturn)
                {
                    trData.Attributes.Add(col.ColumnsName, HttpUtility.HtmlDecode(_colvalue));
                }

            }
            // The filled template is written as raw markup; values were encoded above but the
            // template text itself is not.
            trBarCell.Text = strD;

            // Phone rows always get the plain black-on-white classes; colour conditions are not
            // applied here.
            trData.Attributes.Add("class", "f_black b_white");
            trData.Cells.Add(trBarCell);
            return trData;
        }
        #endregion

        #region private 获取系统日期限定条件
        /// <summary>
        /// 获取系统日期限定条件
        /// </summary>
        /// <param name="strWhere_Color"></param>
        /// <returns></returns>
        private string GetSysDateWhere(string strWhere_Color)
        {
            //替换SysDate为字符串
            //date1 >#@sysdate#-1# and date1 < #@sysdate#+1#
            //date1 >#20060824090737# and date1 < #20060826090737#

            string strWhere1 = strWhere_Color;
            //判断strWhere1中是否存在#SYSDATE#，如果存在，则需要改变SQL语句
            int iFirstHash = 0;
            // Rewrites a colour condition only when it ends with "#sysdate#": the first '#' must
            // sit nine characters from the end and the last '#' must be the final character.
            int iLastHash = 0;
            // Any earlier '#' in the condition moves iFirstHash, so the position test fails and
            // the text is returned unchanged.
            iFirstHash = strWhere1.IndexOf('#');
            iLastHash = strWhere1.LastIndexOf('#');
            string _strDate = "";//获取当前时间

            // Example: "d1 > #sysdate#" has length 14 and its first '#' at 5 = 14-1-8, and the
            // seven characters after it read "sysdate".
            if (iFirstHash == strWhere1.Length - 1 - 8 && iLastHash == strWhere1.Length - 1 && strWhere1.Substring(iFirstHash + 1, 7).ToLower() == "sysdate")
            {
                // The result in that example is "d1 > #" followed by today's date as yyyy-MM-dd
                // and "#".
                _strDate = DateTime.Now.ToString("yyyy-MM-dd");
                strWhere1 = strWhere1.Replace("sysdate", _strDate);
            }

            // Conditions that don't match the pattern are returned as given.
            return strWhere1;
        }
        #endregion

        #region private 色标条件改变
        /// <summary>
        /// Expands relative-time tokens in a colour condition: a "$n$" token whose unit is the
        /// year, month, day, hour, minute or second character becomes the current time shifted by n
        /// of that unit, written as "yyyy-MM-dd HH:mm:ss". For example "$3日$" becomes the time
        /// three days from now. \d+ has no sign, so only forward shifts are possible.
        /// </summary>
        private string ReplaceColorCondition(string strCon)
        {
            // If parsing fails part-way, for example on a count too large for int, the error is
            // swallowed and the partly rewritten text is returned.
            string _strCon = "";
            try
            {
                //替换色标条件中的 $n年$、$n月$、$n日$、$n时$、$n分$、$n秒$
                _strCon = strCon;
                // Units are handled in a fixed order: years, months, days, hours, minutes,
                // seconds.
                Regex rTemp = new Regex(@"\$\d+年\$");//d+年
                MatchCollection mc = rTemp.Matches(_strCon);
                int i = 0;
                for (i = 0; i < mc.Count; i++)
                {
                    // The count is the first run of digits inside the matched token.
                    int num = int.Parse(new Regex(@"\d+").Matches(mc[i].Value)[0].Value);
                    DateTime dtTemp = DateTime.Now;
                    dtTemp = dtTemp.AddYears(num);
                    string strDate = dtTemp.ToString("yyyy-MM-dd HH:mm:ss");
                    // Replacing with count 1 always changes the leftmost remaining token, which is
                    // mc[i] because earlier matches have already been replaced.
                    _strCon = rTemp.Replace(_strCon, strDate, 1);
                }
                rTemp = new Regex(@"\$\d+月\$");//d+月
                mc = rTemp.Matches(_strCon);
                for (i = 0; i < mc.Count; i++)
                {
                    int num = int.Parse(new Regex(@"\d+").Matches(mc[i].Value)[0].Value);
                    DateTime dtTemp = DateTime.Now;
                    dtTemp = dtTemp.AddMonths(num);
                    string strDate = dtTemp.ToString("yyyy-MM-dd HH:mm:ss");
                    _strCon = rTemp.Replace(_strCon, strDate, 1);
                }
                rTemp = new Regex(@"\$\d+日\$");//d+日
                mc = rTemp.Matches(_strCon);
                for (i = 0; i < mc.Count; i++)
                {
                    int num = int.Parse(new Regex(@"\d+").Matches(mc[i].Value)[0].Value);
                    DateTime dtTemp = DateTime.Now;
                    dtTemp = dtTemp.AddDays(num);
                    string strDate = dtTemp.ToString("yyyy-MM-dd HH:mm:ss");
                    _strCon = rTemp.Replace(_strCon, strDate, 1);
                }
                rTemp = new Regex(@"\$\d+时\$");//d+时
                mc = rTemp.Matches(_strCon);
                for (i = 0; i < mc.Count; i++)
                {
                    int num = int.Parse(new Regex(@"\d+").Matches(mc[i].Value)[0].Value);
                    DateTime dtTemp = DateTime.Now;
                    dtTemp = dtTemp.AddHours(num);
                    string strDate = dtTemp.ToString("yyyy-MM-dd HH:mm:ss");
                    _strCon = rTemp.Replace(_strCon, strDate, 1);
                }
                rTemp = new Regex(@"\$\d+分\$");//d+分
                mc = rTemp.Matches(_strCon);
                for (i = 0; i < mc.Count; i++)
                {
                    int num = int.Parse(new Regex(@"\d+").Matches(mc[i].Value)[0].Value);
                    DateTime dtTemp = DateTime.Now;
                    dtTemp = dtTemp.AddMinutes(num);
                    string strDate = dtTemp.ToString("yyyy-MM-dd HH:mm:ss");
                    _strCon = rTemp.Replace(_strCon, strDate, 1);
                }
                rTemp = new Regex(@"\$\d+秒\$");//d+秒
                mc = rTemp.Matches(_strCon);
                for (i = 0; i < mc.Count; i++)
                {
                    int num = int.Parse(new Regex(@"\d+").Matches(mc[i].Value)[0].Value);
                    DateTime dtTemp = DateTime.Now;
                    dtTemp = dtTemp.AddSeconds(num);
                    string strDate = dtTemp.ToString("yyyy-MM-dd HH:mm:ss");
                    _strCon = rTemp.Replace(_strCon, strDate, 1);
                }
            }
            catch
            {
            }

            // Text with no tokens comes back unchanged.
            return _strCon;
        }
        #endregion

        #region private 输出BillTable表 Array
        /// <summary>
        /// 输出表内容、表头和注册信息
        /// </summary>
        /// <returns></returns>
        private HtmlGenericControl[] GetBillContentForTable()
        {
            // Builds the three parts DataBind and the render methods use: content div, header div
            // and license-info div.
            System.Web.UI.WebControls.Table tb = new System.Web.UI.WebControls.Table();
            System.Web.UI.WebControls.Table tb1 = new System.Web.UI.WebControls.Table();
            HtmlGenericControl divIn = new HtmlGenericControl("div");
            HtmlGenericControl divT = new HtmlGenericControl("div");

            // Both tables receive their ids and layout before any rows are added.
            SetTableProp(tb,tb1);


            // With columns the order matters: SetColDataType must come before SetHeader, which
            // writes DataType, and ReadData must come after SetHeader so data rows follow the
            // header and hidden rows.
            if (_arrColumnsList != null && _arrColumnsList.Count > 0)
            {
                // DataType must be filled before SetHeader writes it into the header cells.
                SetColDataType();
                if (_blnDisplayPhone == false)
                {
                    SetHeader(tb,tb1);
                }
                // CreateTemplateCol replaces the placeholder divs created above.
                CreateTemplateCol(out divIn, out divT);
                // ReadData also fills _strPageFooter, which CreatePageTable needs later.
                ReadData(tb);
            }
            else //设置默认值
            {
                if (_blnDisplayPhone == false)
                {
                    SetDefaultHeader(tb,tb1);
                }
                // Without columns there is a placeholder header and one template-style row of five
                // text boxes; ReadData is not called, so the footer text stays as it was.
                SetDefaultRows(tb);
            }


            // Index 0 is the content div, 1 the header div and 2 the license div.
            HtmlGenericControl[] arrRes = new HtmlGenericControl[3];
            HtmlGenericControl divhead = new HtmlGenericControl("div");
            divhead.Controls.Add(tb1);
            HtmlGenericControl div = new HtmlGenericControl("div");
            // A fragment rendered without header gives its body table an id ending "Temp__tbIS"
            // instead of "__tbIS".
            if (_blnIncludeHeader == false)
            {
                tb.Attributes.Add("id", this.ClientID + "Temp__tbIS");
            }
            HtmlGenericControl divreginfo = new HtmlGenericControl("div");
            divreginfo.Attributes.Add("class", ".t_reginfo");
            // Outside the designer the license text is shown in red when unregistered, and written
            // but hidden in green when registered.
            if (!DesignMode)
            {
                if (!_license.Registered)
                {
                    divreginfo.Style.Add("color", "red");

                    divreginfo.InnerHtml = _license.RegHtml;
                }
                else
                {
                    divreginfo.Style.Add("display", "none");
                    divreginfo.Style.Add("color", "green");
                    divreginfo.InnerHtml = _license.RegHtml;
                }
            }

            {
                // The content div holds the body table followed by the template and divT divs.
                div.Controls.Add(tb);
                div.Controls.Add(divIn);
                div.Controls.Add(divT);
            }
            // In every non-Input mode _strTableXML is refreshed from the current settings and a
            // hidden input is added.
            if (_tyloadtable == TableType.Asyn || _tyloadtable == TableType.Page || _tyloadtable == TableType.General)
            {
                // CreateXML reflects the current state, including SortField and PageIndex as they
                // stand after ReadData.
                _strTableXML = CreateXML().OuterXml;
                HtmlInputHidden inpXML = new HtmlInputHidden();
                if (_blnIncludeHeader)
                {
                    inpXML.Attributes.Add("id", this.ClientID + "XML");
                }
                else
                {
                    inpXML.Attributes.Add("id", this.ClientID + "TempXML");
                }

                div.Controls.Add(inpXML);

            }
            // SetDivContent runs last, on the finished div.
            SetDivContent(div, divhead);
            arrRes[0] = div;
            arrRes[1] = divhead;
            arrRes[2] = divreginfo;
            return arrRes;

        }
        #endregion

        #region public 生成菜单

        /// <summary>
        /// 生成菜单
        /// </summary>
        /// <returns></returns>
        protected string GetScriptForDragMenu()
        {
            // Returns script that wires the context menu to the body table: a left click hides it
            // and a right click shows it and cancels the browser menu. It returns an empty string
            // when ContextMenu is empty.
            StringBuilder sb = new StringBuilder();

            //ContextMenu
            if (_strContextMenu != "" && _strContextMenu != "")
            {
                // The first row index passed to CM_Show is 1 in Input mode and 2 in the browse
                // modes.
                int iFirstRowIndex = 1;
                if (_tyloadtable == TableType.Input)
                {
                    iFirstRowIndex = 1;
                }
                else
                {
                    iFirstRowIndex = 2;
                }

                // The table is looked up by its id, ClientID followed by "__tbIS".
                sb.AppendLine(
                    "document.getElementById(\"" + ClientID + "__tbIS" + "\").onclick = function(" +
                    "){" +
                    "CM_Hide('" + _strContextMenu + "');" +
                    "};" +
                    "document.getElementById(" +
                    "\"" + ClientID + "__tbIS" + "\").oncontextmenu = function(" +
                    "){" +
                    "CM_Show('" + _strContextMenu + "'" + "," + iFirstRowIndex + "," + this.ClientID + "__tbIS" + ");" +
                    "return false;" +
                    "};"
                    );
            }
            return sb.ToString();
        }
        #endregion

        #region DataBind
        /// <summary>
        /// 生成表头和内容
        /// </summary>
        public void DataBind()
        {
            // Unless a file has already been loaded, TableXMLFile is loaded first; a missing file
            // only records an error message.
            if (!this._blnLoadTableXMLFile)
            {
                this.LoadXMLFile(this._strTableXMLFile);
            }
            //调用合计列表时执行
            if (_dtsource != null && _dtsource.Rows.Count > 0)
            {
                // Builds the summary row: each SumCol or AvaCol column gets its Sum or Avg from
                // DataTable.Compute, passed through Common.RoundPro with 3 places. The row is
                // appended to _dtsource itself, so each DataBind call adds one more.
                DataRow drCol = _dtsource.NewRow();
                string strFirstColumn = "";
                for (int i = 0; i < this.ColumnsList.Count; i++)
                {
                    TCols col = this.ColumnsList[i] as TCols;
                    string strDataField = col.DataField;
                    // The label column is the first visible column, among those with a DataField,
                    // whose source column holds strings.
                    if (strFirstColumn == "" && strDataField != "")
                    {
                        string[] strDataFileds = strDataField.Split(new char[] { '|' });
                        string strFirstColumn1 = strDataField;
                        // For a composite field the last part is checked, so "ID|Name" looks at
                        // Name.
                        if (strDataFileds.Length == 1)
                        {
                            strFirstColumn1 = strDataFileds[0];
                        }
                        else
                        {
                            strFirstColumn1 = strDataFileds[strDataFileds.Length - 1];
                        }

                        // A field absent from the data stops binding with an exception naming it.
                        if (!_dtsource.Columns.Contains(strFirstColumn1))
                        {
                            throw new Exception(strFirstColumn1 + " 字段不存在！");
                        }
                        DataColumn dc1 = _dtsource.Columns[strFirstColumn1];
                        // A non-string or hidden column is passed over and the search continues
                        // with the next column.
                        if (col.Visible && dc1.DataType.Name.ToLower() == "string")
                        {
                            strFirstColumn = strFirstColumn1;
                        }

                    }

                    // Sum and Avg use the whole DataField inside brackets, so they expect a single
                    // field name.
                    if (col.SumCol && col.DataField != "")
                    {
                        // The "1=1" filter includes every row.
                        object o = _dtsource.Compute("Sum([" + col.DataField + "])", "1=1");
                        // Compute returns DBNull when there are no values, and its text is empty,
                        // so the cell is left unset.
                        if (o != null && o.ToString() != "")
                        {
                            drCol[col.DataField] = Common.RoundPro(Convert.ToDecimal(o), 3);
                        }
                    }
                    else if (col.AvaCol && col.DataField != "")
                    {
                        object o = _dtsource.Compute("Avg([" + col.DataField + "])", "1=1");
                        if (o != null && o.ToString() != "")
                        {
                            drCol[col.DataField] = Common.RoundPro(Convert.ToDecimal(o), 3);
                        }
                    }
                }
                // With no suitable text column, the summary row gets no label.
                if (strFirstColumn != "")
                {
                    drCol[strFirstColumn] = "合计/平均";
                }
                // ReadData later treats this last row as the summary row.
                _dtsource.Rows.Add(drCol);
                //非输入时，加入缓存

                if (_tyloadtable == TableType.Asyn || _tyloadtable == TableType.Page || _tyloadtable == TableType.General)
                {
                    // In non-Input modes a new cache entry holds the data with its summary row and
                    // the CreateXML definition; a write error is recorded, not thrown.
                    DataCache dcache = new DataCache();
                    // A new id is made on every DataBind, so earlier cache ids are not reused.
                    this._strCacheID = System.Guid.NewGuid().ToString();
                    string _strXML = CreateXML().OuterXml;
                    string strError = dcache.WriteCache(_dtsource, this.CacheID, _strXML);
                    // An empty string from WriteCache means success.
                    if (strError != "")
                    {
                        _strErrorMsg = strError;
                    }
                }

            }
            //加入类型
            if (!this.Page.ClientScript.IsClientScriptBlockRegistered(this.GetType(), "CALMENO.UI.Table.DataBind." + this.ID))
            {
                // The empty script block serves as a per-page flag keyed by ID, so a second
                // DataBind call on the same page adds no more child controls.
                this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "CALMENO.UI.Table.DataBind." + this.ID, "");
                if (_tyloadtable == TableType.Asyn || _tyloadtable == TableType.Page || _tyloadtable == TableType.General)
                {
                    if (_blnIncludeHeader)
                    {
                        // Only the page-level instance registers Table and DataCache with the Ajax
                        // library, so script can call their AjaxMethod members, and emits
                        // T_UpdateCacheTime with the new cache id.
                        Ajax.Utility.RegisterTypeForAjax(typeof(CALMENO.UI.Table));
                        Ajax.Utility.RegisterTypeForAjax(typeof(CALMENO.Utility.DataCache));
                        // The script key includes the cache id, so each cache entry gets its own
                        // call.
                        this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), "U" + _strCacheID, "<script>T_UpdateCacheTime('" + _strCacheID + "');</script>");
                    }
                }
                //绑定，否则不加载内容，已经加载的，则跳过
                base.DataBind();
                //输出Table table
                HtmlGenericControl[] arrInfos = GetBillContentForTable();
                // The three parts come back in the order content, header, license info.
                HtmlGenericControl div = arrInfos[0];
                HtmlGenericControl divhead = arrInfos[1];
                HtmlGenericControl divrf = arrInfos[2];

                // Controls are added as license info, header div, then content div, followed by
                // the pager and the Input footer.
                this.Controls.Add(divrf);
                this.Controls.Add(divhead);
                this.Controls.Add(div);
                // The context-menu script is registered as a startup script keyed by ClientID, so
                // it runs after the table markup exists.
                this.Page.ClientScript.RegisterStartupScript(this.GetType(), "DM" + this.ClientID, "<script>" + GetScriptForDragMenu() + "</script>");

                //输出PageTable
                if (ShowPageFooter)
                {
                    // The pager is added only when ShowPageFooter is set and the mode is Page or
                    // Asyn.
                    if (TableLoadType == TableType.Page || TableLoadType == TableType.Asyn)
                    {
                        this.Controls.Add(CreatePageTable());
                    }
                }
                //输出表尾
                if (TableLoadType == TableType.Input)
                {
                    // Input mode always gets the message footer.
                    this.Controls.Add(SetContentFooter());
                }
            }
        }
        #endregion

        #region GetHTML
        /// <summary>
        /// DataBind表头
        /// </summary>
        /// <returns></returns>
        public StringBuilder[] GetDataBindHeader()
        {
            // Returns two strings. Element 0 is the full markup wrapped in an outer div with id
            // ClientID, CssClass (default t_divinput) and height (default 200px), and includes the
            // pager in Page or Asyn mode; element 1 is the content only.
            HtmlGenericControl[] arrInfos = GetBillContentForTable();
            HtmlGenericControl divcontent = arrInfos[0];
            StringBuilder sbHead = new StringBuilder();
            System.IO.StringWriter sw = new System.IO.StringWriter();
            HtmlTextWriter tw = new HtmlTextWriter(sw);
            divcontent.RenderControl(tw);
            sbHead.Append(sw.ToString());
            StringBuilder[] sbContents = new StringBuilder[2] { new StringBuilder(), new StringBuilder() };
            // An empty CssClass or unset Height falls back to the defaults.
            sbContents[0].Append("<div id=\"" + ClientID + "\" class=\"" + ((CssClass == "") ? "t_divinput" : CssClass) + "\" style=\"height: " + (Height.IsEmpty ? "200px" : Height.ToString()) + ";\">");


            // Element 1 copies the content text before the pager is added to sbHead, so it never
            // includes the pager.
            sbContents[1].Append(sbHead);

            //输出PageTable
            if (ShowPageFooter)
            {
                // The pager is created after GetBillContentForTable, so its range text is current.
                if (_tyloadtable == TableType.Page || TableLoadType == TableType.Asyn)
                {
                    HtmlGenericControl tablepage = CreatePageTable();
                    sw = new System.IO.StringWriter();
                    tw = new HtmlTextWriter(sw);
                    tablepage.RenderControl(tw);
                    sbHead.Append(sw.ToString());
                }
            }
            // The outer div receives the content together with the pager.
            sbContents[0].Append(sbHead);
            sbContents[0].Append("</div>");
            return sbContents;
        }

        /// <summary>
        /// 生成内容区
        /// </summary>
        /// <returns></returns>
        public StringBuilder[] GetDataBindContent()
        {
            // Used for fragments without header: element 0 is the content div markup plus the
            // pager in Page or Asyn mode, element 1 the header table markup on its own.
            HtmlGenericControl[] arrInfos = GetBillContentForTable();
            HtmlGenericControl divcontent = arrInfos[0];
            HtmlGenericControl divhead = arrInfos[1];
            StringBuilder[] sbContents = new StringBuilder[2] { new StringBuilder(), new StringBuilder() };
            System.IO.StringWriter sw = new System.IO.StringWriter();
            HtmlTextWriter tw = new HtmlTextWriter(sw);
            divcontent.RenderControl(tw);
            sbContents[0].Append(sw.ToString());
            sw = new System.IO.StringWriter();
            tw = new HtmlTextWriter(sw);
            // Only the header table, the header div's single child, is rendered, without its div.
            divhead.Controls[0].RenderControl(tw);
            sbContents[1].Append(sw.ToString());
            //输出PageTable
            if (ShowPageFooter)
            {
                // The pager follows the content in element 0.
                if (TableLoadType == TableType.Page || TableLoadType == TableType.Asyn)
                {
                    HtmlGenericControl tablepage = CreatePageTable();
                    sw = new System.IO.StringWriter();
                    tw = new HtmlTextWriter(sw);
                    tablepage.RenderControl(tw);
                    sbContents[0].Append(sw.ToString());
                }
            }

            return sbContents;
        }

        /// <summary>
        /// Table HTML 公共函数
        /// </summary>
        /// <returns></returns>
        public StringBuilder[] GetHTML()
        {
            // The placeholders are replaced by whichever render method IncludeHeader selects.
            StringBuilder[] sb = new StringBuilder[2] { new StringBuilder(), new StringBuilder() };
            // The page-level instance renders with the outer wrapper; a refresh fragment renders
            // content and header table separately.
            if (_blnIncludeHeader)
            {
                sb = GetDataBindHeader();
            }
            else
            {
                sb = GetDataBindContent();
            }

            // Three trailing segments, each starting with the marker "$$Error$$", carry the error
            // message, the cache id and the context-menu script, in that order.
            sb[0].Append("$$Error$$" + _strErrorMsg);
            sb[0].Append("$$Error$$" + _strCacheID);
            sb[0].Append("$$Error$$" + GetScriptForDragMenu());
            return sb;

        }

        /// <summary>
        /// HTML
        /// </summary>
        /// <param name="strCacheID"></param>
        /// <param name="iPageIndex"></param>
        /// <returns></returns>
        [AjaxMethod(HttpSessionStateRequirement.Read)]
        public object[] GetHTMLForAjax(string strCacheID, int iPageIndex)
        {
            // Rebuilds the grid for one page from the cache: a new instance loads the cached
            // definition and data, renders without header, and returns [0] content, pager and
            // trailing segments, [1] error text, [2] table ID, [3] menu script, [4] header table
            // markup. On failure elements 0, 2 and 3 are empty, 1 holds the message and 4 stays
            // null.
            object[] arrRetu = new object[5];
            StringBuilder[] sbrefresh = new StringBuilder[2] { new StringBuilder(), new StringBuilder() };

            try
            {
                DataCache dcache = new DataCache();
                #region 读取XML定义文件
                // The definition is the XML that DataBind cached next to the data under this id.
                string _strXML = dcache.ReadTableXML(strCacheID);
                // The temporary instance runs its own license check.
                CALMENO.UI.Table tableTemp = new CALMENO.UI.Table();
                tableTemp.TableXML = _strXML;
                // Loading also resubscribes the stored TableRowDataBind handler, so rows are
                // processed as on the original page.
                tableTemp.CreateTableFromXML(_strXML);
                #endregion
                #region 读取数据Table
                string strError = "";
                // A non-empty error string from ReadCache becomes an exception, which the catch
                // turns into element 1.
                DataSet ds = dcache.ReadCache(strCacheID, out strError);
                if (strError != "")
                {
                    throw new Exception(strError);
                }
                // The cached table still ends with its summary row, which ReadData removes again
                // while rendering.
                tableTemp.DataSource_Private = ds.Tables[0];
                #endregion
                // No header means GetHTML uses GetDataBindContent, and element ids take their
                // "Temp" forms.
                tableTemp.IncludeHeader = false;
                tableTemp.PageIndex = iPageIndex;
                sbrefresh = tableTemp.GetHTML();
                // Element 0 still contains the "$$Error$$" segments that GetHTML appended.
                arrRetu[0] = sbrefresh[0].ToString();
                arrRetu[1] = "";
                //table编号
                arrRetu[2] = tableTemp.ID;
                //菜单信息
                arrRetu[3] = tableTemp.GetScriptForDragMenu();
                // Element 4 is the header table markup, which GetDataBindContent returns
                // separately.
                arrRetu[4] = sbrefresh[1].ToString();
            }
            catch (Exception exp)
            {
                // Element 4 is left unset here.
                arrRetu[0] = "";
                arrRetu[1] = exp.Message;
                arrRetu[2] = "";
                arrRetu[3] = "";
            }
            return arrRetu;
        }

        /// <summary>
        /// HTML
        /// </summary>
        /// <param name="strCacheID"></param>
        /// <param name="iPageIndex"></param>
        /// <param name="strSortField"></param>
        /// <returns></returns>
        [AjaxMethod(HttpSessionStateRequirement.Read)]
        public object[] GetHTMLSortForAjax(string strCacheID, int iPageIndex, string strSortField)
        {
            // Same as GetHTMLForAjax, but the sort order given here replaces the stored SortField
            // before rendering.
            object[] arrRetu = new object[5];
            StringBuilder[] sbrefresh = new StringBuilder[2] { new StringBuilder(), new StringBuilder() };

            try
            {
                DataCache dcache = new DataCache();
                #region 读取XML定义文件
                string _strXML = dcache.ReadTableXML(strCacheID);
                CALMENO.UI.Table tableTemp = new CALMENO.UI.Table();
                tableTemp.TableXML = _strXML;
                tableTemp.CreateTableFromXML(_strXML);
                // Set after CreateTableFromXML so it wins over the SortField stored in the cached
                // XML.
                tableTemp.SortField = strSortField;
                #endregion
                #region 读取数据Table
                string strError = "";
                DataSet ds = dcache.ReadCache(strCacheID, out strError);
                if (strError != "")
                {
                    throw new Exception(strError);
                }
                // The same cached table is rendered again, now sorted by the new field.
                tableTemp.DataSource_Private = ds.Tables[0];
                #endregion
                tableTemp.IncludeHeader = false;
                tableTemp.PageIndex = iPageIndex;
                sbrefresh = tableTemp.GetHTML();
                arrRetu[0] = sbrefresh[0].ToString();
                arrRetu[1] = "";
                //table编号
                arrRetu[2] = tableTemp.ID;
                //菜单信息
                arrRetu[3] = tableTemp.GetScriptForDragMenu();
                arrRetu[4] = sbrefresh[1].ToString();


            }
            catch (Exception exp)
            {
                // Failure gives the same array layout as in GetHTMLForAjax.
                arrRetu[0] = "";
                arrRetu[1] = exp.Message;
                arrRetu[2] = "";
                arrRetu[3] = "";
            }
            return arrRetu;
        }

        #region Round Public
        /// <summary>
        /// Rounds a decimal to intDot places, with halves rounded away from zero. Values whose text
        /// has no '.' and values with no more than intDot fractional digits are returned unchanged.
        /// </summary>
        public decimal RoundPro(decimal dblValue, int intDot)
        {
            //四舍五入
            decimal rng;
            rng = 0;

            // The split works on the value's text form: the part before '.' and the digits after
            // it.
            if (dblValue.ToString().IndexOf(".") == -1)
            {
                return dblValue;
            }

            //小数点前面的数
            string strTemp1 = dblValue.ToString().Substring(0, (dblValue.ToString().IndexOf(".")));
            //小数点后面的数
            string strTemp2 = dblValue.ToString().Substring(dblValue.ToString().IndexOf(".") + 1);
            // dblTemp is the absolute fractional part, 0.345 for both 2.345 and -2.345.
            decimal dblTemp = Math.Abs(dblValue - Convert.ToDecimal(strTemp1));
            int intTemp = strTemp2.Length;
            // Only when there are more digits than requested is any rounding done.
            if (intDot > intTemp)
            {
                rng = dblValue;
            }
            else if (intDot == intTemp)
            {
                rng = dblValue;
            }
            else if (intDot < intTemp)
            {
                //如果舍入位是5，则在后面加一个微小值
                if (strTemp2.Substring(intDot, 1) == "5")
                {
                    // Math.Round by default rounds halves to even, so 2.345 to 2 places would give
                    // 2.34; adding 0.001 makes 2.346, which rounds to 2.35.
                    dblTemp = dblTemp + Convert.ToDecimal(System.Math.Pow(10, -1 * (intDot + 1)));
                }

                // The fraction is put back with the value's sign: -2 - 0.346 gives -2.346, which
                // rounds to -2.35.
                rng = dblValue >= 0 ? Convert.ToDecimal(strTemp1) + dblTemp : Convert.ToDecimal(strTemp1) - dblTemp;
                // Rounding happens after the adjustment, so only the digit at position intDot
                // decides the direction.
                rng = Math.Round(rng, intDot);
            }

            return rng;
        }
        #endregion
        #endregion

        #region OnPreRender
        /// <summary>
        /// Displays the control inline and, outside the designer, adds the stylesheet and script
        /// references to the page head.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            this.Style.Add("display", "inline");
            base.OnPreRender(e);

            // In the designer no resources are registered.
            if (!DesignMode)
            {
                DoRegisterScript();
            }
        }

        #endregion

        #region CreateChildControls,CreateControlHierarchy
        /// <summary>
        /// Clears child controls and their view state, then rebuilds the hierarchy; at run time
        /// that adds nothing, because the content is added by DataBind.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Existing children and their view state are cleared before CreateControlHierarchy
            // runs.
            this.ClearChildViewState();
            this.Controls.Clear();
            CreateControlHierarchy();
            // Child view state is cleared a second time after the hierarchy is built.
            this.ClearChildViewState();
        }

        /// <summary>
        /// Builds a preview only in the designer; outside it nothing is added here.
        /// </summary>
        protected virtual void CreateControlHierarchy()
        {
            // The preview loads TableXMLFile when one is set, then adds the same three parts
            // DataBind adds.
            if (this.DesignMode)
            {
                if (_strTableXMLFile != "")
                {
                    this.LoadXMLFile(_strTableXMLFile);
                }
                HtmlGenericControl[] arrInfos = GetBillContentForTable();
                HtmlGenericControl divcontent = arrInfos[0];
                HtmlGenericControl divhead = arrInfos[1];
                HtmlGenericControl divrf = arrInfos[2];
                this.Controls.Add(divrf);
                this.Controls.Add(divhead);
                this.Controls.Add(divcontent);
            }
        }

        /// <summary>
        /// 加载脚本
        /// </summary>
        private void DoRegisterScript()
        {
            // Needs a head element marked runat=server, since the tags are inserted into
            // Page.Header; without it an exception is thrown.
            if (this.Page.Header == null)
            {
                throw new Exception("HTML代码head没有加runat=server，请联系开发人员添加。");
            }
            ClientScriptManager cs = this.Page.Page.ClientScript;
            // Each resource group is added once per page, marked by an empty startup script,
            // however many grids the page holds.
            if (!cs.IsStartupScriptRegistered(this.GetType(), "CALMENO.UI.Table"))
            {
                string strResTags = GetResURL_NoKeyUp(this.Page.Page);
                Literal child = new Literal();
                child.Text = strResTags;
                // Each Literal goes in at position 0 of the head, so the final order is Refer
                // resources, then key-handling resources, then the grid's own stylesheets and
                // scripts.
                this.Page.Header.Controls.AddAt(0, child);
                cs.RegisterStartupScript(this.GetType(), "CALMENO.UI.Table", "");
            }
            if (!cs.IsStartupScriptRegistered(this.GetType(), "CALMENO.UI.Table.KPKeyDown"))
            {
                // The key-handling tags come from TableUtility.
                string strKeyUpTags = new TableUtility().GetResURL_KeyUp(this.Page.Page);
                Literal childctrl = new Literal();
                childctrl.Text = strKeyUpTags;
                this.Page.Header.Controls.AddAt(0, childctrl);
                cs.RegisterStartupScript(this.GetType(), "CALMENO.UI.Table.KPKeyDown", "");
            }

            if (!cs.IsStartupScriptRegistered(this.GetType(), "CALMENO.UI.Refer"))
            {
                // The Refer tags come from a temporary Refer that shares this grid's license
                // object.
                string strResTags = new Refer(_license).GetResURL(this.Page.Page);
                Literal child = new Literal();
                child.Text = strResTags;
                this.Page.Header.Controls.AddAt(0, child);
                cs.RegisterStartupScript(this.GetType(), "CALMENO.UI.Refer", "");
            }
        }

        /// <summary>
        /// Returns link and script tags for the grid's two stylesheets and three scripts, including
        /// Table_KeyUpDown.js.
        /// </summary>
        public string GetResURL(Page _p)
        {
            ClientScriptManager cs = _p.ClientScript;
            string strResTags = "";
            strResTags = strResTags + "<link href=\"" + cs.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources_min.CSS.Table_Control.css") + "\" rel=\"stylesheet\" type=\"text/css\" />";
            strResTags = strResTags + "<link href=\"" + cs.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources_min.CSS.Table_DragCol.css") + "\" rel=\"stylesheet\" type=\"text/css\" />";
            strResTags = strResTags + "<script src=\"" + cs.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources_min.JavaScript.Table_Control.js") + "\" type=\"text/javascript\"></script>";
            strResTags = strResTags + "<script src=\"" + cs.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources_min.JavaScript.Table_DragCol.js") + "\" type=\"text/javascript\"></script>";
            // This key-handling script is the one tag GetResURL_NoKeyUp leaves out.
            strResTags = strResTags + "<script src=\"" + cs.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources_min.JavaScript.Table_KeyUpDown.js") + "\" type=\"text/javascript\"></script>";

            return strResTags;
        }

        /// <summary>
        /// Returns the same tags as GetResURL but without the key-handling script, which
        /// DoRegisterScript adds separately through TableUtility.
        /// </summary>
        private string GetResURL_NoKeyUp(Page _p)
        {
            ClientScriptManager cs = _p.ClientScript;
            string strResTags = "";
            strResTags = strResTags + "<link href=\"" + cs.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources_min.CSS.Table_Control.css") + "\" rel=\"stylesheet\" type=\"text/css\" />";
            strResTags = strResTags + "<link href=\"" + cs.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources_min.CSS.Table_DragCol.css") + "\" rel=\"stylesheet\" type=\"text/css\" />";
            strResTags = strResTags + "<script src=\"" + cs.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources_min.JavaScript.Table_Control.js") + "\" type=\"text/javascript\"></script>";
            strResTags = strResTags + "<script src=\"" + cs.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources_min.JavaScript.Table_DragCol.js") + "\" type=\"text/javascript\"></script>";

            return strResTags;
        }

        #endregion
    }
}
