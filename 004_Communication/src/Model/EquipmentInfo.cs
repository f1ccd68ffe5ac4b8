namespace Communication.Model
{
    /// <summary>
    /// 与车机的通讯信息
    /// </summary>
    public class EquipmentInfo
    {
        /// <summary>
        /// 车机IP地址
        /// </summary>
        public string SDLHostIP { get; set; }
        /// <summary>
        /// 车机视频端口
        /// </summary>
        public string SDLVideoPort { get; set; }
        /// <summary>
        /// 车机指令端口
        /// </summary>
        public string SDLCommandPort { get; set; }

        /// <summary>
        /// Nothing in this class converts the string SDL ports or keeps them consistent with these
        /// integer ports.
        /// </summary>
        public int CommandPort { get; set; }
        public int TransFilePort { get; set; }
        public int VideoCodec { get; set; }

    }
}
