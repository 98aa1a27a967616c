namespace APISerialPort
{
    /// <summary>
    /// 串口停止位
    /// </summary>
    public enum StopBits
    {
        /// <summary>
        /// 1
        /// </summary>
        one,
        /// <summary>
        /// 1.5
        /// </summary>
        onePointFive,
        /// <summary>
        /// 2
        /// </summary>
        two,
    }
}
