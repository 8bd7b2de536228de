using System.Management;
using System.Runtime.Remoting;

namespace ValteTra.Helper
{
    public class RegistryMonitorWMIHelper
    {
        /// <summary>
        /// 对 WMI 事件的订阅
        /// </summary>
        private ManagementEventWatcher _monitor;

        /// <summary>
        /// 对 WMI 事件进行初始化
        /// </summary>
        /// <param name="queryStr">订阅修改的注册表路径</param>
        /// <param name="OnRegistryChanged">注册表变化回调</param>
        public void Init(string queryStr, EventArrivedEventHandler OnRegistryChanged)
        {
            // The query text is handed to WMI unchanged, so it must be a full WQL event query,
            // such as one on a registry change event class.
            WqlEventQuery query = new WqlEventQuery(queryStr);
            _monitor = new ManagementEventWatcher(query);
            // Call Init before Start or Stop; until then the watcher is null and both calls throw.
            _monitor.EventArrived += new EventArrivedEventHandler(OnRegistryChanged);
        }

        /// <summary>
        /// 开始监控
        /// </summary>
        public void Start()
        {
            // EventArrived handlers are raised on a WMI worker thread, not the caller's thread.
            _monitor.Start();
        }

        /// <summary>
        /// 停止监控
        /// </summary>
        public void Stop()
        {
            _monitor.Stop();
        }
    }
}
