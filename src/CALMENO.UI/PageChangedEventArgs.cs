using System;

namespace CALMENO.UI
{
    /// <summary>
    /// 分页改变事件参数（PageChangedEventHandler）
    /// </summary>
    public class PageChangedEventArgs : EventArgs
    {
    }
}
