/*
 * Reports registration state. CheckRegistered always sets and returns false, so Registered stays
 * false and RegHtml gives the unregistered text.
 */
namespace CALMENO.Utility
{
    /// <summary>
    /// 许可检查：本仓库没有注册码，检查结果总是未注册，RegHtml 给出未注册提示。
    /// </summary>
    public class License
    {
        /// <summary>
        /// Starts false, and nothing in the class sets it to true.
        /// </summary>
        private bool _blnRegistered = false;

        /// <summary>检查注册状态（没有注册码可查，结果为未注册）</summary>
        public bool CheckRegistered()
        {
            _blnRegistered = false;
            return _blnRegistered;
        }

        /// <summary>是否已注册</summary>
        public bool Registered
        {
            get { return _blnRegistered; }
        }

        /// <summary>注册信息</summary>
        public string RegHtml
        {
            get { return _blnRegistered ? "CALMENO.UI 已注册" : "CALMENO.UI 未注册，请联系开发商获取注册许可。"; }
        }
    }
}
