/*
 * Holds the settings for one column of a web table control and the design-time and runtime helpers
 * around it. TCols is a plain bag of properties whose attributes drive the designer's property
 * grid. TableColumnsConverter reduces a TCols to its ColumnsName and back, and TableColumnsEditor
 * lets the designer edit a collection of them. TableContextMenu lists the page's ContextMenu IDs
 * as a dropdown. At runtime a TableRow holds an array of TCols and looks them up by trimmed name,
 * TableRowDataBindEventArgs hands a row to handlers, and TableUtility emits the
 * keyboard-navigation script tag once per page.
 */
using CALMENO.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace CALMENO.UI
{
    #region TCols class
    /// <summary>
    /// This attribute makes the property grid use TableColumnsConverter, so a TCols shows as an
    /// expandable node whose one-line text is its ColumnsName.
    /// </summary>
    [System.ComponentModel.TypeConverterAttribute(typeof(TableColumnsConverter))]
    public class TCols
    {
        /// <summary>
        /// ColumnsName, once trimmed, is the key TableRow.Cols uses for this column. It is also the
        /// only value TableColumnsConverter writes to or reads from a string.
        /// </summary>
        private String _strColumnsName = "";
        private String _strColumnsKey = "";
        
        /// <summary>
        /// This field has no initializer, so it starts at the enum's zero value until ColumnsType
        /// is assigned.
        /// </summary>
        private TableColumnsType _tctColumnsType;

        /// <summary>
        /// These initial class names equal the DefaultValue attributes on ColHCss and ColICss. The
        /// designer therefore treats them as unchanged and does not persist them.
        /// </summary>
        private String _strColHCss = "bill_head";//列头样式 
        private String _strColumnsHeaderBGImageUrl = "";//表头背景图
        private String _strColICss = "t_i"; //列项样式

        //录入控件
        private String _strInputCssName = "input_noline";//录入框样式名称

        /// <summary>
        /// These four fields hold client-side script text for the input's blur, focus, keypress and
        /// change events. They are stored verbatim and nothing in this class checks or escapes
        /// them.
        /// </summary>
        private String _strInputCheck_OnBlur = "";
        private String _strDoEdit_OnFocus = "";
        private String _strDoEdit_OnKeypress = "";
        private String _strDoEdit_OnChange = "";

        /// <summary>
        /// Unit is a struct, so with no initializer this starts as default(Unit), which is
        /// Unit.Empty.
        /// </summary>
        private Unit _unInputWidth;//录入框宽度
        /// <summary>
        /// Zero matches the DefaultValue(0) on InputMaxLength.
        /// </summary>
        private int _iInputMaxLength = 0;//录入框最大长度
        /// <summary>
        /// This backs NCheck; ShowNeedInput only has meaning together with it, according to that
        /// property's description.
        /// </summary>
        private bool _blnNCheck = false;//是否非空
        private bool _blnIsUseNoFresh = false;

        //参照
        private bool _blnReadOnly = false;//是否只读
        /// <summary>
        /// The refer and empty flags only record whether the refer and clear images are wanted; the
        /// image paths themselves come from ReferImagePath and EmptyImagePath.
        /// </summary>
        private bool _blnShowRefer = false;//是否显示参照
        private bool _blnShowEmpty = false;//是否显示清空
        private bool _blnShowNeedInput = false;//是否显示红色星号
        private bool _blnAllowTextRight = false;//文本框居右显示

        //参照根据类名与路径跳页面
        private String _strClassName = "";//类名
        /// <summary>
        /// True matches the DefaultValue(true) on IsNotEnd.
        /// </summary>
        private bool _blnIsNotEnd = true;//是否允许选择末级
        private String _strPath = "";//路径
        /// <summary>
        /// This backs Script, the text to run after a refer selection. ClearScript is the
        /// counterpart that runs after a clear.
        /// </summary>
        private String _strScript = "";//参照之后执行的代码

        /// <summary>
        /// Like _unInputWidth, this starts as Unit.Empty.
        /// </summary>
        private Unit _unHeadWidth;//表头宽度

        //弹出窗口 宽度
        private int _intPopWidth = 400;
        //弹出窗口 高度
        private int _intPopHeight = 400;

        //参照图片和清空图片
        private String _strReferImagePath = "";//参照图片地址
        //eWebEditor
        private String _strewebeditorurl = "";

        /// <summary>
        /// Like the other eWebEditor fields, this is stored only and is consumed elsewhere.
        /// </summary>
        private String _strewebeditorstyle = "";
        /// <summary>
        /// 200 and 100 match the DefaultValue attributes on eWebEditorWidth and eWebEditorHeight.
        /// </summary>
        private int _iewebeditorwidth = 200;
        private int _iewebeditorheight = 100;
        /// <summary>
        /// This initial script text equals the DefaultValue on eWebEditor_OnFocus, so the designer
        /// persists eWebEditor_OnFocus only when it has been changed.
        /// </summary>
        private String _cewebeditoronfocus = "return Table_Onclick();";
        //清空图片
        private String _strEmptyImagePath = "";
        //eWebEditor 
        private String _cewebeditoronblur = "";

        #region  datafield
        /// <summary>
        /// According to DataField's description, this holds one name or several names joined by
        /// '|'. The order is ID|Code|Name for refer columns and HTMLID|TextID for eWebEditor
        /// columns.
        /// </summary>
        private String _strdatafield = "";//绑定的数据字段
        private String _strprefixfield = "";//前缀字段,绑定到数据字段前
        private String _strsuffixfield = "";//后缀字段，绑定到数据字段后
        private String _strsuffixvalue = "";//后缀，绑定到数据字段后
        private String _strprefixvalue = "";//前缀，绑定到数据字段前
        #endregion

        /// <summary>
        /// True matches DefaultValue(true) on KeyboardUpDown, so up and down arrow navigation is on
        /// unless turned off.
        /// </summary>
        private bool _blnKeyboardUpDown = true;//是否支持键盘上下键获取焦点
        private String _strDoEdit_OnKeyDown = "";//按键时执行的代码

        /// <summary>
        /// Both open-window flags default to true, matching their DefaultValue attributes.
        /// </summary>
        private bool _blnAllowDblClickOpenWin = true;//是否允许双击弹出文件选择对话框
        private bool _blnAllowEnterOpenWin = true;//是否允许回车弹出文件选择对话框
        private bool _blnVisible = true;//控件是否显示
        /// <summary>
        /// Note the inverted sense: true means the text box is disabled.
        /// </summary>
        private bool _blnDisabled = false;//文本框是否可用true不可用false可用

        /// <summary>
        /// The fields from here to _imemode have no initializers, so they start at false or at the
        /// enum's zero value.
        /// </summary>
        private Align _tcaAlign;//表格文本对齐方式
        private bool _blnSumCol;//是否合计列
        private bool _blnAvaCol;//是否平均列
        private bool _blnShowSelectAll;//是否显示全选复选框
        private ImeModeType _imemode;//文本框输入法状态
        private String _strClearScript = "";//清除参照内容之后要执行的代码
        /// <summary>
        /// ShowWindowToParent and CurrentFrameID are auto-properties without initializers, so they
        /// start as false and null.
        /// </summary>
        [Category("行为"), DefaultValue(false), Description("在父窗口显示弹出窗口")]
        public bool ShowWindowToParent { get; set; }
        [Category("行为"), DefaultValue(""), Description("当前窗口Frame的ID")]
        public String CurrentFrameID { get; set; }
        /// <summary>
        /// This is backed by _imemode, which is not initialized and so starts at ImeModeType's zero
        /// value.
        /// </summary>
        [Bindable(true), Category("行为"), DefaultValue(ImeModeType.Auto), Localizable(true), Description("文本框输入法状态")]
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
        /// ShowSelectAll only stores the flag.
        /// </summary>
        [Bindable(true), Category("行为"), DefaultValue(false), Localizable(true), Description("是否显示全选复选框")]
        public bool ShowSelectAll
        {
            get
            {
                return _blnShowSelectAll;
            }
            set
            {
                _blnShowSelectAll = value;
            }
        }
        /// <summary>
        /// 清除参照内容之后要执行的代码
        /// </summary>
        [Bindable(true), Category("行为"), DefaultValue(""), Localizable(true), Description("清除参照内容之后要执行的代码")]
        public String ClearScript { get { return _strClearScript; } set { _strClearScript = value; } }
        /// <summary>
        /// SumCol and AvaCol are independent flags; nothing here stops both being true.
        /// </summary>
        [Category("行为"), DefaultValue(false), Description("是否合计列")]
        public bool SumCol { get { return _blnSumCol; } set { _blnSumCol = value; } }
        [Category("行为"), DefaultValue(false), Description("是否平均列")]
        public bool AvaCol { get { return _blnAvaCol; } set { _blnAvaCol = value; } }
        /// <summary>
        /// These two plain text fields start as empty strings, not null.
        /// </summary>
        private String _strText = "";//文本
        private String _strOtherValue = "";//控件隐藏域内容
        /// <summary>
        /// This backs DataType, which is a free-form string; ColDataType holds the typed enum
        /// separately.
        /// </summary>
        private String _strDataType = "";
        [Category("行为"), DefaultValue("string"), Description("数据类型,跟C#数据类型对应"), NotifyParentProperty(true)]
        public String DataType { get { return _strDataType; } set { _strDataType = value; } }
        /// <summary>
        /// A value of -1 matches DefaultValue(-1) on ColDigits.
        /// </summary>
        private int _iDigits = -1;
        /// <summary>
        /// The backing field dftType is declared after this property. That is legal in C#, and its
        /// initializer still runs when the instance is constructed.
        /// </summary>
        [Category("行为"), DefaultValue(DataFieldType.String), Description("列数据类型用户自己设置"), NotifyParentProperty(true)]
        public DataFieldType ColDataType { get { return dftType; } set { dftType = value; } }
        /// <summary>
        /// DataFieldType.String matches the DefaultValue on ColDataType.
        /// </summary>
        private DataFieldType dftType = DataFieldType.String;
        [Category("行为"), DefaultValue(-1), Description("列小数位数"), NotifyParentProperty(true)]
        public int ColDigits { get { return _iDigits; } set { _iDigits = value; } }
        /// <summary>
        /// Setting this to true disables the text box, as the description states.
        /// </summary>
        [Category("行为"), DefaultValue(false), Description("文本框是否可用true不可用false可用"), NotifyParentProperty(true)]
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
        /// Defaults to true, from _blnVisible.
        /// </summary>
        [Category("行为"), DefaultValue(true), Description("是否显示")]
        public bool Visible
        {
            get
            {
                return _blnVisible;
            }
            set
            {
                _blnVisible = value;
            }
        }

        /// <summary>
        /// This backs _blnKeyboardUpDown and defaults to true.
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
        /// This stores the length limit as given; no range check is made here, so negative values
        /// are kept.
        /// </summary>
        [Bindable(true), Category("行为"), DefaultValue(0), Localizable(true), Description("录入框的文本最大长度")]
        public int InputMaxLength
        {
            get
            {
                return _iInputMaxLength;
            }
            set
            {
                _iInputMaxLength = value;
            }
        }
        /// <summary>
        /// NCheck marks the input as required.
        /// </summary>
        [Bindable(true), Category("行为"), DefaultValue(false), Localizable(true), Description("是否必录")]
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
        /// This only matters together with NCheck; the property's description ties the red star to
        /// required fields.
        /// </summary>
        [Bindable(true), Category("行为"), Localizable(true), DefaultValue(false), Description("如果为必录项时，是否显示红色星号")]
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
        //-----------------------------------------根据类名与路径跳页面参数 beg-----------------------------------
        [Bindable(true), Category("行为"), DefaultValue(""), Localizable(true), Description("业务类名")]
        public String Class_Name
        {
            // Returns the class name exactly as it was set, starting from an empty string.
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
        /// Defaults to true, from _blnIsNotEnd.
        /// </summary>
        [Bindable(true), Category("行为"), DefaultValue(true), Localizable(true), Description("是否允许选择非末级")]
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
        /// This path is stored as entered and is not resolved or validated here.
        /// </summary>
        [Bindable(true), Category("行为"), DefaultValue(""), Localizable(true), Description("参照页面路径")]
        public String Path
        {
            get
            {
                return _strPath;
            }
            set
            {
                _strPath = value;
            }
        }
        /// <summary>
        /// The script text is stored verbatim.
        /// </summary>
        [Bindable(true), Category("行为"), DefaultValue(""), Localizable(true), Description("参照之后要执行的代码")]
        public String Script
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
        //-----------------------------------------根据类名与路径跳页面参数 end-----------------------------------
        [Bindable(true), Category("行为"), DefaultValue(false), Localizable(true), Description("只读")]
        public bool ReadOnly
        {
            // ReadOnly is stored separately from Disabled; the two flags are independent.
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
        /// Only the flag is stored here; the image comes from ReferImagePath.
        /// </summary>
        [Bindable(true), Category("行为"), Localizable(true), DefaultValue(false), Description("是否显示参照图片")]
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
        /// Only the flag is stored here; the image comes from EmptyImagePath.
        /// </summary>
        [Bindable(true), Category("行为"), Localizable(true), DefaultValue(false), Description("是否显示清空图片")]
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
        /// Defaults to true, from _blnAllowDblClickOpenWin.
        /// </summary>
        [Category("行为"), DefaultValue(true), Description("允许双击打开弹出窗口")]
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
        /// Defaults to true, from _blnAllowEnterOpenWin.
        /// </summary>
        [Category("行为"), DefaultValue(true), Description("允许回车打开弹出窗口")]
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
        /// Only right-alignment of the text box is stored; CellTextAlign separately controls the
        /// cell text.
        /// </summary>
        [Category("行为"), DefaultValue(false), Description("文本框居右显示")]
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
        /// IsUseNoFresh is a stored flag only.
        /// </summary>
        [Bindable(true), Category("行为"), DefaultValue(false), Localizable(true), Description("是否使用无刷新")]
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
        /// The editor URL is stored as given.
        /// </summary>
        [Bindable(true), Category("行为"), DefaultValue(""), Localizable(true), Description("eWebEditor路径")]
        public String eWebEditorURL
        {
            get
            {
                return _strewebeditorurl;
            }
            set
            {
                _strewebeditorurl = value;
            }
        }

        /// <summary>
        /// Text holds the cell's display text and starts as an empty string.
        /// </summary>
        [Category("数据"), DefaultValue(""), Description("单元格文本")]
        public String Text
        {
            get
            {
                return _strText;
            }
            set
            {
                _strText = value;
            }
        }
        /// <summary>
        /// This field has no access modifier, so it is private by default.
        /// </summary>
        bool _blnPhoneReturn = false;
        /// <summary>
        /// Defaults to false through the field initializer.
        /// </summary>
        [Category("数据"), DefaultValue(""), Description("手机上选择返回")]
        public bool PhoneReturn
        {
            get
            {
                return _blnPhoneReturn;
            }
            set
            {
                _blnPhoneReturn = value;
            }
        }
        /// <summary>
        /// Title is an auto-property with no initializer, so it starts as null.
        /// </summary>
        [Category("数据"), DefaultValue(""), Description("单元格标题")]
        public String Title { get; set; }
        /// <summary>
        /// OtherValue holds the hidden-field content and starts as an empty string.
        /// </summary>
        [Category("数据"), DefaultValue(""), Description("隐藏域文本")]
        public String OtherValue
        {
            get
            {
                return _strOtherValue;
            }
            set
            {
                _strOtherValue = value;
            }
        }
        /// <summary>
        /// The parts are separated by '|', as described in the attribute.
        /// </summary>
        [Category("数据"), DefaultValue(""), Description("绑定字段,如果是参照按照ID|Code|Name顺序列来，如果是eWebEditor按照HTMLID|TextID，普通的ID"), NotifyParentProperty(true)]
        public String DataField
        {
            get
            {
                return _strdatafield;
            }
            set
            {
                _strdatafield = value;
            }
        }
        /// <summary>
        /// The prefix and suffix fields and values are stored independently; this class does not
        /// combine them with DataField.
        /// </summary>
        [Category("数据"), DefaultValue(""), Description("前缀字段，该字段值放在数据字段前边"), NotifyParentProperty(true)]
        public String PrefixField
        {
            get
            {
                return _strprefixfield;
            }
            set
            {
                _strprefixfield = value;
            }
        }
        [Category("数据"), DefaultValue(""), Description("前缀值，该字段值放在数据字段前边"), NotifyParentProperty(true)]
        public String PrefixValue
        {
            get
            {
                return _strprefixvalue;
            }
            set
            {
                _strprefixvalue = value;
            }
        }
        [Category("数据"), DefaultValue(""), Description("后缀字段，该字段值放在数据字段后边"), NotifyParentProperty(true)]
        public String SuffixField
        {
            get
            {
                return _strsuffixfield;
            }
            set
            {
                _strsuffixfield = value;
            }
        }
        [Category("数据"), DefaultValue(""), Description("后缀值，该字段值放在数据字段后边"), NotifyParentProperty(true)]
        public String SuffixValue
        {
            get
            {
                return _strsuffixvalue;
            }
            set
            {
                _strsuffixvalue = value;
            }
        }
        /// <summary>
        /// Zero until it is set; it is hidden from the property grid below.
        /// </summary>
        private int _iCellNumber = 0;

        /// <summary>
        /// Browsable(false) keeps CellNumber out of the designer. The Copy method below uses
        /// MemberwiseClone. Every field of TCols is a string, int, bool, enum or Unit struct, so
        /// assigning a property on a copy never changes the original column or any other copy.
        /// </summary>
        [Browsable(false)]
        public int CellNumber { get { return _iCellNumber; } set { _iCellNumber = value; } }
        /// <summary>每行自己的列副本</summary>
        internal TCols Copy() { return (TCols)MemberwiseClone(); }
        /// <summary>
        /// The default "bill_head" matches _strColHCss.
        /// </summary>
        [Category("样式"), DefaultValue("bill_head"), Description("列头样式"), NotifyParentProperty(true)]
        public String ColHCss
        {
            get
            {
                return _strColHCss;
            }
            set
            {
                _strColHCss = value;
            }
        }
        /// <summary>
        /// The default "t_i" matches _strColICss.
        /// </summary>
        [Category("样式"), DefaultValue("t_i"), Description("列项样式"), NotifyParentProperty(true)]
        public String ColICss
        {
            get
            {
                return _strColICss;
            }
            set
            {
                _strColICss = value;
            }
        }
        /// <summary>
        /// The default "input_noline" matches _strInputCssName.
        /// </summary>
        [Bindable(true), Category("样式"), DefaultValue("input_noline"), Localizable(true), Description("录入框样式")]
        public String InputCssName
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
        /// This style text is stored as given.
        /// </summary>
        [Bindable(true), Category("样式"), DefaultValue(""), Localizable(true), Description("eWebEditor样式")]
        public String eWebEditorStyle
        {
            get
            {
                return _strewebeditorstyle;
            }
            set
            {
                _strewebeditorstyle = value;
            }
        }
        /// <summary>
        /// The 9x25 size appears only in the description; nothing here checks the image.
        /// </summary>
        [Category("样式"), DefaultValue(""), Description(" 表头背景图片 大小9x25")]
        public String ColumnsHeaderBGImageUrl
        {
            get
            {
                return _strColumnsHeaderBGImageUrl;
            }
            set
            {
                _strColumnsHeaderBGImageUrl = value;
            }
        }
        /// <summary>
        /// Backed by _tcaAlign, which has no initializer, so it starts at Align's zero value.
        /// </summary>
        [Category("外观"), DefaultValue(Align.Left), Description("表格文本对齐方式"), NotifyParentProperty(true)]
        public Align CellTextAlign
        {
            get
            {
                return _tcaAlign;
            }
            set
            {
                _tcaAlign = value;
            }
        }

        /// <summary>
        /// The value is not trimmed when set; TableRow.Cols trims it only when it builds its keys.
        /// </summary>
        [Category("外观"), DefaultValue(""), Description("列名称"), NotifyParentProperty(true)]
        public String ColumnsName
        {
            get
            {
                return _strColumnsName;
            }
            set
            {
                _strColumnsName = value;
            }
        }
        /// <summary>
        /// ColumnsKey is stored separately from ColumnsName and is not used by TableRow.Cols.
        /// </summary>
        [Category("外观"), DefaultValue(""), Description("列键"), NotifyParentProperty(true)]
        public String ColumnsKey
        {
            get
            {
                return _strColumnsKey;
            }
            set
            {
                _strColumnsKey = value;
            }
        }
        /// <summary>
        /// The property simply reads and writes _tctColumnsType.
        /// </summary>
        [Category("外观"), DefaultValue("2"), Description("列类型"), NotifyParentProperty(true)]
        public TableColumnsType ColumnsType
        {
            get { return _tctColumnsType; }
            set { _tctColumnsType = value; }
        }
        /// <summary>
        /// Starts as Unit.Empty, from the uninitialized _unInputWidth.
        /// </summary>
        [Bindable(true), Category("外观"), Localizable(true), DefaultValue(""), Description("录入框宽度")]
        public Unit InputWidth
        {
            get
            {
                return _unInputWidth;
            }
            set
            {
                _unInputWidth = value;
            }
        }
        /// <summary>
        /// Starts as Unit.Empty, from the uninitialized _unHeadWidth.
        /// </summary>
        [Bindable(true), Category("外观"), Localizable(true), DefaultValue(""), Description("表头宽度")]
        public Unit HeadWidth
        {
            get
            {
                return _unHeadWidth;
            }
            set
            {
                _unHeadWidth = value;
            }
        }
        /// <summary>
        /// The path is stored as given.
        /// </summary>
        [Bindable(true), Category("外观"), DefaultValue(""), Localizable(true), Description("参照图片地址")]
        public String ReferImagePath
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
        /// The path is stored as given.
        /// </summary>
        [Bindable(true), Category("外观"), DefaultValue(""), Localizable(true), Description("清空图片地址")]
        public String EmptyImagePath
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
        /// Defaults to 400, from _intPopWidth.
        /// </summary>
        [Bindable(true), Category("外观"), DefaultValue(400), Localizable(true), Description("弹出窗口的宽度")]
        public int PopWidth
        {
            get
            {
                return _intPopWidth;
            }
            set
            {
                _intPopWidth = value;
            }
        }
        /// <summary>
        /// Defaults to 400, from _intPopHeight.
        /// </summary>
        [Bindable(true), Category("外观"), DefaultValue(400), Localizable(true), Description("弹出窗口的高度")]
        public int PopHeight
        {
            get
            {
                return _intPopHeight;
            }
            set
            {
                _intPopHeight = value;
            }
        }
        /// <summary>
        /// This auto-property starts at TextBoxMode's zero value, SingleLine, which agrees with its
        /// DefaultValue.
        /// </summary>
        [Bindable(true), Category("行为"), DefaultValue(System.Web.UI.WebControls.TextBoxMode.SingleLine), Localizable(true), Description("文本框的行为模式")]
        public System.Web.UI.WebControls.TextBoxMode TextMode { get; set; }

        /// <summary>
        /// This auto-property starts at 0, matching DefaultValue(0).
        /// </summary>
        [Bindable(true), Category("行为"), DefaultValue(0), Localizable(true), Description("多行文本显示的行号")]
        public int Rows { get; set; }
        /// <summary>
        /// Defaults to 200, from _iewebeditorwidth.
        /// </summary>
        [Bindable(true), Category("外观"), DefaultValue(200), Localizable(true), Description("eWebEditor宽度")]
        public int eWebEditorWidth
        {
            get
            {
                return _iewebeditorwidth;
            }
            set
            {
                _iewebeditorwidth = value;
            }
        }
        /// <summary>
        /// Defaults to 100, from _iewebeditorheight.
        /// </summary>
        [Bindable(true), Category("外观"), DefaultValue(100), Localizable(true), Description("eWebEditor高度")]
        public int eWebEditorHeight
        {
            get
            {
                return _iewebeditorheight;
            }
            set
            {
                _iewebeditorheight = value;
            }
        }
        /// <summary>
        /// Key-down script text, stored verbatim.
        /// </summary>
        [Bindable(true), Category("事件"), DefaultValue(""), Localizable(true), Description("按键时执行方法。")]
        public String DoEdit_OnKeyDown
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
        /// <summary>
        /// The blur check script is stored as text; it is not run here.
        /// </summary>
        [Bindable(true), Category("事件"), DefaultValue(""), Localizable(true), Description("录入内容检查函数")]
        public String InputCheck_OnBlur
        {
            get
            {
                return _strInputCheck_OnBlur;
            }
            set
            {
                _strInputCheck_OnBlur = value;
            }
        }

        /// <summary>
        /// Focus script text, stored verbatim.
        /// </summary>
        [Bindable(true), Category("事件"), DefaultValue(""), Localizable(true), Description("编辑时执行的方法")]
        public String DoEdit_OnFocus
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
        /// <summary>
        /// Change script text, stored verbatim.
        /// </summary>
        [Bindable(true), Category("事件"), DefaultValue(""), Localizable(true), Description("值改变时执行此方法")]
        public String DoEdit_OnChange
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
        /// Keypress script text, stored verbatim.
        /// </summary>
        [Bindable(true), Category("事件"), DefaultValue(""), Localizable(true), Description("编辑按键时执行的方法")]
        public String DoEdit_OnKeypress
        {
            get
            {
                return _strDoEdit_OnKeypress;
            }
            set
            {
                _strDoEdit_OnKeypress = value;
            }
        }
        /// <summary>
        /// The default script text is kept in _cewebeditoronfocus.
        /// </summary>
        [Bindable(true), Category("事件"), DefaultValue("return Table_Onclick();"), Localizable(true), Description("eWebEditor获取焦点时事件")]
        public String eWebEditor_OnFocus
        {
            get
            {
                return _cewebeditoronfocus;
            }
            set
            {
                _cewebeditoronfocus = value;
            }
        }
        /// <summary>
        /// Starts as an empty string.
        /// </summary>
        [Bindable(true), Category("事件"), DefaultValue(""), Localizable(true), Description("eWebEditor失去焦点时事件")]
        public String eWebEditor_OnBlur
        {
            get
            {
                return _cewebeditoronblur;
            }
            set
            {
                _cewebeditoronblur = value;
            }
        }
        /// <summary>
        /// This is backed by _strOnDblClick, which is declared after the property.
        /// </summary>
        [Bindable(true), Category("事件"), DefaultValue(""), Localizable(true), Description("双击文本框事件")]
        public String OnDblClick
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
        
        /// <summary>
        /// This starts as an empty string, so OnDblClick never returns null unless null is assigned
        /// to it.
        /// </summary>
        private String _strOnDblClick = "";
    }
    #endregion

    #region TemplateColumnsHelper

    /// <summary>
    /// 单元格CC.UI.TCols类型变换类
    /// </summary>
    public class TableColumnsConverter : System.ComponentModel.ExpandableObjectConverter
    {
        /// <summary>
        /// Determines whether this instance can convert from the specified context.
        /// </summary>
        /// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext" /> that provides a format context.</param>
        /// <param name="sourceType">A <see cref="T:System.Type" /> that represents the type you want to convert from.</param>
        /// <returns>
        /// true if this converter can perform the conversion; otherwise, false.
        /// </returns>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Only string sources are accepted here; every other type is passed to the base
            // converter.
            if (sourceType == typeof(String))
            {
                // Strings are accepted because ConvertFrom turns any string into a TCols.
                return true;
            }
            // The base converter decides for every other source type.
            return base.CanConvertFrom(context, sourceType);
        }
        /// <summary>
        /// Determines whether this instance can convert to.
        /// </summary>
        /// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext" /> that provides a format context.</param>
        /// <param name="destinationType">The destination type.</param>
        /// <returns>
        ///  true if this instance can convert to; otherwise, false.
        /// </returns>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // String is the one target this converter adds.
            if (destinationType == typeof(String))
            {
                // Strings are accepted because ConvertTo returns ColumnsName.
                return true;
            }
            // The base converter decides for every other target type.
            return base.CanConvertTo(context, destinationType);
        }

        /// <summary>
        /// Converts from.
        /// </summary>
        /// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext" /> that provides a format context.</param>
        /// <param name="culture">The <see cref="T:System.Globalization.CultureInfo" /> to use as the current culture.</param>
        /// <param name="value">The <see cref="T:System.Object" /> to convert.</param>
        /// <returns>
        ///  An <see cref="T:System.Object" /> that represents the converted value.
        /// </returns>
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // The instance is created first, so the null and empty-string cases return a TCols
            // with all defaults instead of null.
            TCols tcols = new TCols();
            // Null input gives a new TCols with default settings.
            if (value == null)
            {
                // This returns the default instance created above.
                return tcols;
            }
            else if (value is String)
            {
                // An empty string also yields a default TCols; its ColumnsName stays "".
                if (((String)value).Length == 0)
                {
                    // This returns the default instance.
                    return tcols;
                }
                else
                {
                    // Only the name is restored. For example, "Amount" gives a TCols whose
                    // ColumnsName is "Amount" and whose other properties are all defaults.
                    tcols.ColumnsName = (String)value;
                    // This returns the named instance.
                    return tcols;
                }
            }
            // Non-string input goes to the base converter, which throws NotSupportedException for
            // types it cannot handle.
            return base.ConvertFrom(context, culture, value);
        }
        /// <summary>
        /// Converts to.
        /// </summary>
        /// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext" /> that provides a format context.</param>
        /// <param name="culture">A <see cref="T:System.Globalization.CultureInfo" />. If null is passed, the current culture is assumed.</param>
        /// <param name="value">The <see cref="T:System.Object" /> to convert.</param>
        /// <param name="destinationType">The <see cref="T:System.Type" /> to convert the <paramref name="value" /> parameter to.</param>
        /// <returns>
        ///  An <see cref="T:System.Object" /> that represents the converted value.
        /// </returns>
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // The type check runs before the destination check, so a non-TCols value throws even
            // when the target is not a string.
            if (value != null && !(value is TCols))
            {
                // Only null or a TCols is allowed past this point.
                throw new ArgumentException("Invalid TCols", "value");
            }
            // String output is handled here; other targets fall through to the base converter.
            if (destinationType == typeof(String))
            {
                // Null converts to String.Empty, the mirror of ConvertFrom turning "" into a
                // default TCols.
                if (value == null)
                {
                    // Null gives an empty string.
                    return String.Empty;
                }
                // Only the name is written, so a round trip through a string keeps ColumnsName and
                // resets every other setting.
                return ((TCols)value).ColumnsName;
            }
            // The base converter handles every non-string target.
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>
    /// 单元格CC.UI.TableColumn类型编辑类
    /// </summary>
    public class TableColumnsEditor : System.ComponentModel.Design.CollectionEditor
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="T:TableColumnsEditor" /> class
        /// </summary>
        /// <param name="type">type</param>
        public TableColumnsEditor(Type type)
            : base(type)
        {
        }
        /// <summary>
        /// Determines whether this instance can select multiple instances.
        /// </summary>
        /// <returns>
        ///  true if this instance can select multiple instances; otherwise, false.
        /// </returns>
        protected override bool CanSelectMultipleInstances()
        {
            // The collection editor allows only one TCols to be selected and edited at a time.
            return false;
        }

        /// <summary>
        /// Creates the collection item type.
        /// </summary>
        /// <returns>
        ///  A <see cref="T:System.Type" /> that represents the data type of the items held by the collection.
        /// </returns>
        protected override Type CreateCollectionItemType()
        {
            // New entries added in the collection editor are created as TCols instances.
            return typeof(TCols);
        }
    }

    /// <summary>
    /// 转换类
    /// </summary>
    public class TableContextMenu : StringConverter
    {

        /// <summary>
        /// Gets a value indicating whether this object supports a standard set of values.
        /// </summary>
        /// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext" /> that provides a format context.</param>
        /// <returns>
        ///  true if <see cref="M:System.ComponentModel.TypeConverter.GetStandardValues(System.ComponentModel.ITypeDescriptorContext)" /> should be called to find a common set of values the object supports; otherwise, false.
        /// </returns>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            // This tells the property grid to show a list of values from GetStandardValues.
            return true;
        }
        /// <summary>
        /// Gets the standard values.
        /// </summary>
        /// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext" /> that provides a format context.</param>
        /// <returns>
        ///  A <see cref="T:System.ComponentModel.TypeConverter.StandardValuesCollection" /> that holds a standard set of valid values, or null if the data type does not support a standard set of values.
        /// </returns>
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            // This counter is incremented below, but the result depends only on controlList.
            int count = 0;
            // The ID list is built as a comma-separated string.
            string controlList = "";
            // This needs a current HTTP request whose handler is a Page with a server form;
            // otherwise the cast or the Form access fails.
            System.Web.UI.Page p = (System.Web.UI.Page)HttpContext.Current.Handler;
            // Only direct children of the form are scanned; ContextMenu controls nested inside
            // other containers are not found.
            for (int i = 0; i < p.Form.Controls.Count; i++)
            {
                // Matching is by the exact short type name, so subclasses or types with other
                // names are skipped.
                if (p.Form.Controls[i].GetType().Name == "ContextMenu")
                {
                    // The count is kept but not returned.
                    count++;
                    // Each match adds its ID and a trailing comma.
                    controlList += p.Form.Controls[i].ID + ",";
                }
            }

            // The ",$" pattern removes only the final trailing comma.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(",$");
            // For example, menus m1 and m2 give "m1,m2," and then "m1,m2".
            controlList = regex.Replace(controlList, "");

            // "m1,m2" splits into two values. When no menu is found the empty string splits into a
            // single "" entry.
            return new StandardValuesCollection(controlList.Split(',')); ;
        }
        /// <summary>
        /// Gets a value indicating whether this object value is exclusive of the standard set of values returned by the GetStandardValues method.
        /// </summary>
        /// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext" /> that provides a format context.</param>
        /// <returns>
        /// 	<c>true</c> if this object value is exclusive of the standard set of values returned by the <see cref="M:System.ComponentModel.TypeConverter.GetStandardValues(System.ComponentModel.ITypeDescriptorContext)" /> method; otherwise, <c>false</c>.
        /// </returns>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // True makes the list exclusive, so the property grid offers only the listed IDs
            // instead of allowing free text.
            return true;
        }
    }


    /// <summary>
    /// 单元格TableRow行类
    /// </summary>
    public class TableRow
    {
        /// <summary>
        /// The array passed in is kept by reference and is not copied.
        /// </summary>
        private TCols[] _tccCell;

        /// <summary>
        /// The row number is stored as given and starts at 0 with the parameterless constructor.
        /// </summary>
        private int _iRowNumber;
        /// <summary>
        /// Both colors are plain strings, and their format is not checked.
        /// </summary>
        private String _strforecolor;
        private String _strbgcolor;

        /// <summary>
        /// With this constructor Cell stays null until it is assigned, and Cols needs it to be set.
        /// </summary>
        public TableRow()
        {
        }
        /// <summary>
        /// The same array instance is shared with the caller, so later changes to its elements show
        /// up in this row.
        /// </summary>
        public TableRow(TCols[] tccCell, int iRowNumber)
        {
            // This stores the array reference.
            _tccCell = tccCell;
            // This stores the row number.
            _iRowNumber = iRowNumber;
        }
        /// <summary>
        /// Assigning Cell does not clear _dicColumnsList, so after Cols has been read once it keeps
        /// the cells from the first build.
        /// </summary>
        public TCols[] Cell { get { return _tccCell; } set { _tccCell = value; } }

        /// <summary>
        /// This stays null until Cols is first read, then caches the name-to-cell map.
        /// </summary>
        private System.Collections.Generic.Dictionary<String, TCols> _dicColumnsList;



        /// <summary>
        /// Lookup is by ColumnsName with surrounding spaces removed, using the default
        /// case-sensitive string comparison.
        /// </summary>
        public System.Collections.Generic.Dictionary<String, TCols> Cols
        {
            get
            {
                // The map is built only on the first access.
                if (_dicColumnsList == null)
                {
                    // A fresh dictionary is created for the build.
                    _dicColumnsList = new System.Collections.Generic.Dictionary<string, TCols>();
                    // Every cell of Cell is visited, and each must have a non-null ColumnsName for
                    // Trim to work.
                    for (int i = 0; i < this.Cell.Length; i++)
                    {
                        // Indexer assignment does not throw on duplicates; the later cell wins.
                        // For example, " Qty" and "Qty" both become key "Qty", mapped to the
                        // second cell.
                        _dicColumnsList[this.Cell[i].ColumnsName.Trim()] = this.Cell[i];
                    }
                }
                // Later reads return the same dictionary instance.
                return _dicColumnsList;
            }
        }
        /// <summary>
        /// The row number is stored as given.
        /// </summary>
        public int RowNumber { get { return _iRowNumber; } set { _iRowNumber = value; } }

        
        /// <summary>
        /// ForeColor and BGColor are stored as given and are not checked.
        /// </summary>
        public String ForeColor { get { return _strforecolor; } set { _strforecolor = value; } }

        /// <summary>
        /// The background color is stored as given.
        /// </summary>
        public String BGColor { get { return _strbgcolor; } set { _strbgcolor = value; } }
    }
    /// <summary>
    /// 数据绑定行类
    /// </summary>
    public class TableRowDataBindEventArgs : EventArgs
    {
        /// <summary>
        /// The row is held by reference, so handlers that change it change the caller's row.
        /// </summary>
        private TableRow _tablerow;
        /// <summary>
        /// Initializes a new instance of the <see cref="T:TableRowDataBindEventArgs" /> class
        /// </summary>
        /// <param name="tablerow">CALMENO.UI.TableRow类型变量</param>
        public TableRowDataBindEventArgs(TableRow tablerow)
        {
            // The row is stored without copying.
            _tablerow = tablerow;
        }
        /// <summary>
        /// 获取当前数据行实例
        /// </summary>
        public TableRow Row { get { return _tablerow; } set { _tablerow = value; } }
    }
    /// <summary>
    /// 超级表格工具类
    /// </summary>
    public class TableUtility
    {
        /// <summary>
        /// 取表格架柜键盘上下键
        /// </summary>
        /// <param name="_p">System.Web.UI.Page</param>
        /// <returns></returns>
        public String GetResURLForKPKeyDown(System.Web.UI.Page _p)
        {
            // The result stays empty when the script has already been handed out for this page.
            String strJavaScript = "";
            // The page's ClientScriptManager records which keys have been registered during this
            // request.
            ClientScriptManager cs = _p.ClientScript;
            // The check and the registration use GetType() and a fixed key. The first call on a
            // page returns the tag, and later calls return "".
            if (!cs.IsStartupScriptRegistered(GetType(), "CALMENO.UI.Table.KPKeyDown"))
            {
                // The real tag is built here and returned to the caller.
                strJavaScript = GetResURL_KeyUp(_p);
                // An empty script is registered only as a marker; the caller must write out the
                // returned tag itself.
                cs.RegisterStartupScript(GetType(), "CALMENO.UI.Table.KPKeyDown", "");
            }
            // For example, the first call returns the script tag and a second call for the same
            // page returns "".
            return strJavaScript;
        }
        public String GetResURL_KeyUp(System.Web.UI.Page _p)
        {
            // Unlike GetResURLForKPKeyDown, this method builds the tag on every call and registers
            // nothing.
            ClientScriptManager cs = _p.ClientScript;
            // The string starts empty and receives a single script tag.
            String strJavaScript = "";
            // GetWebResourceUrl turns the embedded resource name into a handler URL, resolved
            // against the assembly of GetType(); the name must match the embedded resource
            // exactly.
            strJavaScript = strJavaScript + "<script src=\"" + cs.GetWebResourceUrl(GetType(), "CALMENO.UI.Resources_min.JavaScript.Table_KeyUpDown.js") + "\" type=\"text/javascript\"></script>";
            // This returns the complete script element as text.
            return strJavaScript;
        }


    }
    #endregion
}
