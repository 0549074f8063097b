/*
 * Renders a lookup input: a text box with hidden fields for the chosen item's ID, code, name,
 * Other value and a path flag, plus an optional arrow image that opens a popup page through client
 * script. Most properties only store settings; GetBillTable, reached from CreateChildControls
 * through CreateControlHierarchy, turns them into attributes and inline JavaScript calls such as
 * R_ShowWindow, R_GNameNoSX and Refer_AjaxGetName. OnPreRender inserts the embedded
 * Refer_Control.js script tag into the page head once per page. ReferAjaxGetName is registered for
 * Ajax calls and resolves a name through a class in the BLL assembly. A License object decides
 * whether the script handlers, the Script text and the arrow image are emitted.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.ComponentModel;
using System.Reflection;
using CALMENO.Utility;
using Ajax;

namespace CALMENO.UI
{
    /// <summary>
    /// Refer 参照控件
    /// </summary>
    [DefaultProperty("Path"),ToolboxData("<{0}:Refer runat=server></{0}:Refer>")]
    public class Refer :CompositeControl
    {
        private bool _blnNCheck = false;
        private bool _blnIsUseNoFresh = false;

        private bool _blnShowRefer=false;
        private bool _blnShowEmpty=false;
        private bool _blnShowNeedInput=false;
        private bool _blnAllowTextRight = false;
        private Align _raAlign = Align.default_;

        private bool _blnReadOnly=false;
        private bool _blnDisabled=false;
        private bool _blnIsNotEnd=true;
        private bool _blnTable_Use=false;

        private string _strClassName = "";//业务逻辑名称
        private string _strPath="";
        private HtmlInputHidden hidden_Path = new HtmlInputHidden();
        private HtmlInputHidden hidden_Name = new HtmlInputHidden();
        private HtmlInputHidden hidden_Code = new HtmlInputHidden();
        private HtmlInputHidden hidden_ID = new HtmlInputHidden();
        private HtmlInputHidden hidden_Other = new HtmlInputHidden();

        private HtmlInputHidden hidden_ZJM = new HtmlInputHidden();
    

        private ImageButton imgRefer = new ImageButton();
        private ImageButton imgEmpty = new ImageButton();
        private TextBox txtName = new TextBox();

        /// <summary>
        /// Backs the Script property; GetBillTable blanks this field itself when the license is not
        /// registered, so the text is gone for later renders of the same instance too.
        /// </summary>
        private string _strScript = "";
        private string _strClearScript = "";

        /// <summary>
        /// The int converts to a pixel Unit, whose ToString gives "400px" in the generated
        /// R_ShowWindow call.
        /// </summary>
        private Unit _unPopWidth = 400;
        private Unit _unPopHeight = 400;
        private string _strAlt = "";

        private string _strReferImagePath = "";
        private string _strEmptyImagePath = "";
        private ImeModeType _imemode=ImeModeType.Auto;

        private string _strInputCssName = "";

        private string _strNCheck_Table = "";
        private string _strstylewidth="";
        private bool _blnKeyboardUpDown = true;

        private string _strKeyboardUpDown_Table = "";
        private bool _blnAllowDblClickOpenWin = true;
        private bool _blnAllowEnterOpenWin = true;

        private string _strDoEdit_OnKeyDown = "";
        private string _strDoEdit_OnFocus = "";
        private string _strDoEdit_OnChange = "";
        private string _strDoEdit_OnBlur = "";

        private string _strOnDblClick = "";
        private string _strforecolor = "";
        private string _strBGColor = "";
        #region 参照控件属性
        /// <summary>
        /// The initializer runs for both constructors; the overload below then replaces this
        /// instance with the caller's.
        /// </summary>
        private CALMENO.Utility.License _license = new CALMENO.Utility.License();
        /// <summary>
        /// Parameterless constructor, the one used when the control is declared in markup, asks the
        /// license to check registration; its Registered flag is read later in GetBillTable.
        /// </summary>
        public Refer()
        {
            _license.CheckRegistered();
        }
        /// <summary>
        /// Uses the caller's License as given and does not call CheckRegistered, so whatever
        /// Registered state it already has decides the output.
        /// </summary>
        public Refer(CALMENO.Utility.License _l)
        {
            _license = _l;
        }
        /// <summary>
        /// 在父窗口上显示弹出窗口
        /// </summary>
        [CategoryAttribute("行为"),DefaultValue(false),DescriptionAttribute("在父窗口显示弹出窗口")]
        public bool ShowWindowToParent { get; set; }
        /// <summary>
        /// 当前窗口Frame的ID
        /// </summary>
        [CategoryAttribute("行为"),DefaultValue(""), DescriptionAttribute("当前窗口Frame的ID")]
        public string CurrentFrameID { get; set; } 
        /// <summary>
        ///文本输入法
        /// </summary>
        [Bindable(true),
        CategoryAttribute("行为"), DefaultValue(ImeModeType.Auto),
        Localizable(true), DescriptionAttribute("文本框输入法状态")]
        public ImeModeType ImeMode
        {
            get
            {
                return _imemode;
            }
            set
            {
                _imemode = value;
            }
        }
        /// <summary>
        ///单行还是多行多文本
        /// </summary>
        [Bindable(true), CategoryAttribute("行为"), DefaultValue(System.Web.UI.WebControls.TextBoxMode.SingleLine), Localizable(true), DescriptionAttribute("文本框的行为模式")]
        public System.Web.UI.WebControls.TextBoxMode TextMode { get; set; }
        /// <summary>
        ///多行的行
        /// </summary>
        [Bindable(true), CategoryAttribute("行为"), DefaultValue(0), Localizable(true), DescriptionAttribute("多行文本显示的行号")]
        public int Rows { get; set; }
        /// <summary>
        /// Declared as a string, hiding WebControl.ForeColor; when non-empty GetBillTable writes it
        /// as the text box's CSS color, not on the outer element. BGColor works the same way for
        /// background-color.
        /// </summary>
        public string ForeColor
        {
            get
            {
                return _strforecolor;
            }
            set
            {
                _strforecolor = value;
            }
        }
        public string BGColor
        {
            get
            {
                return _strBGColor;
            }
            set
            {
                _strBGColor = value;
            }
        }
        /// <summary>
        /// JavaScript appended after R_Focus(); in the text box's onfocus handler; like the other
        /// DoEdit handlers it is emitted only for a registered license and when ReadOnly is false.
        /// </summary>
        [Bindable(true)]
        [CategoryAttribute("事件")]
        [DefaultValue("")]
        [Localizable(true), DescriptionAttribute("编辑时执行的方法")]
        public string DoEdit_OnFocus
        {
            get
            {
                return _strDoEdit_OnFocus;
            }
            set
            {
                _strDoEdit_OnFocus = value;
            }
        }

        [Bindable(true)]
        [CategoryAttribute("事件")]
        [DefaultValue("")]
        [Localizable(true)]
        [DescriptionAttribute("按键时执行方法。")]
        public string DoEdit_OnKeyDown
        {
            get
            {
                return _strDoEdit_OnKeyDown;
            }
            set
            {
                _strDoEdit_OnKeyDown = value;
            }
        }

        [Bindable(true)]
        [CategoryAttribute("事件")]
        [DefaultValue("")]
        [Localizable(true), DescriptionAttribute("编辑按键时执行的方法")]
        public string DoEdit_OnChange
        {
            get
            {
                return _strDoEdit_OnChange;
            }
            set
            {
                _strDoEdit_OnChange = value;
            }
        }

        /// <summary>
        /// Goes last in onblur, after the table blur call and the name lookup or name-check call.
        /// </summary>
        [Bindable(true)]
        [CategoryAttribute("事件")]
        [DefaultValue("")]
        [Localizable(true)]
        [DescriptionAttribute("失去焦点事件")]
        public string DoEdit_OnBlur
        {
            get
            {
                return _strDoEdit_OnBlur;
            }
            set
            {
                _strDoEdit_OnBlur = value;
            }
        }

        /// <summary>
        /// 双击文本框后执行的javascript
        /// </summary>
        [Bindable(true), CategoryAttribute("事件")]
        [DefaultValue("")]
        [Localizable(true),
        DescriptionAttribute("双击文本框事件")]
        public string OnDblClick
        {
            get
            {
                return _strOnDblClick;
            }
            set
            {
                _strOnDblClick = value;
            }
        }
        [Description("控件索引 true支持索引上下键能获取焦点 false不支持,Table控件用"),Browsable(false)]
        public string KeyboardUpDown_Table
        {
            get
            {
                return _strKeyboardUpDown_Table;
            }
            set
            {
                _strKeyboardUpDown_Table = value;
            }
        }
        [Browsable(false)]
        public string InputStyleWidth
        {
            get
            {
                return _strstylewidth;
            }
            set
            {
                _strstylewidth = value;
            }
        }
        /// <summary>
        /// 文本框中参照代码的对齐方式
        /// </summary>
        [CategoryAttribute("外观")]
        [DefaultValue(Align.default_)]
        [Description("文本对齐方式")]
        [NotifyParentProperty(true)]
        public Align TextAlign
        {
            get
            {
                return this._raAlign;
            }
            set
            {
                _raAlign = value;
            }
        }
        /// <summary>
        /// 文本框中文本是否允许居右
        /// </summary>
        [CategoryAttribute("外观")]
        [DefaultValue(false)]
        [Description("文本框居右显示")]
        public bool AllowTextRight
        {
            get
            {
                return _blnAllowTextRight;
            }
            set
            {
                _blnAllowTextRight = value;
            }
        }
        /// <summary>
        /// 参照图片地址
        /// </summary>
        [Bindable(true), 
         CategoryAttribute("外观"), 
         DefaultValue(""),
         Localizable(true), 
         DescriptionAttribute("参照图片地址")]
        public string ReferImagePath
        {
            get
            {
                return _strReferImagePath;
            }
            set
            {
                _strReferImagePath = value;
            }
        }
        /// <summary>
        /// 清空图片地址
        /// </summary>
        [Bindable(true), 
         CategoryAttribute("外观"),
         DefaultValue(""), 
         Localizable(true), 
         DescriptionAttribute("清空图片地址")]
        public string EmptyImagePath
        {
            get
            {
                return _strEmptyImagePath;
            }
            set
            {
                _strEmptyImagePath = value;
            }
        }
        /// <summary>
        ///弹出窗口的宽度
        /// </summary>
        [Bindable(true),
        CategoryAttribute("外观"), 
        DefaultValue(400), 
        Localizable(true), 
        DescriptionAttribute("弹出窗口的宽度")]
        public Unit PopWidth
        {
            get
            {
                return _unPopWidth;
            }
            set
            {
                _unPopWidth = value;
            }
        }
        /// <summary>
        ///弹出窗口的高度
        /// </summary>
        [Bindable(true), 
        CategoryAttribute("外观"), 
        DefaultValue(400), 
        Localizable(true), 
        DescriptionAttribute("弹出窗口的高度")]
        public Unit PopHeight
        {
            get
            {
                return _unPopHeight;
            }
            set
            {
                _unPopHeight = value;
            }
        }
        /// <summary>
        /// 录入框样式
        /// </summary>
        [Bindable(true), 
        CategoryAttribute("样式"),
        DefaultValue(""), 
        Localizable(true), 
        DescriptionAttribute("录入框样式")]
        public string InputCssName
        {
            get
            {
                return _strInputCssName;
            }
            set
            {
                _strInputCssName = value;
            }
        }
        /// <summary>
        /// 控件索引 true支持索引上下键能获取焦点 false不支持
        /// </summary>
        [Category("行为"), DefaultValue(true), Description("控件索引 true支持索引上下键能获取焦点 false不支持")]
        public bool KeyboardUpDown
        {
            get
            {
                return _blnKeyboardUpDown;
            }
            set
            {
                _blnKeyboardUpDown = value;
            }
        }
        /// <summary>
        ///文本框是否可用
        /// </summary>
        [CategoryAttribute("行为"),
        DefaultValue(false),
        Description("文本框是否可用true不可用false可用"),
         NotifyParentProperty(true)]
        public bool Disabled
        {
            get
            {
                return _blnDisabled;
            }
            set
            {
                _blnDisabled = value;
            }
        }
        /// <summary>
        ///允许双击
        /// </summary>
        [CategoryAttribute("行为"), DefaultValue(true), Description("允许双击打开弹出窗口")]
        public bool AllowDblClickOpenWin
        {
            get
            {
                return _blnAllowDblClickOpenWin;
            }
            set
            {
                _blnAllowDblClickOpenWin = value;
            }
        }
        /// <summary>
        ///允许回车打开弹窗
        /// </summary>
        [CategoryAttribute("行为"), DefaultValue(true), Description("允许回车打开弹出窗口")]
        public bool AllowEnterOpenWin
        {
            get
            {
                return _blnAllowEnterOpenWin;
            }
            set
            {
                _blnAllowEnterOpenWin = value;
            }
        }
        /// <summary>
        /// 业务类名称
        /// </summary>
        [Bindable(true), 
        CategoryAttribute("行为"), 
        DefaultValue(""), 
        Localizable(true), 
        DescriptionAttribute("业务类名")]
        public string Class_Name
        {
            get
            {
                return _strClassName;
            }
            set
            {
                _strClassName = value;
            }
        }
        /// <summary>
        /// 是否选非末级
        /// </summary>
        [Bindable(true), 
        CategoryAttribute("行为"), 
        DefaultValue(true), 
        Localizable(true), 
        DescriptionAttribute("是否允许选择非末级")]
        public bool IsNotEnd
        {
            get
            {
                return _blnIsNotEnd;
            }
            set
            {
                _blnIsNotEnd = value;
            }
        }
        /// <summary>
        /// 参照弹出页面全路径
        /// </summary>
        [Bindable(true), 
        CategoryAttribute("行为"),
        DefaultValue(""), 
        Localizable(true), 
        DescriptionAttribute("参照页面路径")]
        public string Path
        {
            get
            {
                return _strPath;
            }
            set 
            { 
                _strPath = value;
                // Records whether the popup path already carries a query string, e.g.
                // "Dept.aspx?type=1" stores "1" and "Dept.aspx" stores "0"; a null value throws
                // from Contains.
                if (value.Contains("?")) hidden_Path.Value = "1";
                else hidden_Path.Value = "0";
            }
        }
        /// <summary>
        /// 加载参照之后要执行的代码
        /// </summary>
        [Bindable(true), 
        CategoryAttribute("行为"),
        DefaultValue(""), 
        Localizable(true), 
        DescriptionAttribute("参照之后要执行的代码")]
        public string Script
        {
            get
            {
                return _strScript;
            }
            set
            {
                _strScript = value;
            }
        }
        /// <summary>
        /// 清除参照内容之后要执行的代码
        /// </summary>
        [Bindable(true), 
        CategoryAttribute("行为"),
        DefaultValue(""),
        Localizable(true),
        DescriptionAttribute("清除参照内容之后要执行的代码")]
        public string ClearScript
        {
            get
            {
                return _strClearScript;
            }
            set
            {
                _strClearScript = value;
            }
        }
        /// <summary>
        /// 参照控件是否只读
        /// </summary>
        [Bindable(true),
        CategoryAttribute("行为"),
        DefaultValue(false)
            , Localizable(true),
        DescriptionAttribute("只读")]
        public bool ReadOnly
        {
            get
            {
                return _blnReadOnly;
            }
            set
            {
                _blnReadOnly = value;
            }
        }
        /// <summary>
        /// 是否显示参照图片
        /// </summary>
        [Bindable(true),
        CategoryAttribute("行为"),
            Localizable(true),
            DefaultValue(false),
        DescriptionAttribute("是否显示参照图片")]
        public bool ShowRefer
        {
            get
            {
                return _blnShowRefer;
            }
            set
            {
                _blnShowRefer = value;
            }
        }
        /// <summary>
        /// 是否显示清空图片
        /// </summary>
        [Bindable(true),
        CategoryAttribute("行为"),
            Localizable(true),
            DefaultValue(false),
        DescriptionAttribute("是否显示清空图片")]
        public bool ShowEmpty
        {
            get
            {
                return _blnShowEmpty;
            }
            set
            {
                _blnShowEmpty = value;
            }
        }
        /// <summary>
        ///如果为必录项时，允许带一个红色的小星号
        /// </summary>
        [Bindable(true),
        CategoryAttribute("行为"),
            Localizable(true),
            DefaultValue(false),
        DescriptionAttribute("如果为必录项时，是否显示红色星号")]
        public bool ShowNeedInput
        {
            get
            {
                return _blnShowNeedInput;
            }
            set
            {
                _blnShowNeedInput = value;
            }
        }
        /// <summary>
        /// ALT
        /// </summary>
        [Bindable(true),
        CategoryAttribute("行为"),
            Localizable(true),
            DefaultValue(""),
        DescriptionAttribute("Alt")]
        public string Alt
        {
            get
            {
                return _strAlt;
            }
            set
            {
                _strAlt = value;
            }
        }
        /// <summary>
        /// 是否必录
        /// </summary>
        [Bindable(true),
        CategoryAttribute("行为"),
           Localizable(true),
            DefaultValue(false),
        DescriptionAttribute("是否必录")]
        public bool NCheck
        {
            get
            {
                return _blnNCheck;
            }
            set
            {
                _blnNCheck = value;
            }
        }

        /// <summary>
        /// 表格是否必录
        /// </summary>
        [DefaultValue(""),
            Browsable(false),
           Category("其它参数"),
           Localizable(true),
        Description("是否必录,Table控件用")]
        public string NCheck_Table
        {
            get
            {
                return _strNCheck_Table;
            }
            set
            {
                _strNCheck_Table = value;
            }
        }
        /// <summary>
        /// 是否使用无刷新
        /// </summary>
        [Bindable(true),
        CategoryAttribute("行为"),
           Localizable(true),
            DefaultValue(false),
        DescriptionAttribute("是否使用无刷新")]
        public bool IsUseNoFresh
        {
            get
            {
                return _blnIsUseNoFresh;
            }
            set
            {
                _blnIsUseNoFresh = value;
            }
        }
        /// <summary>
        /// 代码属性
        /// </summary>
        [Browsable(false),
        CategoryAttribute("其它参数"), 
        DefaultValue(""), 
        Localizable(true), 
        DescriptionAttribute("编码")]
        public string CodeValue
        {
            get
            {
                // The code, ID and Other values have no fields of their own: they live in hidden
                // inputs, so they are rendered as input values in the page.
                return hidden_Code.Value;
            }
            set
            {
                hidden_Code.Value = value;
            }
        }
        /// <summary>
        /// 名称属性
        /// </summary>
        [CategoryAttribute("其它参数"),
         Browsable(false),
        DefaultValue(""),
        Localizable(true),
        DescriptionAttribute("名称")]
        public string TextValue
        {
            get
            {
                return txtName.Text;
            }
            set
            {
                // The setter writes the text box and the hidden name field together, while the
                // getter reads only the text box.
                txtName.Text = value;
                hidden_Name.Value = value;
            }
        }
        /// <summary>
        /// ID属性
        /// </summary>
        [CategoryAttribute("其它参数"), 
        DefaultValue(""), 
        Localizable(true), 
        Browsable(false),
        DescriptionAttribute("IDValue")]
        public string IDValue
        {
            get
            {
                return hidden_ID.Value;
            }
            set
            {
                try
                {                
                    hidden_ID.Value = value;
                }
                catch { }
            }
        }
        /// <summary>
        /// Other属性
        /// </summary>
        [CategoryAttribute("其它参数"), 
        DefaultValue(""),
        Localizable(true), 
        Browsable(true),
        DescriptionAttribute("Other值")]
        public string OtherValue
        {
            get
            {
                return hidden_Other.Value;
            }
            set
            {
                try{
                // A null value makes ToString throw, which the empty catch swallows, so the
                // previous Other value stays.
                hidden_Other.Value = value.ToString();
                }
                catch { }
            }
        }


        /// <summary>
        /// 是否Table控件调用
        /// </summary>
        [CategoryAttribute(""), 
        DefaultValue(false), 
        Browsable(false),
        Localizable(true), 
        DescriptionAttribute("是否Table控件调用")]
        public bool Table_Use
        {
            get
            {
                return _blnTable_Use;
            }
            set
            {
                _blnTable_Use = value;
            }
        }

      
        /// <summary>
        /// AJAX调用
        /// </summary>
        /// <param name="strCode">代码</param>
        /// <returns>名称</returns>
        [AjaxMethod(HttpSessionStateRequirement.Read)] 
        public string ReferAjaxGetName(string strCode,string strOther,bool IsNotEnd, string ClassName)
        {
            // Resolves ClassName to the type "BLL." + ClassName in the assembly named BLL, e.g.
            // "Dept" gives BLL.Dept; Assembly.Load throws if that assembly cannot be found.
            Assembly bll = Assembly.Load("BLL");
            Type bllType = bll.GetType("BLL."+ClassName);
            // A missing type, an abstract type or one not implementing IReferAjaxGetName raises
            // ArgumentException before any instance is created.
            if (bllType == null || bllType.IsAbstract || !typeof(IReferAjaxGetName).IsAssignableFrom(bllType))
            {
                throw new ArgumentException("ClassName");
            }
            // Activator.CreateInstance needs a public parameterless constructor on the type; the
            // lookup is delegated with the code, the Other value and IsNotEnd, and its returned
            // name is passed straight back.
            IReferAjaxGetName bllInstance = (IReferAjaxGetName)Activator.CreateInstance(bllType);
            return bllInstance.ReferAjaxGetName(strCode, strOther, IsNotEnd);
        }

        /// <summary>
        /// 清除文本框
        /// </summary>
        private void ReferGetName_DataBinding(object sender, System.EventArgs e)
        {
            txtName.Text = "";
            hidden_ID.Value = "";
            hidden_Code.Value = "";
        }
        /// <summary>
        /// 参照控件的实现
        /// </summary>
        public void GetBillTable()
        {
            // Fixed child IDs; R_ShowWindow, R_KeyDown and R_GNameNoSX receive only the Refer's
            // ClientID, so the client ids of the children under it depend on these suffixes
            // staying as they are.
            hidden_ID.ID = "_hd__ID";
            hidden_Path.ID = "_hd__Path";
            hidden_Code.ID = "_hd__Code";
            hidden_Name.ID = "_hd__Name";
            hidden_Other.ID = "_hd__Other";

            hidden_ZJM.ID = "_hd__ZJM";
            txtName.ID = "_txtName";
            imgRefer.ID = "_Image";
            imgEmpty.ID = "_ImageEmpty";

            //不允许表单自动检查输入
            txtName.Attributes.Add("autocomplete", "off");
            //文本框输入类型
            txtName.TextMode = this.TextMode;
            // Rows is copied as given; the text box uses it in MultiLine mode.
            txtName.Rows = this.Rows;
            // Colors go into the inline style only when set, so an unset property leaves the text
            // box's CSS class in charge.
            if (!string.IsNullOrEmpty(this.ForeColor))
            {
                txtName.Style.Add("color", this.ForeColor);
            }
            if (!string.IsNullOrEmpty(this.BGColor))
            {
                txtName.Style.Add("background-color", this.BGColor);
            }

            // The tooltip text comes from the license object's RegHtml.
            txtName.Attributes.Add("title", _license.RegHtml);
            // Registers Refer with the Ajax library so its AjaxMethod can be called from the page;
            // skipped in the designer.
            if (!this.DesignMode) Ajax.Utility.RegisterTypeForAjax(typeof(Refer));

            string _strOnDbClick = _strOnDblClick;
            // Inserted unquoted below, so the script receives a JavaScript boolean rather than a
            // string.
            string toParent = this.ShowWindowToParent ? "true" : "false";
            // With an unregistered license the Script field is emptied, so the post-selection code
            // is dropped from the popup call.
            if (!_license.Registered) 
            {
                _strScript = "";
            }
            // Builds the popup script: the user's OnDblClick text, then a return of R_ShowWindow
            // with ClientID, Path, IsNotEnd lowercased, width, height, Script, the parent flag and
            // the frame ID. With defaults this ends in 'true','400px','400px','',false,''). The
            // same string is later used for the arrow image's onclick.
            _strOnDbClick = _strOnDbClick+" return R_ShowWindow('" + this.ClientID + "','" + _strPath + "','"+_blnIsNotEnd.ToString().ToLower()+"','" + PopWidth.ToString() + "','" + PopHeight.ToString() + "','" + _strScript + "'," + toParent + ",'" + CurrentFrameID + "')";
            // When ReadOnly is set, the whole block below is skipped, so the text box gets no
            // focus, blur, key, change or double-click handlers and no KeyboardUpDown attribute.
            if (_blnReadOnly)
            {
                txtName.Attributes.Add("readonly", "readonly");
            }
            #region 输入框非只读时
            if (!_blnReadOnly)
            {
                // Focus, blur, change and keydown handlers need a registered license; the
                // KeyboardUpDown attribute and ondblclick further down are added either way.
                if (_license.Registered)
                {
                    // onfocus starts with R_Focus(), then the custom focus code, then with
                    // IsUseNoFresh a Refer_GetCode call.
                    string _DoEdit_OnFocus = "R_Focus();";
                    if (_strDoEdit_OnFocus != "")
                    {
                        _DoEdit_OnFocus += _strDoEdit_OnFocus;
                    }
                    if (_blnIsUseNoFresh)
                    {
                        // The hidden field's client id is built by hand as the Refer's ClientID,
                        // an underscore and the field's ClientID, read here before the field is
                        // added to Controls, e.g. Refer1 and _hd__Code give Refer1__hd__Code.
                        _DoEdit_OnFocus += "Refer_GetCode(this.id,'"+this.ClientID+"_"+hidden_Code.ClientID+"');";
                    }
                    if (_DoEdit_OnFocus != "")
                        txtName.Attributes.Add("onfocus", _DoEdit_OnFocus);

                    //Edit_OnBlur
                    string _strBlur = (Table_Use) ? "R_Blur();" : "";
                    // onblur starts with R_Blur(); only when Table_Use is set, then either the
                    // Ajax name lookup, passing the hand-built ids of the name, code, ID and Other
                    // fields with the class name, IsNotEnd and Script, or, without IsUseNoFresh,
                    // R_GNameNoSX with ClearScript.
                    if (_blnIsUseNoFresh)
                    {
                        if (!_license.Registered)
                        {
                            _strScript = "";
                        }
                        _strBlur += " Refer_AjaxGetName(this.id,'" + this.ClientID + "_" + hidden_Name.ClientID + "','" + this.ClientID + "_" + hidden_Code.ClientID + "','" + this.ClientID + "_" + hidden_ID.ClientID + "','" + this.ClientID + "_" + hidden_Other.ClientID + "','" + _strClassName + "','" + _blnIsNotEnd.ToString().ToLower() + "','" + _strScript + "');";
                    }
                    else
                        _strBlur += " R_GNameNoSX('" + this.ClientID + "','" + _strClearScript +"');";
                    // Custom blur code is added last, preceded by a space only when there is some.
                    _strBlur += _strDoEdit_OnBlur != "" ? " " + _strDoEdit_OnBlur : "";
                        txtName.Attributes.Add("onblur", _strBlur);

                    // onchange carries only the custom change text and is left off when that text
                    // is empty.
                    string _DoEdit_OnChange = "";
                    if (_strDoEdit_OnChange != "")
                    {
                        _DoEdit_OnChange += _strDoEdit_OnChange;
                    }
                    if (_DoEdit_OnChange != null && _DoEdit_OnChange != "" && !_blnReadOnly)
                        txtName.Attributes.Add("onchange", _DoEdit_OnChange);

                    string _strKeyDown = "";
                    if (_strDoEdit_OnKeyDown != "")
                    {
                        _strKeyDown += _strDoEdit_OnKeyDown;
                    }
                    // The custom keydown code must come first, because R_KeyDown is called with
                    // return and would end the handler before anything placed after it; with
                    // AllowEnterOpenWin false only the custom code remains.
                    _strKeyDown += _blnAllowEnterOpenWin ? "return R_KeyDown(event,'" + this.ClientID + "');" : "";
                    if (_strKeyDown != "")
                        txtName.Attributes.Add("onkeydown", _strKeyDown);
                }
                // A non-empty KeyboardUpDown_Table is written verbatim in place of the boolean,
                // which otherwise appears as "true" or "false".
                if (_strKeyboardUpDown_Table != null && _strKeyboardUpDown_Table != "")
                {
                    txtName.Attributes.Add("KeyboardUpDown", _strKeyboardUpDown_Table);
                }
                else
                {
                    txtName.Attributes.Add("KeyboardUpDown", _blnKeyboardUpDown.ToString().ToLower());
                }
                // ondblclick depends on AllowDblClickOpenWin, while the arrow image's onclick
                // below is set whenever the box is not ReadOnly.
                if (_blnAllowDblClickOpenWin)
                    txtName.Attributes.Add("ondblclick", _strOnDbClick);
            }
            #endregion

            // Disabled is applied independently of ReadOnly, so a box can carry both attributes.
            if (this._blnDisabled)
            {
                this.txtName.Attributes.Add("disabled", "disabled");
            }
            // Any ImeMode other than Auto becomes the CSS ime-mode value, using the enum name in
            // lower case.
            if (this._imemode != ImeModeType.Auto)
            {
                this.txtName.Style.Add("ime-mode", this._imemode.ToString().ToLower());
            }
            // right_ maps to right and middle_ to center; any other non-default value adds no
            // text-align style.
            if (this._raAlign != Align.default_)
            {
                if(this._raAlign == Align.right_)
                {
                    this.txtName.Style.Add("TEXT-ALIGN", "right");
                }
                else if (this._raAlign == Align.middle_)
                {
                    this.txtName.Style.Add("TEXT-ALIGN", "center");
                }
            }
            if (_strEmptyImagePath != null && _strEmptyImagePath != "")
            {
                this.imgEmpty.ImageUrl = this._strEmptyImagePath;
            }
            if (_strInputCssName != null && _strInputCssName != "")
            {
                this.txtName.CssClass = _strInputCssName;
            }
            if (!_blnReadOnly)
                this.imgRefer.Attributes.Add("onclick", _strOnDbClick);
            // The Alt text goes on the text box and on the code and ID hidden fields alike.
            if (_strAlt != "")
            {
                this.txtName.Attributes.Add("alt", _strAlt);
                this.hidden_Code.Attributes.Add("alt", _strAlt);
                this.hidden_ID.Attributes.Add("alt", _strAlt);
            }
            // A non-empty NCheck_Table string is copied to all three fields as the ncheck
            // attribute; otherwise ncheck="true" is written only when NCheck is set, and nothing
            // when it is false.
            if (_strNCheck_Table != null && _strNCheck_Table != "")
            {
                this.txtName.Attributes.Add("ncheck", _strNCheck_Table);
                this.hidden_ID.Attributes.Add("ncheck", _strNCheck_Table);
                this.hidden_Code.Attributes.Add("ncheck", _strNCheck_Table);
            }
            else
            {
                if (_blnNCheck)
                {
                    this.txtName.Attributes.Add("ncheck", _blnNCheck.ToString().ToLower());
                    this.hidden_ID.Attributes.Add("ncheck", _blnNCheck.ToString().ToLower());
                    this.hidden_Code.Attributes.Add("ncheck", _blnNCheck.ToString().ToLower());
                }
            }

                // The text box always fills the width of the outer element.
                this.txtName.Style.Add("width", "100%");

                // The order of these Add calls is the render order: ID, code, text box, name,
                // Other and path fields, then the optional arrow image, then hidden_ZJM.
                this.Controls.Add(this.hidden_ID);
                this.Controls.Add(this.hidden_Code);
                this.Controls.Add(this.txtName);
                this.Controls.Add(this.hidden_Name);
                this.Controls.Add(this.hidden_Other);
                this.Controls.Add(this.hidden_Path);

                // The arrow image needs ShowRefer, AllowDblClickOpenWin and a registered license
                // together.
                if (_blnShowRefer && _blnAllowDblClickOpenWin && _license.Registered)
                {
                    if (this.DesignMode)
                    {
                        // In the designer no image is added; a right-aligned ">>" placeholder in
                        // the text box marks where it would be.
                        txtName.Attributes.Add("placeholder", ">>");
                        txtName.Style.Add("text-align", "right");
                    }
                    else
                    {
                        // The URL points at an embedded resource, so this name must match the
                        // resource compiled into the assembly and its WebResource registration.
                        imgRefer.ImageUrl = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources.Images.arrow.png");
                        imgRefer.Width = 20;
                        imgRefer.Height = 20;
                        imgRefer.Style.Add("vertical-align", "text-bottom");
                        // The negative left margin pulls the 20-pixel arrow back over the right
                        // end of the full-width text box.
                        imgRefer.Style.Add("margin-left", "-30px");
                        this.Controls.Add(this.imgRefer);
                    }
                }
                this.Controls.Add(hidden_ZJM);
        }
        /// <summary>
        /// Controls are cleared and rebuilt from the same field objects each time, so values
        /// already set on them are kept; child view state is cleared after the rebuild.
        /// </summary>
        protected override void CreateChildControls()
        {
            //清除该控件集合
            Controls.Clear();
            //创建控件的层次结构
            CreateControlHierarchy();
            //清除ViewState状态
            ClearChildViewState();
        }
        protected virtual void CreateControlHierarchy()
        {  //参数整理
            // A non-wrapping block keeps the text box and the arrow image on one line.
            this.Style.Add("display", "block");
            this.Style.Add("white-space", "nowrap");
            this.GetBillTable();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Client script is registered only outside the designer.
            if (!DesignMode)
            {
                DoRegisterScript();
            }
        }

        private void DoRegisterScript()
        {
            // The script tag is inserted into the head, so a page whose head is not a server
            // control stops here with an exception saying runat=server must be added to the head.
            if (this.Page.Header == null)
            {
                throw new Exception("HTML代码head没有加runat=server，请联系开发人员添加。");
            }
            System.Web.UI.ClientScriptManager csm = this.Page.Page.ClientScript;

            // The empty startup script under this type and key serves only as a per-page marker,
            // so with several Refer controls on a page the script tag is added to the head once.
            if (!csm.IsStartupScriptRegistered(GetType(), "CALMENO.UI.Refer"))
            {
                string strUrl = GetResURL(this.Page.Page);
                System.Web.UI.WebControls.Literal l = new Literal();
                l.Text = strUrl;
                // AddAt(0) puts the script tag before anything else already in the head.
                this.Page.Header.Controls.AddAt(0, l);
                csm.RegisterStartupScript(GetType(), "CALMENO.UI.Refer", "");
            }
        }

        /// <summary>
        /// Returns a script tag whose src is the WebResource URL of the embedded Refer_Control.js,
        /// resolved through the given page's ClientScriptManager.
        /// </summary>
        public string GetResURL(System.Web.UI.Page _p)
        {
            ClientScriptManager csm = _p.ClientScript;

            string _strTags = @"";

            _strTags += @"<script src=""" + csm.GetWebResourceUrl(this.GetType(), "CALMENO.UI.Resources_min.JavaScript.Refer_Control.js") + @""" type=""text/javascript""></script>";

            return _strTags;
        }
        #endregion
    }
}
