namespace CALMENO.Utility
{
    /// <summary>
    /// 参照按代码取名称的业务接口，由调用方 BLL 程序集中的类实现（Refer.ReferAjaxGetName 加载 BLL.类名）
    /// </summary>
    public interface IReferAjaxGetName
    {
        string ReferAjaxGetName(string strCode, string strOther, bool IsNotEnd);
    }
}
