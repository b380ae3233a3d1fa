// 替身：Caliburn.Micro 的 IEventAggregator（NuGet 在此不提供 Caliburn.Micro），只含本模块调用的成员。
// 实现由工作站主程序通过容器的 Events 属性传入。
namespace Caliburn.Micro
{
    /// <summary>
    /// 事件聚合器
    /// </summary>
    public interface IEventAggregator
    {
        /// <summary>
        /// 发布消息
        /// </summary>
        /// <param name="message">消息对象</param>
        /// <param name="marshal">在指定线程上执行发布操作的委托</param>
        void Publish(object message, System.Action<System.Action> marshal);
    }
}
