/*
 * Data holder that pairs a command target and action with an optional tag object.
 */
using System;

 
namespace PcToPhoneWindow
{
    /// <summary>
    /// 命令的目标
    /// </summary>
    public class ViewCommand
    {
        public EmCmdTarget TargetType { get; set; }
        public EmCmdAction Action { get; set; }
        public Object Tag { get; set; }

    }

}
