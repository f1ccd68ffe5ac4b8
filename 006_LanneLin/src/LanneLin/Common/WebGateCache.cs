/*
 * Plain data holder for a URL, a version string and an IsNew flag.
 */
using System;

namespace LanneLin.Common
{
    /// <summary>
    /// 返回消息的反序列化类
    /// </summary>
    class WebGateCache
    {
        public string  Url { get; set; }
        public string Version { get; set; }
        public bool IsNew { get; set; }
    }
}
