// 替身：任务管理器（承载 Quartz 作业的宿主程序）的作业基类
// peldavik.U8.GC.TaskManager.TaskUtility.JobBase。012 与 014 的作业从它派生，不调用它的任何成员。
namespace peldavik.U8.GC.TaskManager.TaskUtility
{
    public abstract class JobBase
    {
    }
}
