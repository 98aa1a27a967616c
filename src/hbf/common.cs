using System;


namespace hbf
{
    /// <summary>
    /// 算法接口，传入数据大小size,数据地址src, 返回结果为计算后校验值
    /// </summary>
    internal delegate UInt32 CalcCrc(byte[] src, Int32 size);

    /// <summary>
    /// 文件格式的枚举类型
    /// </summary>
    public enum TFileType
    {
        /// <summary>
        /// First member equals zero, so an unset TFileType defaults to unknown.
        /// </summary>
        UNK_FILE,
        HEX_FILE,
        SREC_FILE,
        HBF_FILE
    }
}
