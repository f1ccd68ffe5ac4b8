using System.Runtime.CompilerServices;

namespace LanneLin.Models
{
    /// <summary>
    /// 升级返回消息
    /// </summary>
    public class UpgradeInfo
    {
        /// <summary>
        /// 全称
        /// </summary>
        public string name;

        /// <summary>
        /// 版本号
        /// </summary>
        public string version;

        /// <summary>
        /// 升级包下载uri
        /// </summary>
        public string uri;

        /// <summary>
        /// 升级包大小
        /// </summary>
        public long size;

        /// <summary>
        /// 升级包MD5
        /// </summary>
        public string md5;

        /// <summary>
        /// 强制升级
        /// </summary>
        public bool compulsoryupgrading;

        /// <summary>
        /// 更新说明
        /// </summary>
        public string updateinfo;

        /// <summary>
        /// 静默安装参数
        /// </summary>
        public string param;

        /// <summary>
        /// 客户端的版本号
        /// </summary>
        public string locversion;

        /// <summary>
        /// 本地需要更新
        /// </summary>
        public bool locneedupdate;
    }
}
