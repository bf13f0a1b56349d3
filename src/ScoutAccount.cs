/*
 * Holds one monitored account's display state: its name, status word, whether it is recording, and
 * seconds recorded.
 */
namespace LanleZa
{
    /// <summary>抖音监控里的一个账号。</summary>
    internal class ScoutAccount
    {
        public string Name = "";
        public string Status = "";      // live / offline / error
        public bool Recording;
        public int Elapsed;             // 已录制秒数
    }
}
