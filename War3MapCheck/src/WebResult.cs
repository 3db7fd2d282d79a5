/*
 * Outcome of one local service operation: flag, message, HTML.
 */
namespace War3MapCheck
{
    // 本地交互服务一次操作的结果，WebUi.Json 序列化。
    internal class WebResult
    {
        public bool Ok;
        public string Msg = "";
        public string Html = "";
    }
}
