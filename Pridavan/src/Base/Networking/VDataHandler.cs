using System;

namespace Pridavan.Base.Networking
{
    /// <summary>
    /// 虚拟数据处理器
    /// </summary>
    /// <param name="sender">谁发起的</param>
    /// <param name="buffer">数据</param>
    /// <param name="timestamp">时间戳</param>
    public delegate void VDataHandler(object sender, VDataBuffer buffer, DateTime timestamp);
}
